using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CoolMuscle.Communication;
using CyreNia.Localization;
using CyreNia.Model;

namespace CyreNia
{
    /// <summary>
    /// The room shows take in a motor's memory: each show with points its header and a number of
    /// words a point (see <see cref="MotorLoadSpline"/>), against the words the motor has.
    /// </summary>
    public static class MotorMemory
    {
        /// <summary>The words of show memory a motor is taken to have while its own are not known.</summary>
        public const int DefaultRoom = 32768;

        /// <summary>
        /// The words of show memory the axis's motor has: its own while it is connected, otherwise
        /// <see cref="DefaultRoom"/>.
        /// </summary>
        public static int RoomOf(Axis axis)
        {
            return axis != null && axis.IsConnected && axis.Motor.ShowRoom > 0 ? axis.Motor.ShowRoom : DefaultRoom;
        }

        /// <summary>
        /// The words the shows take in all.
        /// </summary>
        public static int WordsNeeded(List<MotorLoadSpline> splines)
        {
            return splines == null ? 0 : splines.Where(s => s != null).Sum(s => s.Words);
        }

        /// <summary>
        /// Whether the shows fit in the room.
        /// </summary>
        public static bool Fits(List<MotorLoadSpline> splines, int room)
        {
            return WordsNeeded(splines) <= room;
        }

        /// <summary>
        /// How much of the room the words take, in whole percent, rounded up.
        /// </summary>
        public static int Percent(int words, int room)
        {
            if (room <= 0)
            {
                return words > 0 ? 100 : 0;
            }
            return (int)Math.Ceiling(100d * words / room);
        }

        /// <summary>
        /// Each show's share of the room, a line each, for the shows with points.
        /// </summary>
        public static IEnumerable<string> ShowShares(List<MotorLoadSpline> splines, int room)
        {
            if (splines == null)
            {
                yield break;
            }
            for (int i = 0; i < splines.Count; i++)
            {
                if (splines[i] == null || splines[i].Words == 0)
                {
                    continue;
                }
                yield return string.Format(CultureInfo.CurrentCulture, UIStrings.MotorMemoryShowShare,
                    i + 1, Percent(splines[i].Words, room), splines[i].Pulses.Length);
            }
        }

        /// <summary>
        /// The most points one show can have, alone in the room.
        /// </summary>
        public static int MaxPointsAlone(int room)
        {
            return Math.Max(0, (room - MotorLoadSpline.HeaderWords) / MotorLoadSpline.WordsPerPoint);
        }

        /// <summary>
        /// Whether a show of so many points fits, alone in the room.
        /// </summary>
        public static bool FitsAlone(int points, int room)
        {
            return points <= MaxPointsAlone(room);
        }

        /// <summary>
        /// How long, in minutes, so many points one interval apart last.
        /// </summary>
        public static double Minutes(int points, int intervalMs)
        {
            return points < 2 || intervalMs <= 0 ? 0d : (points - 1) * (double)intervalMs / 60000d;
        }

        /// <summary>
        /// How long, in minutes, the longest show that fits alone in the room lasts at an interval.
        /// </summary>
        public static double MinutesAlone(int room, int intervalMs)
        {
            return Minutes(MaxPointsAlone(room), intervalMs);
        }
    }
}
