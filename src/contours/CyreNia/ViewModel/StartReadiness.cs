using CyreNia.Localization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// Whether StartTest may run the axes to their Start: every axis with a Start set must be
    /// enabled and at Start, or near Start and settled there.
    /// </summary>
    public static class StartReadiness
    {
        private const int StatusInPosition = 8;
        private const int StatusDisabled = 16;

        /// <summary>
        /// The margin, in pulses, within which an axis counts as near Start.
        /// </summary>
        public const int InPositionPulses = 100;

        public static bool IsMoving(int status)
        {
            return status == 0;
        }

        public static bool IsEnabled(int status)
        {
            // Any negative status, as -1 where there is none to read, counts as not enabled.
            return status >= 0 && (status & StatusDisabled) == 0;
        }

        /// <returns>the axis is at Start, compared at the given number of decimals.</returns>
        public static bool IsAtStart(double position, double start, int decimals)
        {
            // Math.Round throws outside 0 to 15 digits, hence the clamp.
            decimals = Math.Max(0, Math.Min(15, decimals));
            return Math.Round(position, decimals) == Math.Round(start, decimals);
        }

        /// <returns>the axis is within the margin of Start.</returns>
        public static bool IsNearStart(double position, double start, double pulsesPerUnit)
        {
            // A zero, NaN or infinite scale never counts as near.
            if (pulsesPerUnit == 0 || double.IsNaN(pulsesPerUnit) || double.IsInfinity(pulsesPerUnit))
            {
                return false;
            }

            // The margin is inclusive: 0.1 units at 1000 pulses per unit is 100 pulses and counts
            // as near.
            return Math.Abs(position - start) * Math.Abs(pulsesPerUnit) <= InPositionPulses;
        }

        /// <summary>
        /// An axis counts as arrived once it is enabled, near Start and either was arrived
        /// before or reports InPosition.
        /// </summary>
        /// <param name="status">the controller's status word, or -1 where there is none to read.</param>
        public static bool Arrived(bool wasArrived, int status, double position, double start, double pulsesPerUnit)
        {
            if (!IsEnabled(status) || !IsNearStart(position, start, pulsesPerUnit))
            {
                return false;
            }

            // Arrival latches: once InPosition is seen, a later drop of the bit keeps the axis
            // arrived while it stays enabled and near; leaving the margin or being disabled
            // returns false.
            return wasArrived || (status & StatusInPosition) != 0;
        }

        /// <summary>
        /// What holds an axis back from starting the test.
        /// </summary>
        /// <param name="status">the controller's status word, or -1 where there is none to read.</param>
        /// <param name="arrived">the axis was confirmed arrived during the wait; only used near Start.</param>
        public static StartBlock Check(bool hasStart, int status, double position, double start,
            int decimals, double pulsesPerUnit, bool arrived)
        {
            if (!hasStart)
            {
                return StartBlock.None;
            }

            // Checked before position, so a disabled axis reports NotEnabled even when at Start.
            if (!IsEnabled(status))
            {
                return StartBlock.NotEnabled;
            }

            // A match at the given decimals passes without InPosition.
            if (IsAtStart(position, start, decimals))
            {
                return StartBlock.None;
            }

            if (IsNearStart(position, start, pulsesPerUnit) && (arrived || (status & StatusInPosition) != 0))
            {
                return StartBlock.None;
            }

            return StartBlock.NotAtStart;
        }

        public static string Describe(IEnumerable<KeyValuePair<string, StartBlock>> blocked)
        {
            // Any block other than NotEnabled takes the not-at-start text.
            var named = (blocked ?? Enumerable.Empty<KeyValuePair<string, StartBlock>>())
                .Where(b => b.Value != StartBlock.None)
                .Select(b => string.Format(b.Value == StartBlock.NotEnabled
                    ? UIStrings.TestStartWaitsDisabled
                    : UIStrings.TestStartWaitsNotAtStart, b.Key))
                .ToList();
            // Null, not an empty string, when nothing blocks.
            return named.Count == 0 ? null : string.Join(", ", named);
        }
    }
}
