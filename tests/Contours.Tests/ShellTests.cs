/*
 * Every test here feeds plain values to a static rule or helper and asserts what comes back, so
 * none of them needs a window or a motor. The connection tests carry state only through the Axis
 * and Connection objects they change, and the update test changes its DataService between calls.
 * ExitWork is static, so within its test each Add lands in the same queue and the order of Add,
 * Pending and Finish decides each result. StepTimes keeps the steps it has timed and reports them
 * together in Text.
 */
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CyreNia.Helpers;
using CyreNia.Model;
using CyreNia.Services;
using CyreNia.ViewModel;
using Xunit;

namespace CyreNia.Tests
{
    // The rules the main window rests on: the connections panel and summary, linking axes and motors, what keeps an
    // update from installing, and the close's timing and waiting.
    public class ShellTests
    {
        [Fact]
        public void TheConnectionsButtonOpensAClosedPanelAndAClosedPanelIsNoLongerPinned()
        {
            bool open, pinned;
            // Toggle takes the current open and pinned flags and hands back the new ones. From
            // closed and unpinned, the panel opens without pinning.
            ConnectionsPanelRule.Toggle(false, false, out open, out pinned);
            Assert.True(open);
            Assert.False(pinned);
            // Closed but still pinned: it opens and the pin is kept.
            ConnectionsPanelRule.Toggle(false, true, out open, out pinned);
            Assert.True(open);
            Assert.True(pinned);
            // From open, the button closes the panel and the pin goes with it.
            ConnectionsPanelRule.Toggle(true, true, out open, out pinned);
            Assert.False(open);
            Assert.False(pinned);
        }

        /// <summary>
        /// Only the first row shows the panel. Either mode hides it even when pinned, and an
        /// unpinned panel never shows.
        /// </summary>
        [Theory]
        [InlineData(true, false, false, true)]
        [InlineData(false, false, false, false)]
        [InlineData(true, true, false, false)]
        [InlineData(true, false, true, false)]
        public void APinnedPanelShowsExceptWhileRecordingOrTesting(bool pinned, bool inRecord, bool inTest, bool shown)
        {
            Assert.Equal(shown, ConnectionsPanelRule.Visible(pinned, inRecord, inTest));
        }

        [Fact]
        public void TheSummarySaysHowManyAxesAreConnected()
        {
            // Zero of zero reads "No axes" rather than a count. Level gives None for no connected
            // axes whatever the total, Some for part of them and All when every axis is connected.
            Assert.Equal("No axes", ConnectionSummaryRule.Text(0, 0));
            Assert.Equal("1 of 3 axes connected", ConnectionSummaryRule.Text(1, 3));
            Assert.Equal(ConnectionLevel.None, ConnectionSummaryRule.Level(0, 0));
            Assert.Equal(ConnectionLevel.None, ConnectionSummaryRule.Level(0, 2));
            Assert.Equal(ConnectionLevel.Some, ConnectionSummaryRule.Level(1, 2));
            Assert.Equal(ConnectionLevel.All, ConnectionSummaryRule.Level(2, 2));
        }

        [Fact]
        public void AnAxisAndAMotorLinkOnlyWhileBothAreFree()
        {
            // A new axis and a new motor are both free, so they link; a null on either side never
            // links.
            Project project = new Project("Rig");
            Axis axis = new Axis("Head", project.AxisProperties);
            Connection motor = new Connection("10231", "COM3");
            Assert.True(ConnectionLinkRule.CanLink(axis, motor));
            Assert.False(ConnectionLinkRule.CanLink(null, motor));
            Assert.False(ConnectionLinkRule.CanLink(axis, null));

            // Once the motor is marked as having an axis, it is taken.
            motor.HasAxis = true;
            Assert.False(ConnectionLinkRule.MotorIsFree(motor));
            Assert.False(ConnectionLinkRule.CanLink(axis, motor));

            // Giving the axis a serial number takes it, so even a fresh, free motor won't link to
            // it.
            axis.SerialNo = "10232";
            Assert.False(ConnectionLinkRule.AxisIsFree(axis));
            Assert.False(ConnectionLinkRule.CanLink(axis, new Connection("10233", "COM4")));
        }

