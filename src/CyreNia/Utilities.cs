using System;
using System.IO;
using System.Linq;
using CyreNia.Model;
using CyreNia.Properties;
using CyreNia.Services;
using log4net;

namespace CyreNia
{
    /// <summary>
    /// Helpers shared across the application: comparing values, the curve a motor runs through a
    /// take, smoothing and speed, the folder projects are kept in, and the game controller.
    /// </summary>
    public static class Utilities
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Utilities));

        /// <summary>The difference below which two values are the same.</summary>
        private const double Tolerance = 1e-9;

        /// <summary>
        /// Whether two values are the same but for rounding: within a billionth of the larger, or of 1.
        /// </summary>
        public static bool AboutEqual(double x, double y)
        {
            if (x == y)
            {
                return true;
            }
            double scale = Math.Max(1d, Math.Max(Math.Abs(x), Math.Abs(y)));
            return Math.Abs(x - y) <= Tolerance * scale;
        }

        /// <summary>
        /// The curve a motor runs through points one interval apart, a value a millisecond: the
        /// Catmull-Rom curve through every point, from the first to the last.
        /// </summary>
        public static double[] CreateSplineData(double[] points, int intervalMs)
        {
            if (points == null || points.Length == 0)
            {
                return new double[0];
            }
            if (points.Length == 1 || intervalMs < 1)
            {
                return (double[])points.Clone();
            }
            CatmullRomTrack track = new CatmullRomTrack(points, intervalMs);
            return Enumerable.Range(0, track.LengthMs + 1).Select(ms => track.ValueAt(ms)).ToArray();
        }

        /// <summary>
        /// The curve a motor runs through a profile's take, a value a millisecond; none for no take.
        /// </summary>
        public static double[] CreateSplineData(Profile profile)
        {
            if (profile == null || profile.RecordedSample == null)
            {
                return new double[0];
            }
            return CreateSplineData(profile.RecordedSample.YValues.ToArray(), (int)Math.Round(profile.RecordedSample.Interval));
        }

        /// <summary>
        /// Smooths values towards their moving average over <paramref name="halfWidth"/> values each
        /// side, by <paramref name="gain"/>: each whole unit a full pass, the fraction a part of one.
        /// The window narrows towards the ends, so the first and last values stay where they are.
        /// </summary>
        public static double[] MovingAverageFilter(double[] values, int halfWidth, double gain)
        {
            double[] result = values == null ? new double[0] : (double[])values.Clone();
            if (result.Length < 3 || halfWidth < 1 || gain <= 0d)
            {
                return result;
            }
            for (double left = gain; left > 0d; left -= 1d)
            {
                double share = Math.Min(1d, left);
                double[] before = (double[])result.Clone();
                for (int i = 0; i < before.Length; i++)
                {
                    int reach = Math.Min(halfWidth, Math.Min(i, before.Length - 1 - i));
                    double sum = 0d;
                    for (int j = i - reach; j <= i + reach; j++)
                    {
                        sum += before[j];
                    }
                    double average = sum / (2 * reach + 1);
                    result[i] = before[i] + share * (average - before[i]);
                }
            }
            return result;
        }

        /// <summary>
        /// The speed along positions one interval apart, in units a second: each position's change
        /// from the one before, nought at the first.
        /// </summary>
        public static double[] SetSpeedFromPosition(double[] positions, double intervalMs)
        {
            if (positions == null || positions.Length == 0)
            {
                return new double[0];
            }
            double[] speed = new double[positions.Length];
            if (intervalMs <= 0d)
            {
                return speed;
            }
            for (int i = 1; i < positions.Length; i++)
            {
                speed[i] = (positions[i] - positions[i - 1]) * 1000d / intervalMs;
            }
            return speed;
        }

        /// <summary>
        /// The positions that speeds one interval apart lead to from a start: the way back from
        /// <see cref="SetSpeedFromPosition"/>, the first speed being ignored.
        /// </summary>
        public static double[] SetPositionFromSpeed(double[] speeds, double start, double intervalMs)
        {
            if (speeds == null || speeds.Length == 0)
            {
                return new double[0];
            }
            double[] positions = new double[speeds.Length];
            positions[0] = start;
            for (int i = 1; i < speeds.Length; i++)
            {
                positions[i] = positions[i - 1] + speeds[i] * intervalMs / 1000d;
            }
            return positions;
        }

        /// <summary>
        /// A colour kept in the settings, as the charts draw it.
        /// </summary>
        public static System.Windows.Media.Color ConvertColour(System.Drawing.Color colour)
        {
            return System.Windows.Media.Color.FromArgb(colour.A, colour.R, colour.G, colour.B);
        }

        /// <summary>
        /// The same colour with another opacity.
        /// </summary>
        public static System.Windows.Media.Color SetTransparency(byte alpha, System.Windows.Media.Color colour)
        {
            return System.Windows.Media.Color.FromArgb(alpha, colour.R, colour.G, colour.B);
        }

        /// <summary>
        /// The folder projects are opened from and saved to: the last one used, or the documents folder.
        /// </summary>
        public static string GetProjectDefaultFilePath()
        {
            string folder = Settings.Default.ProjectFolder;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
            return folder;
        }

        /// <summary>
        /// Keeps the folder projects are opened from and saved to.
        /// </summary>
        public static void SetProjectDefaultFilePath(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || folder == Settings.Default.ProjectFolder)
            {
                return;
            }
            Settings.Default.ProjectFolder = folder;
            Settings.Default.Save();
        }

        /// <summary>
        /// The folder files of takes are first looked for in: the one projects are kept in.
        /// </summary>
        public static string GetProfileDefaultFilePath()
        {
            return GetProjectDefaultFilePath();
        }

        /// <summary>
        /// The game controller to record with, or <see cref="JoystickInfo.None"/>. The CoolMuscle
        /// stand-in has no controller behind it, so there is none to find.
        /// </summary>
        public static JoystickInfo FindJoystick(IDataService dataService)
        {
            if (dataService == null || dataService.Joystick == null || !dataService.Joystick.Initialized)
            {
                Log.Info("Controller: none found");
                return JoystickInfo.None;
            }
            return dataService.JoystickInfo ?? JoystickInfo.None;
        }
    }
}
