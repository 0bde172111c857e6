/*
 * Keeps a pair of horizontal constant lines on an XY chart mirrored around zero and reports the
 * upper one as a speed or torque threshold. The constructor styles both lines through Initialize,
 * adds them to the view and makes only the upper line draggable. When the upper line moves,
 * max_ValueChanged clamps negative values, sets the lower line to the negation and broadcasts the
 * new maximum through the MVVM Light messenger. IsVisible, AllowChanges, Trigger and Value all
 * work on the upper line. Dispose detaches the handler and removes both lines from the axis's
 * owner view.
 */
using System;
using LightningChartLib.WPF.Charting.SeriesXY;
using CyreNia.Properties;
using GalaSoft.MvvmLight.Messaging;
using LightningChartLib.WPF.Charting.Axes;
using LightningChartLib.WPF.Charting.Views.ViewXY;

namespace CyreNia.ViewModel
{
    public class ThresholdLine : IDisposable
    {
        /// <summary>
        /// Upper, user-draggable line; its value is the threshold that Value, Trigger and the
        /// messages report.
        /// </summary>
        private ConstantLine max;
        /// <summary>
        /// Lower line, kept at the negation of max and not made interactive after Initialize.
        /// </summary>
        private ConstantLine min;
        private AxisY yAxis;
        /// <summary>
        /// Chooses which max-changed message max_ValueChanged sends.
        /// </summary>
        private ThresholdType type;


        public ThresholdLine(ViewXY view, AxisY y, ThresholdType type = ThresholdType.speed)
        {
            yAxis = y;
            this.type = type;

            max = Initialize(new ConstantLine(view, view.XAxes[0], yAxis));
            min = Initialize(new ConstantLine(view, view.XAxes[0], yAxis));

            view.ConstantLines.Add(max);
            view.ConstantLines.Add(min);

            // Initialize leaves both lines non-interactive, so only the upper one is made
            // draggable here, and the handler is attached to match the AllowChanges rule that it
            // is subscribed exactly while interaction is allowed.
            max.AllowUserInteraction = true;
            max.ValueChanged += new ConstantLine.ValueChangedEventHandler(max_ValueChanged);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (max != null)
                {
                    // A new delegate for the same method and target compares equal, so this
                    // removes the handler added in the constructor or in AllowChanges.
                    max.ValueChanged -= new ConstantLine.ValueChangedEventHandler(max_ValueChanged);

                    // Lines are removed through the axis's owner view, with null checks in case
                    // the axis is no longer attached to one.
                    if (yAxis.OwnerView != null && yAxis.OwnerView.ConstantLines != null)
                        yAxis.OwnerView.ConstantLines.Remove(max);

                    max.Dispose();
                    // Nulling the fields makes a second Dispose call skip both blocks.
                    max = null;
                }

                if (min != null)
                {
                    if (yAxis.OwnerView != null && yAxis.OwnerView.ConstantLines != null)
                        yAxis.OwnerView.ConstantLines.Remove(min);

                    min.Dispose();
                    min = null;
                }
            }
        }

        public bool IsVisible
        {
            get
            {
                return max.Visible;
            }
            set
            {
                max.Visible = value;
                min.Visible = value;
            }
        }

        public bool AllowChanges
        {
            get
            {
                return max.AllowUserInteraction;
            }
            set
            {
                // Returning on an unchanged value keeps the handler from being added twice or
                // removed when it is not attached.
                if (value == max.AllowUserInteraction)
                    return;

                max.AllowUserInteraction = value;

                if (value)
                    max.ValueChanged += new ConstantLine.ValueChangedEventHandler(max_ValueChanged);
                else
                    max.ValueChanged -= new ConstantLine.ValueChangedEventHandler(max_ValueChanged);
            }

        }

        public ConstantLine Trigger 
        {
            get { return max; }
        }

        public double Value
        {
            get
            {
                return max.Value;
            }
            set
            {
                // Writes are skipped when the new value is about equal to the current one by
                // Utilities.AboutEqual.
                if (!Utilities.AboutEqual(max.Value, value))
                    max.Value = value;
            }
        }

        public void max_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            // A drag below zero, say to -5, puts the upper line back at 0 and cancels rendering of
            // that change, so the mirrored pair ends at 0 and 0.
            if (e.NewValue < 0)
            {
                max.Value = e.NewValue < 0 ? 0 : this.yAxis.RangeRevertMaximum;
                e.CancelRendering = true;
            }

            // Mirrors around zero: a threshold of 300 puts the lower line at -300.
            min.Value = -1.0 * max.Value;

            // Speed sends the max-speed message; torque and any other type send the max-torque
            // message, both carrying the upper line's current value.
            switch(type)
            {
                case ThresholdType.speed:
                    Messenger.Default.Send<AxisMaxSpeedChangedMessage>(new AxisMaxSpeedChangedMessage(max.Value));
                    break;
                case ThresholdType.torque:
                default:
                    Messenger.Default.Send<AxisMaxTorqueChangedMessage>(new AxisMaxTorqueChangedMessage(max.Value));
                    break;
            }            
        }

        /// <summary>
        /// Applies the shared look to a new line: hidden title, colour from the ThresholdLine
        /// setting, width 2, limited to its stack segment and not draggable.
        /// </summary>
        private ConstantLine Initialize(ConstantLine line)
        {
            line.Title.Visible = false;
            line.LineStyle.Color = Utilities.ConvertColour(Settings.Default.ThresholdLine);
            line.LineStyle.Width = 2;
            line.LimitYToStackSegment = true;
            line.AllowUserInteraction = false;
            return line;
        }
    }
}