        [Fact]
        public void AnUpdateWaitsForWorkInHandAndSaysWhat()
        {
            // A data service with nothing in edit, test or record blocks nothing, and neither does
            // a null one. The flags then name firmware work and the Model window's AI, and the
            // count of other running copies picks singular for 1 and plural for 2.
            DataService data = new DataService(new DataContractSerializationService());
            Assert.Null(UpdateBlockers.Why(data, false, false, 0));
            Assert.Null(UpdateBlockers.Why(null, false, false, 0));
            Assert.StartsWith("Firmware", UpdateBlockers.Why(null, true, false, 0));
            Assert.StartsWith("The Model window's AI", UpdateBlockers.Why(null, false, true, 0));
            Assert.StartsWith("Another Contours", UpdateBlockers.Why(null, false, false, 1));
            Assert.StartsWith("Other copies", UpdateBlockers.Why(null, false, false, 2));

            // The order of reasons shows in these three calls. Editing beats the firmware, AI and
            // copy reasons passed alongside; with InEdit still set, a running test beats editing;
            // and recording beats both.
            data.InEdit = true;
            Assert.StartsWith("The point editor", UpdateBlockers.Why(data, true, true, 2));
            data.TestMode = TestModes.Run;
            Assert.StartsWith("A test is running", UpdateBlockers.Why(data, false, false, 0));
            data.CreateMode = CreateModes.Record;
            Assert.StartsWith("Contours is recording", UpdateBlockers.Why(data, false, false, 0));

            // The text names the installer's file.
            Assert.Contains("Contours-Setup-2.1.msi", UpdateBlockers.NotInstalledText(@"C:\Temp\Contours.exe", @"C:\Updates\Contours-Setup-2.1.msi"));
        }

        [Fact]
        public void TheCloseWaitsForWorkFiledButOnlySoLong()
        {
            // A finished task and a null task leave nothing pending, so Finish returns at once.
            ExitWork.Add("done", Task.CompletedTask);
            ExitWork.Add("nothing", null);
            Assert.Equal(0, ExitWork.Pending);
            Assert.True(ExitWork.Finish(ExitWork.Limit));

            // The gate holds this task unfinished. Finish gives up after 50 ms and still empties
            // the queue, so the stuck task isn't waited on again. Setting the gate afterwards
            // frees its thread.
            var gate = new ManualResetEventSlim();
            ExitWork.Add("stuck", Task.Run(() => gate.Wait()));
            Assert.Equal(1, ExitWork.Pending);
            Assert.False(ExitWork.Finish(System.TimeSpan.FromMilliseconds(50)));
            Assert.Equal(0, ExitWork.Pending);
            gate.Set();

            // A 20 ms delay ends well inside Limit.
            ExitWork.Add("quick", Task.Delay(20));
            Assert.True(ExitWork.Finish(ExitWork.Limit));
        }

        [Fact]
        public void StepTimesNameTheLongStepsAndCountTheShortOnes()
        {
            // Time runs each action, as ran shows. Text starts with the total; the 30 ms step is
            // named with its time and the quick one is only counted as under 5 ms. A StepTimes
            // with nothing timed gives the total alone.
            StepTimes times = new StepTimes();
            bool ran = false;
            times.Time("slow", () => Thread.Sleep(30));
            times.Time("quick", () => ran = true);
            Assert.True(ran);
            Assert.Matches(new Regex(@"^\d+ ms: slow \d+, and 1 under 5 ms$"), times.Text);
            Assert.Matches(new Regex(@"^\d+ ms$"), new StepTimes().Text);
        }
    }
}
