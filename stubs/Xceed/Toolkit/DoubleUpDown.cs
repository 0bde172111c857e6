// Stand-in for the Xceed WPF Toolkit's DoubleUpDown (not the real library, which is not served here).
// Written from how Contours uses it: a number field whose Value (double?, with Minimum, Maximum, Increment and
// FormatString) follows what is typed and is stepped by its two buttons and the Up/Down keys. The Value binds
// two-way and, by default, hands typed values on when focus leaves (UpDownCommitsOnStep relies on that).
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    public class DoubleUpDown : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(double?), typeof(DoubleUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue, false, UpdateSourceTrigger.LostFocus));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(double), typeof(DoubleUpDown), new FrameworkPropertyMetadata(double.MinValue, OnLimitChanged));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", typeof(double), typeof(DoubleUpDown), new FrameworkPropertyMetadata(double.MaxValue, OnLimitChanged));

        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(
            "Increment", typeof(double), typeof(DoubleUpDown), new FrameworkPropertyMetadata(1d));

        public static readonly DependencyProperty FormatStringProperty = DependencyProperty.Register(
            "FormatString", typeof(string), typeof(DoubleUpDown), new FrameworkPropertyMetadata(string.Empty, OnFormatStringChanged));

        private TextBox textBox;
        private ButtonBase increaseButton;
        private ButtonBase decreaseButton;

        // True while the text box is being set from Value, so that its TextChanged does not set Value back.
        private bool writingText;

        // True while Value is being set from the typed text, so that the text is not rewritten under the caret.
        private bool readingText;

        public DoubleUpDown()
        {
            Focusable = false;
            // The template is set here as a local value, so a Style setter for Template does not
            // replace it; the Xceed control takes its template from its theme style, which a style
            // can swap.
            Template = CreateTemplate();
            // Bubbling, and heard even when the text box has handled it, so that PreviewKeyDown listeners on this
            // control hear the Up/Down key before the value steps.
            AddHandler(KeyDownEvent, new KeyEventHandler(OnAnyKeyDown), true);
        }

        /// <summary>
        /// This stub raises no ValueChanged event, unlike the Xceed control; changes are seen only
        /// through the property and its binding.
        /// </summary>
        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public double Increment
        {
            get { return (double)GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        public string FormatString
        {
            get { return (string)GetValue(FormatStringProperty); }
            set { SetValue(FormatStringProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            if (textBox != null)
            {
                textBox.TextChanged -= OnTextChanged;
                textBox.LostKeyboardFocus -= OnTextLostFocus;
            }
            if (increaseButton != null)
            {
                increaseButton.Click -= OnIncreaseClick;
            }
            if (decreaseButton != null)
            {
                decreaseButton.Click -= OnDecreaseClick;
            }

            base.OnApplyTemplate();

            textBox = GetTemplateChild("PART_TextBox") as TextBox;
            increaseButton = GetTemplateChild("PART_IncreaseButton") as ButtonBase;
            decreaseButton = GetTemplateChild("PART_DecreaseButton") as ButtonBase;

            if (textBox != null)
            {
                textBox.TextChanged += OnTextChanged;
                textBox.LostKeyboardFocus += OnTextLostFocus;
            }
            if (increaseButton != null)
            {
                increaseButton.Click += OnIncreaseClick;
            }
            if (decreaseButton != null)
            {
                decreaseButton.Click += OnDecreaseClick;
            }
            WriteText();
        }

        // Steps the value by Increment (direction +1 or -1); an empty value steps from zero. Kept within the limits.
        protected virtual void Step(int direction)
        {
            double start = Value.HasValue ? Value.Value : 0d;
            double next = Clamp(start + direction * Increment);
            SetCurrentValue(ValueProperty, next);
            WriteText();
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DoubleUpDown upDown = (DoubleUpDown)d;
            if (!upDown.readingText)
            {
                upDown.WriteText();
            }
        }

        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            double? value = (double?)baseValue;
            if (!value.HasValue)
            {
                return null;
            }
            return ((DoubleUpDown)d).Clamp(value.Value);
        }

        private static void OnLimitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }

        private static void OnFormatStringChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DoubleUpDown)d).WriteText();
        }

        private double Clamp(double value)
        {
            if (value < Minimum)
            {
                return Minimum;
            }
            if (value > Maximum)
            {
                return Maximum;
            }
            return value;
        }

        private string Format(double? value)
        {
            if (!value.HasValue)
            {
                return string.Empty;
            }
            try
            {
                // This stub formats here, and parses in OnTextChanged, with the current culture;
                // the Xceed control has its own CultureInfo property for this.
                return value.Value.ToString(FormatString ?? string.Empty, CultureInfo.CurrentCulture);
            }
            catch (FormatException)
            {
                return value.Value.ToString(CultureInfo.CurrentCulture);
            }
        }

        private void WriteText()
        {
            if (textBox == null)
            {
                return;
            }
            writingText = true;
            try
            {
                textBox.Text = Format(Value);
            }
            finally
            {
                writingText = false;
            }
        }

        // Typed text sets Value as soon as it reads as a number (empty text clears it); anything else waits.
        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (writingText)
            {
                return;
            }
            string text = textBox.Text.Trim();
            double? typed;
            if (text.Length == 0)
            {
                typed = null;
            }
            else
            {
                double parsed;
                if (!double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out parsed))
                {
                    return;
                }
                typed = parsed;
            }
            readingText = true;
            try
            {
                SetCurrentValue(ValueProperty, typed);
            }
            finally
            {
                readingText = false;
            }
        }

        private void OnTextLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            WriteText();
        }

        private void OnIncreaseClick(object sender, RoutedEventArgs e)
        {
            Step(1);
        }

        private void OnDecreaseClick(object sender, RoutedEventArgs e)
        {
            Step(-1);
        }

        /// <summary>
        /// Only the Up/Down keys and the two buttons step the value in this stub; the Xceed control
        /// also spins on the mouse wheel and has AllowSpin to turn stepping off.
        /// </summary>
        private void OnAnyKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Up:
                    Step(1);
                    e.Handled = true;
                    break;
                case Key.Down:
                    Step(-1);
                    e.Handled = true;
                    break;
                case Key.Return:
                    WriteText();
                    break;
            }
        }

        // A text box with two small repeat buttons on its right, inside the control's border.
        private static ControlTemplate CreateTemplate()
        {
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetResourceReference(Border.BorderBrushProperty, SystemColors.ControlDarkBrushKey);

            FrameworkElementFactory dock = new FrameworkElementFactory(typeof(DockPanel));
            border.AppendChild(dock);

            FrameworkElementFactory buttons = new FrameworkElementFactory(typeof(UniformGrid));
            buttons.SetValue(UniformGrid.RowsProperty, 2);
            buttons.SetValue(UniformGrid.ColumnsProperty, 1);
            buttons.SetValue(DockPanel.DockProperty, Dock.Right);
            buttons.AppendChild(CreateButton("PART_IncreaseButton", "\u25B2"));
            buttons.AppendChild(CreateButton("PART_DecreaseButton", "\u25BC"));
            dock.AppendChild(buttons);

            FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBox), "PART_TextBox");
            text.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            text.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
            text.SetValue(TextBox.TextAlignmentProperty, TextAlignment.Right);
            text.SetValue(Control.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
            dock.AppendChild(text);

            ControlTemplate template = new ControlTemplate(typeof(DoubleUpDown));
            template.VisualTree = border;
            return template;
        }

        private static FrameworkElementFactory CreateButton(string name, string glyph)
        {
            FrameworkElementFactory button = new FrameworkElementFactory(typeof(RepeatButton), name);
            button.SetValue(ContentControl.ContentProperty, glyph);
            button.SetValue(Control.FontSizeProperty, 7d);
            button.SetValue(Control.PaddingProperty, new Thickness(3, 0, 3, 0));
            button.SetValue(UIElement.FocusableProperty, false);
            button.SetValue(Control.IsTabStopProperty, false);
            return button;
        }
    }
}
