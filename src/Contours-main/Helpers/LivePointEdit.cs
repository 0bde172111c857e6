using CyreNia.Model;
using System;
using System.Windows;
using System.Windows.Controls;

namespace CyreNia.Helpers
{
    /// <summary>
    /// Which Point the one-line edit is writing as the operator types, and the Y it held when the edit
    /// was opened - the value to put back on cancel.
    /// </summary>
    public sealed class PointEdit
    {
        /// <summary>
        /// No thousands separator and no exponent. In en-US, "1,234" and "1e3" both fail, while
        /// "-12.5" passes.
        /// </summary>
        const System.Globalization.NumberStyles Number =
            System.Globalization.NumberStyles.AllowLeadingWhite |
            System.Globalization.NumberStyles.AllowTrailingWhite |
            System.Globalization.NumberStyles.AllowLeadingSign |
            System.Globalization.NumberStyles.AllowDecimalPoint;

        /// <summary>
        /// StartY is taken here, at construction. That is the value Cancel puts back.
        /// </summary>
        public PointEdit(DataGridPoint point)
        {
            Point = point;
            StartY = point.Y;
        }

        /// <summary>The point the typed text writes through.</summary>
        public DataGridPoint Point { get; private set; }

        /// <summary>The Y the point held before this edit, put back by Cancel.</summary>
        public double StartY { get; private set; }

        /// <summary>Whether the point has moved off what it held when the edit began.</summary>
        public bool Changed { get { return !Point.Y.Equals(StartY); } }

        /// <summary>
        /// Parse the text in the current culture and, if it is a finite number, write it to the point's Y.
        /// </summary>
        public bool Type(string text)
        {
            double value;
            // Text that does not parse, such as a lone "-", leaves Y at the last valid value.
            if (!TryParse(text, System.Globalization.CultureInfo.CurrentCulture, out value))
                return false;

            // double.Equals treats NaN as equal to NaN, so a point that starts at NaN is not
            // rewritten with the same value. Y is written only when it differs.
            if (!Point.Y.Equals(value))
                Point.Y = value;
            return true;
        }

        /// <summary>Put the Y back to what it held when the edit began.</summary>
        public void Cancel()
        {
            if (!Point.Y.Equals(StartY))
                Point.Y = StartY;
        }

        public static bool TryParse(string text, System.Globalization.CultureInfo culture, out double value)
        {
            value = 0;
            // An empty or whitespace field is refused before parsing, so clearing the field leaves
            // Y as it was.
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // A NaN or infinity that parses is still refused, so Y only ever receives a finite
            // number.
            return
                double.TryParse(text, Number, culture, out value) &&
                !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }

    /// <summary>
    /// An axis point's Y shown in the axis's own format and edited as the operator types: each change of
    /// the text that leaves a valid number writes through, and Cancel puts the Y back.
    /// </summary>
    public static class LivePointEdit
    {
        // The text box's one live edit.
        private static readonly DependencyProperty EditProperty =
            DependencyProperty.RegisterAttached("Edit", typeof(PointEdit), typeof(LivePointEdit),
                new PropertyMetadata(null));

        /// <summary>
        /// Open the one-line edit. The field shows the point's Y in the given format, or the first
        /// character typed when there is one.
        /// </summary>
        public static void Begin(TextBox box, DataGridPoint point, string format, string firstCharacter)
        {
            if (box == null || point == null)
                return;

            // Ending any earlier edit first leaves exactly one handler attached. The earlier edit
            // is not cancelled, and its point keeps what was typed.
            End(box);

            PointEdit edit = new PointEdit(point);
            box.SetValue(EditProperty, edit);

            // The text is set before TextChanged is attached, so showing the formatted value does
            // not write the formatted (possibly rounded) value back into Y.
            box.Text = string.IsNullOrEmpty(firstCharacter)
                ? PointFormat.Text(point.Y, format, System.Globalization.CultureInfo.CurrentCulture)
                : firstCharacter;

            // Box_TextChanged is static and finds its edit through the attached property, so one
            // handler serves every box.
            box.TextChanged += Box_TextChanged;

            // A first character writes through at once.
            if (!string.IsNullOrEmpty(firstCharacter))
                edit.Type(box.Text);
        }

        static void Box_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox box = (TextBox)sender;
            PointEdit edit = box.GetValue(EditProperty) as PointEdit;
            if (edit != null)
                edit.Type(box.Text);
        }

        /// <summary>Put the field's point back as it was and end the edit.</summary>
        public static void Cancel(TextBox box)
        {
            if (box == null)
                return;

            PointEdit edit = box.GetValue(EditProperty) as PointEdit;
            if (edit != null)
                edit.Cancel();

            End(box);
        }

        /// <summary>
        /// End the edit, leaving the point where it stands. Idempotent.
        /// </summary>
        public static void End(TextBox box)
        {
            if (box == null)
                return;

            // Removing a handler that is not attached does nothing, which is what makes End
            // idempotent.
            box.TextChanged -= Box_TextChanged;
            box.ClearValue(EditProperty);
        }

        /// <summary>
        /// Whether the focused text box holds an open edit that has moved its point off the value it
        /// started from.
        /// </summary>
        public static bool TypedInto(DependencyObject focused)
        {
            TextBox box = focused as TextBox;
            PointEdit edit = box == null ? null : box.GetValue(EditProperty) as PointEdit;
            // False when there is no open edit, or when the edit has not moved the point.
            return edit != null && edit.Changed;
        }
    }
}
