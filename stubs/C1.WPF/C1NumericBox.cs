// Stand-in for ComponentOne's C1.WPF.C1NumericBox: a TextBox for numeric entry with Value, Minimum,
// Maximum, Increment and Format, and a ValueChanged event carrying the old and new value.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace C1.WPF
{
    public partial class C1NumericBox : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(C1NumericBox),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValuePropertyChanged, CoerceValueProperty));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(double), typeof(C1NumericBox),
            new PropertyMetadata(double.MinValue, OnRangeChanged));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(double), typeof(C1NumericBox),
            new PropertyMetadata(double.MaxValue, OnRangeChanged));
        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register("Increment", typeof(double), typeof(C1NumericBox),
            new PropertyMetadata(1.0));
        public static readonly DependencyProperty FormatProperty = DependencyProperty.Register("Format", typeof(string), typeof(C1NumericBox),
            new PropertyMetadata("G", (d, e) => ((C1NumericBox)d).UpdateText()));

        /// <summary>Raised after Value changed, with the old and the new value.</summary>
        public event EventHandler<PropertyChangedEventArgs<double>> ValueChanged;

        public C1NumericBox()
        {
            UpdateText();
        }

        /// <summary>The number shown; NaN while the box is empty.</summary>
        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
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

        /// <summary>Step of the Up and Down keys.</summary>
        public double Increment
        {
            get { return (double)GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        /// <summary>Numeric format string of the shown value (e.g. "F1").</summary>
        public string Format
        {
            get { return (string)GetValue(FormatProperty); }
            set { SetValue(FormatProperty, value); }
        }

        private static object CoerceValueProperty(DependencyObject d, object baseValue)
        {
            var box = (C1NumericBox)d;
            double v = (double)baseValue;
            if (double.IsNaN(v) || box.Minimum > box.Maximum) return v;
            return Math.Max(box.Minimum, Math.Min(box.Maximum, v));
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }

        private static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (C1NumericBox)d;
            box.UpdateText();
            box.ValueChanged?.Invoke(box, new PropertyChangedEventArgs<double>((double)e.OldValue, (double)e.NewValue));
        }

        private void UpdateText()
        {
            Text = double.IsNaN(Value) ? "" : Value.ToString(Format, CultureInfo.CurrentCulture);
        }

        /// <summary>Takes the typed text as the new value: empty gives NaN, a number is clamped to the range,
        /// anything else is discarded and the current value shown again.</summary>
        private void CommitText()
        {
            string s = Text.Trim();
            double v;
            if (s.Length == 0)
                Value = double.NaN;
            else if (double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
                Value = v;
            UpdateText();
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            CommitText();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    CommitText();
                    e.Handled = true;
                    break;
                case Key.Up:
                case Key.Down:
                    CommitText();
                    if (!double.IsNaN(Value)) Value += e.Key == Key.Up ? Increment : -Increment;
                    e.Handled = true;
                    break;
            }
            base.OnPreviewKeyDown(e);
        }
    }
}
