// Stand-in for the CoolMuscle motor library (a device; not the real library), written from the callers:
// MotorConnection.CML, the motor's commands. They act on the stand-in motor directly (no CML text goes out):
// enable/disable, stop, home, the data capture that reports receivedStream, and the analog and joystick
// control modes, which are only kept, as no analog input or joystick is wired to the stand-in.
using System;

namespace CoolMuscle.Communication
{
    public class CmlCommands
    {
        private readonly MotorConnection motor;

        internal CmlCommands(MotorConnection motor)
        {
            this.motor = motor;
        }

        /// <summary>The input the home sensor is on (its K27 digit reads 2), 0 for none; setting it rewrites K[27].</summary>
        public short HomeSensor
        {
            get { return motor.HomeSensor; }
            set { motor.HomeSensor = value; }
        }

        /// <summary>How often the motor reports while streaming or capturing, in ms.</summary>
        public ushort DataStreamingPeriod
        {
            get { return motor.DataPeriod; }
            set { motor.DataPeriod = value; }
        }

        /// <summary>The range the analog input covers in position control, or 0 when it is off.</summary>
        public double AnalogPositionRange { get; private set; }

        /// <summary>The speed range of the analog input in speed control, or 0 when it is off.</summary>
        public double AnalogSpeedRange { get; private set; }

        /// <summary>Sets the homing registers and sends the motor home (to position 0).</summary>
        public void Home(short direction, short method, short sensorInput, short torque, short offset, short speed)
        {
            motor.K[45] = direction;
            motor.K[46] = method;
            motor.HomeSensor = sensorInput;
            motor.K[47] = torque;
            motor.K[48] = offset;
            motor.K[42] = speed;
            motor.Home();
        }

        public void EnableMotor()
        {
            motor.Enable(true);
        }

        public void DisableMotor()
        {
            motor.Enable(false);
        }

        /// <summary>Stops whatever moves the motor: a run, homing, a follow.</summary>
        public void Stop()
        {
            motor.StopMotion("The motor was stopped");
        }

        public void StartDataCapture()
        {
            motor.Capture(true);
        }

        public void StopDataCapture()
        {
            motor.Capture(false);
        }

        public void SetAnalogPositionControl(double range)
        {
            AnalogSpeedRange = 0;
            AnalogPositionRange = range;
        }

        public void SetAnalogSpeedControl(double range)
        {
            AnalogPositionRange = 0;
            AnalogSpeedRange = range;
        }

        public void SwitchOffAnalogControl()
        {
            AnalogPositionRange = 0;
            AnalogSpeedRange = 0;
        }

        public void SwithOffJoystickControl()
        {
        }
    }
}
