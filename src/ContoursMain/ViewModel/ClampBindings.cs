using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using log4net;
using CyreNia.View;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// Decides what the chart has to reload after a change.
    /// </summary>
    internal static class ChartReloadRule
    {
        /// <summary>
        /// Order matters: a change taken on the chart, or one that does not reach it, reloads
        /// nothing even when a shown single profile is given. showProfileIds is only searched when
        /// singleProfileId has a value.
        /// </summary>
        internal static ChartReload Decide(bool takeOnChart, bool changeReachesTheChart, Guid? singleProfileId, IEnumerable<Guid> showProfileIds)
        {
            if (takeOnChart || !changeReachesTheChart)
            {
                return ChartReload.Nothing;
            }

            // A single shown profile is reloaded on its own.
            if (singleProfileId.HasValue && showProfileIds.Contains(singleProfileId.Value))
            {
                return ChartReload.SingleProfile;
            }

            return ChartReload.Show;
        }
    }

    /// <summary>
    /// When Escape clears a selection, and when a click on the chart clears it.
    /// </summary>
    internal static class ClearSelectionRule
    {
        /// <summary>
        /// Escape is refused while the selection has not settled. Only a plain, first press
        /// of the key counts.
        /// </summary>
        internal static EscapeOutcome Escape(bool hasSelection, bool settled, ModifierKeys modifiers,
            bool isRepeat, bool leftButtonHeld, bool typedIntoRow)
        {
            // Modified, repeated, typed-into-row presses and presses while the left button is
            // held are left alone.
            if (modifiers != ModifierKeys.None || isRepeat || leftButtonHeld || typedIntoRow)
            {
                return EscapeOutcome.LeaveIt;
            }

            // A missing selection is checked before settling, so Refuse only happens when a
            // selection exists but has not settled.
            if (!hasSelection)
            {
                return EscapeOutcome.LeaveIt;
            }

            if (!settled)
            {
                return EscapeOutcome.Refuse;
            }

            return EscapeOutcome.Clear;
        }

        /// <summary>
        /// Whether a left-click on the graph clears the selection: a plain left click while
        /// editing, pressed inside the graph, not taken by the cursor or a point, and moved
        /// less than a drag distance.
        /// </summary>
        internal static bool ChartClickClears(bool editing, bool pressInGraph, bool cursorPressed,
            bool pointTookClick, MouseButton button, ModifierKeys pressModifiers,
            ModifierKeys releaseModifiers, Vector moved, Size dragDistance)
            => editing
               && pressInGraph
               && !cursorPressed
               && !pointTookClick
               && button == MouseButton.Left
               && pressModifiers == ModifierKeys.None
               && releaseModifiers == ModifierKeys.None
               && Math.Abs(moved.X) < dragDistance.Width
               && Math.Abs(moved.Y) < dragDistance.Height;
    }

    /// <summary>
    /// Which keys belong to the point editor. None of them while a value is being typed.
    /// </summary>
    internal static class PointEditorKeys
    {
        internal static bool Takes(Key key, ModifierKeys modifiers, bool fromValueBeingEdited)
        {
            // A field being edited keeps its own shortcuts.
            if (fromValueBeingEdited)
            {
                return false;
            }

            // Modifiers must match exactly, so Ctrl+Shift+C and Shift+Delete are not taken.
            switch (key)
            {
                case Key.Insert:
                case Key.Delete:
                    return modifiers == ModifierKeys.None;

                case Key.C:
                case Key.V:
                    return modifiers == ModifierKeys.Control;

                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// A Y axis segment that can be folded to zero height and restored.
    /// </summary>
    internal class CreateSegment : LightningChartLib.WPF.Charting.Views.ViewXY.YAxisSegment
    {
        private double originalHeight;
        /// <summary>
        /// Stays zero until the first fold, so the first restore falls back to originalHeight.
        /// </summary>
        private double foldedHeight;

        public CreateSegment(LightningChartLib.WPF.Charting.Views.ViewXY.AxisLayout al, double height) : base(al)
        {
            this.originalHeight = height;
        }

        public bool ShowSegment
        {
            get
            {
                return !Utilities.AboutEqual(Height, 0);
            }
            set
            {
                // Setting true while shown, or false while folded, changes nothing. A second fold
                // therefore keeps the height from the first.
                if (value && Utilities.AboutEqual(Height, 0))
                {
                    // restore the original height,
                    // or the previous height if it has been changed
                    Height = (foldedHeight > 0) ? foldedHeight : originalHeight;
                }
                else if (!value && !Utilities.AboutEqual(Height, 0))
                {
                    // Stored before zeroing so a later restore returns to the height in use, not
                    // the one given to the constructor.
                    foldedHeight = Height;
                    Height = 0;
                }
            }
        }
    }
}
