// Stand-in for Xceed.Wpf.Toolkit's DoubleUpDown: a TextBox for a nullable number with Minimum and
// Maximum, whose routed ValueChanged event carries the old and new value as objects.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Keeps a nullable double in step with the text: typed text is parsed on Enter or on focus
    /// loss, Value is clamped to Minimum..Maximum unless Minimum exceeds Maximum, and each change
    /// raises the routed ValueChanged. Unlike Xceed's DoubleUpDown, this stub derives from TextBox
    /// and has no spinner buttons, no Increment and no arrow-key stepping.
    /// </summary>
    public class DoubleUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double?), typeof(DoubleUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValuePropertyChanged, CoerceValueProperty));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(double), typeof(DoubleUpDown),
            new PropertyMetadata(double.MinValue, (d, e) => d.CoerceValue(ValueProperty)));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(double), typeof(DoubleUpDown),
            new PropertyMetadata(double.MaxValue, (d, e) => d.CoerceValue(ValueProperty)));
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<object>), typeof(DoubleUpDown));

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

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

        private static object CoerceValueProperty(DependencyObject d, object baseValue)
        {
            var box = (DoubleUpDown)d;
            var v = (double?)baseValue;
            if (v == null || box.Minimum > box.Maximum) return v;
            return Math.Max(box.Minimum, Math.Min(box.Maximum, v.Value));
        }

        private static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (DoubleUpDown)d;
            box.Text = box.Value == null ? "" : box.Value.Value.ToString(CultureInfo.CurrentCulture);
            box.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }

        /// <summary>Takes the typed text as the new value; text that is no number shows the value again.</summary>
        private void CommitText()
        {
            double v;
            if (Text.Trim().Length == 0) Value = null;
            else if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out v)) Value = v;
            Text = Value == null ? "" : Value.Value.ToString(CultureInfo.CurrentCulture);
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            CommitText();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { CommitText(); e.Handled = true; }
            base.OnPreviewKeyDown(e);
        }
    }
}
