/*
 * Spinner drawn on a 40-unit canvas that the Viewbox scales to whatever space it gets. A blue
 * quarter arc turns over a grey ring, once per second, but only while the control is visible.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace MindNetForWPF.View.Control
{
    /// <summary>
    /// 加载中的转圈提示，只在可见时转动
    /// </summary>
    public class LoadingIndicator : Viewbox
    {
        /// <summary>
        /// Rotates about (20,20), the centre of the canvas.
        /// </summary>
        private readonly RotateTransform rotate = new RotateTransform(0, 20, 20);
        private readonly DoubleAnimation spin = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1)))
        {
            RepeatBehavior = RepeatBehavior.Forever
        };

        public LoadingIndicator()
        {
            Canvas canvas = new Canvas { Width = 40, Height = 40 };
            canvas.Children.Add(new Ellipse
            {
                Width = 40,
                Height = 40,
                Stroke = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
                StrokeThickness = 4
            });
            canvas.Children.Add(new Path
            {
                Data = Geometry.Parse("M 20,2 A 18,18 0 0 1 38,20"),
                Stroke = new SolidColorBrush(Color.FromRgb(0x15, 0x60, 0xEE)),
                StrokeThickness = 4,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                RenderTransform = rotate
            });
            Child = canvas;
            // Mouse input passes through to whatever is underneath.
            IsHitTestVisible = false;
            IsVisibleChanged += LoadingIndicator_IsVisibleChanged;
        }

        private void LoadingIndicator_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Passing null removes the animation, which stops the turning while the control is
            // hidden.
            rotate.BeginAnimation(RotateTransform.AngleProperty, IsVisible ? spin : null);
        }
    }
}
