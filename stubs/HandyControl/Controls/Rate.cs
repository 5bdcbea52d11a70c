// Stand-in for HandyControl: a star rating, Count stars of which the first Value are lit; a click sets Value.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace HandyControl.Controls
{
    public class Rate : ItemsControl
    {
        public static readonly DependencyProperty CountProperty = DependencyProperty.Register(nameof(Count), typeof(int),
            typeof(Rate), new PropertyMetadata(5, (d, e) => ((Rate)d).UpdateItems()));

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double),
            typeof(Rate), new PropertyMetadata(0d, (d, e) => ((Rate)d).UpdateItems()));

        static Rate()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var template = new ItemsPanelTemplate(panel);
            template.Seal();
            ItemsPanelProperty.OverrideMetadata(typeof(Rate), new FrameworkPropertyMetadata(template));
        }

        public Rate()
        {
            UpdateItems();
        }

        public int Count
        {
            get => (int)GetValue(CountProperty);
            set => SetValue(CountProperty, value);
        }

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>
        /// Rebuilds the stars from Count and Value.
        /// </summary>
        protected virtual void UpdateItems()
        {
            Items.Clear();
            for (var i = 1; i <= Count; i++)
            {
                var value = i;
                var star = new TextBlock
                {
                    Text = "★",
                    FontSize = 20,
                    Cursor = Cursors.Hand,
                    Foreground = value <= Value ? Brushes.Orange : Brushes.LightGray
                };
                star.MouseLeftButtonUp += (s, e) => Value = value;
                Items.Add(star);
            }
        }
    }
}
