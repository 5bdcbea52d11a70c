// Stand-in for HandyControl: a number box, a TextBox with up/down buttons (template in Themes/Generic.xaml).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using HandyControl.Data;

namespace HandyControl.Controls
{
    public class NumericUpDown : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double),
            typeof(NumericUpDown), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(double),
            typeof(NumericUpDown), new PropertyMetadata(double.MinValue, (d, e) => d.CoerceValue(ValueProperty)));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(nameof(ValueChanged),
            RoutingStrategy.Bubble, typeof(EventHandler<FunctionEventArgs<double>>), typeof(NumericUpDown));

        static NumericUpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NumericUpDown), new FrameworkPropertyMetadata(typeof(NumericUpDown)));
        }

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        /// <summary>
        /// Raised when Value changes; Info is the new value.
        /// </summary>
        public event EventHandler<FunctionEventArgs<double>> ValueChanged
        {
            add => AddHandler(ValueChangedEvent, value);
            remove => RemoveHandler(ValueChangedEvent, value);
        }

        /// <summary>
        /// Value is clamped only to Minimum here; HandyControl's NumericUpDown also has a Maximum
        /// and clamps Value to it.
        /// </summary>
        private static object CoerceValue(DependencyObject d, object value)
        {
            return Math.Max(((NumericUpDown)d).Minimum, (double)value);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (NumericUpDown)d;
            control.RaiseEvent(new FunctionEventArgs<double>(ValueChangedEvent, control) { Info = (double)e.NewValue });
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The buttons always step by 1 here, whereas HandyControl's steps by its Increment
            // property, which defaults to 1.
            if (GetTemplateChild("PART_ButtonUp") is ButtonBase up)
            {
                up.Click += (s, e) => Value++;
            }
            if (GetTemplateChild("PART_ButtonDown") is ButtonBase down)
            {
                down.Click += (s, e) => Value--;
            }
        }
    }
}
