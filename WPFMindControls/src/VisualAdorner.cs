/*
 * Paints one filled shape with a thin white outline into its own drawing, placed by a frame
 * rectangle. The property setters only store values, so Render must be called again before a
 * change shows.
 */
using System.Windows;
using System.Windows.Media;

namespace WPFMindControls
{
    public class VisualAdorner : DrawingVisual
    {
        Point _location;
        Size _size;
        Rect _frame;
        Brush _backColor;
        public object Tag { get; set; }
        public Point Location
        {
            get { return _location; }
            set
            {
                _location = value;
            }
        }
        /// <summary>
        /// 宽高
        /// </summary>
        public Size Size
        {
            get { return _size; }
            set
            {
                _size = value;
            }
        }
        public Rect Frame
        {
            get { return _frame; }
            // Setting Frame copies its corner and size into Location and Size. Setting Location or
            // Size alone leaves Frame holding the old rectangle.
            set { _frame = value;_location = _frame.Location;_size = _frame.Size; }
        }

        public Brush BackColor
        {
            get { return _backColor; }
            set
            {
                _backColor = value;
            }
        }
        public VisualAdorner(Rect frame,Brush renderColor)
        {
            this.Frame = frame;
            _backColor = renderColor;
        }

        public void Render()
        {
            using (var dc = this.RenderOpen())
            {
                // Radii of half the width and height turn the rounded rectangle into an ellipse.
                // For example, a 40x20 frame gives radii 20 and 10.
                dc.DrawRoundedRectangle(this.BackColor, new Pen(Brushes.White, 1), new Rect(this.Location, this.Size), this.Size.Width / 2, this.Size.Height / 2);
            }
        }
    }
}
