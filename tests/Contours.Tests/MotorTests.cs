using System;
using System.Linq;
using System.Threading.Tasks;
using CoolMuscle.Communication;
using CyreNia.Services;
using Xunit;

namespace CyreNia.Tests
{
    // The stand-in's bus is one per process: the motor tests share it, one after another.
    public class MotorTests
    {
        private static MotorConnection Motor(string serialNo)
        {
            Environment.SetEnvironmentVariable(MotorConnection.MotorsSetting, "9101,9102,9103");
            var motor = MotorConnection.FindMotors().Single(m => m.MotorSerialNo == serialNo);
            Assert.True(motor.Connect());
            return motor;
        }

        [Fact]
        public async Task AProgramIsLoadedUntilTheMotorSaysSaved()
        {
            var link = new MotorLink(Motor("9101"));
            var lines = MotorProgram.Prepare("// base program\nK37=30\nS1=100\n$1\n");
            Assert.Equal(MotorProgramOutcome.Saved, await MotorProgram.LoadAsync(link, lines, null, 5, 2000));
            Assert.Equal(30, link.Resolution.K37);
        }

        [Fact]
        public async Task AMotorThatNeverAnswersTheSaveIsNoAnswer()
        {
            var motor = Motor("9102");
            motor.Answers = false;
            var outcome = await MotorProgram.LoadAsync(new MotorLink(motor), MotorProgram.Prepare("S1=100\n$1\n"), null, 5, 300);
            Assert.Equal(MotorProgramOutcome.NoAnswer, outcome);
            Assert.Equal(MotorProgramOutcome.NotConnected, await MotorProgram.LoadAsync(null, new[] { "S1=1" }));
        }
    }
}
