using System.Collections.Generic;
using System.Globalization;
using System.Text;
using CoolMuscle.Communication;
using CyreNia.Model;

namespace CyreNia.Programming
{
    // The values written into the default program for a device: its K37, run-to speed and acceleration,
    // and the homing settings.
    public sealed class MotorDefaults
    {
        public int K37 { get; set; }
        public int S1 { get; set; }
        public int A1 { get; set; }

        // The homing setting names to write, as text lines, for the line of the default program that
        // writes them.
        public IList<string> HomingLines { get; set; }

        // Works the values out from the axis's settings and, when the motor is connected, its spline
        // version and K27.
        public static MotorDefaults For(Axis axis, IMotorLink link)
        {
            MotorResolution recorded = axis.AxisProperties.ResolutionToWrite;
            double positionMultiple = axis.AxisProperties.PositionMultiple;
            AxisHomingParameters homing = axis.AxisHomingParameters;
            // Without a connected link, spline version and K27 are both taken as 0.
            bool here = link != null && link.IsConnected;
            int splineVersion = here ? link.SplineVersion : 0;
            int k27 = here ? link.K27 : 0;
            var lines = new List<string>();

            // No homing parameters means no homing lines, so DefaultFor adds no homing block.
            if (homing != null)
            {
                lines.Add("K45.1=" + Number(homing.K45HomingDirection));
                lines.Add("K46.1=" + Number(homing.K46HomingMethod));
                lines.Add("K47.1=" + Number(homing.K47HomingTorque));
                lines.Add("K48.1=" + Number(homing.K48For(recorded)));
                lines.Add("K42.1=" + Number(AxisHomingParameters.K42ToSend(homing.K42For(recorded), splineVersion)));
                // The motor's own K27 with its 2s cleared and the home-sensor input set to 2.
                lines.Add("K27.1=" + K27Text(K27With(k27, HomeSensorOf(homing))));
            }

            return new MotorDefaults
            {
                K37 = recorded.K37,
                S1 = Axis.MotorRunToSpeed(axis.TargetSpeed, positionMultiple, recorded),
                A1 = Axis.MotorRunToAcceleration(axis.TargetAcceleration, positionMultiple, recorded),
                HomingLines = lines
            };
        }

        // The word with every 2 cleared, and the input of the home sensor, where it is 2 to 4 and within
        // the word, set to 2.  Where the result cannot be read as a number, the word as it was.
        public static int K27With(int k27, int input)
        {
            // Example: K27With(1220, 3) reads "1220", clears it to "1000" and sets the third digit
            // from the right, giving 1200. A negative word does not parse back, so it is returned
            // unchanged.
            var digits = new StringBuilder(k27.ToString("0000", CultureInfo.InvariantCulture));
            digits.Replace('2', '0');

            int position = digits.Length - input;
            // Inputs outside 2 to 4 leave every 2 cleared.
            if (input >= 2 && input <= 4 && position >= 0) digits[position] = '2';

            int value;
            return int.TryParse(digits.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out value) ? value : k27;
        }

        // The input the homing settings point their home sensor at, or nothing where the homing does not
        // use the sensor.
        public static int HomeSensorOf(AxisHomingParameters homing)
        {
            return homing != null && homing.HomeToSensor ? homing.K27HomingInput : 0;
        }

        // The word as text, at least four digits long.
        public static string K27Text(int k27)
        {
            return k27.ToString("0000", CultureInfo.InvariantCulture);
        }

        // Which of a word's inputs reads a 2, counted from the right and taking the leftmost such digit;
        // zero where none does.
        public static int HomeSensorIn(int k27)
        {
            string digits = K27Text(k27);
            // Example: "0200" gives position 1 and so input 3.
            int position = digits.IndexOf('2');

            return position >= 0 ? digits.Length - position : 0;
        }

        static string Number(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
