// Stand-in for HandyControl: a colour picker, a grid of colour swatches and a cancel button
// (template in Themes/Generic.xaml).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using HandyControl.Data;

namespace HandyControl.Controls
{
    public class ColorPicker : Control
    {
        /// <summary>
        /// Only these fixed swatches can be chosen here, whereas HandyControl's ColorPicker also
        /// lets any colour be picked from a colour spectrum and sliders.
        /// </summary>
        private static readonly string[] Swatches =
        {
            "#FFFFFF", "#E0E0E0", "#C0C0C0", "#A0A0A0", "#808080", "#606060", "#404040", "#000000",
            "#FFCDD2", "#FFE0B2", "#FFF9C4", "#C8E6C9", "#B2EBF2", "#BBDEFB", "#D1C4E9", "#F8BBD0",
            "#F44336", "#FF9800", "#FFEB3B", "#4CAF50", "#00BCD4", "#2196F3", "#673AB7", "#E91E63",
            "#B71C1C", "#E65100", "#F57F17", "#1B5E20", "#006064", "#0D47A1", "#311B92", "#880E4F",
        };

        public static readonly DependencyProperty SelectedBrushProperty = DependencyProperty.Register(nameof(SelectedBrush),
            typeof(SolidColorBrush), typeof(ColorPicker), new PropertyMetadata(null, OnSelectedBrushChanged));

        public static readonly RoutedEvent SelectedColorChangedEvent = EventManager.RegisterRoutedEvent(nameof(SelectedColorChanged),
            RoutingStrategy.Bubble, typeof(EventHandler<FunctionEventArgs<Color>>), typeof(ColorPicker));

        static ColorPicker()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ColorPicker), new FrameworkPropertyMetadata(typeof(ColorPicker)));
        }

        public SolidColorBrush SelectedBrush
        {
            get => (SolidColorBrush)GetValue(SelectedBrushProperty);
            set => SetValue(SelectedBrushProperty, value);
        }

        /// <summary>
        /// Raised when SelectedBrush becomes another brush (not null); Info is its colour.
        /// </summary>
        public event EventHandler<FunctionEventArgs<Color>> SelectedColorChanged
        {
            add => AddHandler(SelectedColorChangedEvent, value);
            remove => RemoveHandler(SelectedColorChangedEvent, value);
        }

        public event EventHandler Canceled;

        private static void OnSelectedBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is SolidColorBrush brush)
            {
                var picker = (ColorPicker)d;
                picker.RaiseEvent(new FunctionEventArgs<Color>(SelectedColorChangedEvent, picker) { Info = brush.Color });
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_PanelColor") is Panel panel)
            {
                panel.Children.Clear();
                foreach (var swatch in Swatches)
                {
                    var color = (Color)ColorConverter.ConvertFromString(swatch);
                    var border = new Border
                    {
                        Width = 22,
                        Height = 22,
                        Margin = new Thickness(2),
                        Background = new SolidColorBrush(color),
                        BorderBrush = Brushes.Gray,
                        BorderThickness = new Thickness(1),
                        Cursor = Cursors.Hand,
                        ToolTip = swatch
                    };
                    // A click on a swatch sets SelectedBrush at once; HandyControl's picker also
                    // has a confirm button with a Confirmed event, which this stub lacks.
                    border.MouseLeftButtonUp += (s, e) => SelectedBrush = new SolidColorBrush(color);
                    panel.Children.Add(border);
                }
            }
            if (GetTemplateChild("PART_ButtonCancel") is ButtonBase cancel)
            {
                cancel.Click += (s, e) => Canceled?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
