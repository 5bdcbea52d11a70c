/*
 * A drawing visual that shows one small icon in a rectangular frame: a scaled geometry, a bitmap,
 * a boxed pair of text lines, or a plain rounded background, checked in that order. Location, Size
 * and Frame share one rectangle, and setting either side updates the other. Render redraws the
 * visual itself and runs again whenever Hovered changes. RenderInContext instead draws into a
 * caller's context, without the hover highlight or the text case.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;

namespace WPFMindControls.Visualize
{
    public class VisualIcon: DrawingVisual
    {
        /// <summary>
        /// The hover fill is a translucent version of the opaque hover outline colour.
        /// </summary>
        private static readonly Brush _hoverBrush = new SolidColorBrush(Color.FromArgb((byte)80, (byte)0, (byte)112, (byte)245));
        private static readonly Brush _hoverPen = new SolidColorBrush(Color.FromArgb((byte)255, (byte)0, (byte)112, (byte)245));
        private BitmapImage _imageIcon;
        private Brush _backColor;
        private Geometry _geometryIcon;
        private Brush _renderColor;
        private Point _location;
        private Size _size;
        private Rect _frame;
        private bool _hovered;
        public Brush BorderBrush;
        public double CornerRadius { get; set; }
        public object Tag { get; set; }
        public string Text { get; set; }
        public FormattedText ContentText { get; set; }
        public FormattedText TipText { get; set; }

        public Brush BackColor { 
            get => _backColor;
            set => _backColor = value;
        }

        public Thickness Margin
        {
            get => _margin;
            set => _margin = value;
        }
        private Thickness _margin = new Thickness(1);

        public Geometry GeometryIcon
        {
            get => _geometryIcon;
            set=>_geometryIcon = value;
        }

        public BitmapImage ImageIcon
        {
            get => _imageIcon;
            set=>_imageIcon = value;
        }
        /// <summary>
        /// Each setter of Location and Size rebuilds _frame from both values, and the Frame setter
        /// splits a rect back into them, so the three never disagree.
        /// </summary>
        public Point Location
        {
            get => _location;
            set
            {
                _location = value;
                _frame = new Rect(_location, _size);
            }
        }

        public Size Size
        {
            get => _size;
            set
            {
                _size = value;
                _frame = new Rect(_location, _size);
            }
        }

        public Rect Frame
        {
            get => _frame;
            set
            {
                _frame = value;
                _location = _frame.Location;
                _size = _frame.Size;
            }
        }

        /// <summary>
        /// Setting Hovered redraws only when the value changes, so repeated mouse-move updates do
        /// not redraw.
        /// </summary>
        public bool Hovered
        {
            get => _hovered;
            set
            {
                if (_hovered != value)
                {
                    _hovered = value;
                    Render();
                }
            }
        }

        /// <summary>
        /// Both constructors give an opaque red background and square corners until callers change
        /// BackColor or CornerRadius.
        /// </summary>
        public VisualIcon(Rect frame, Geometry geometryIcon, Brush renderColor)
        {
            Frame = frame;
            _geometryIcon = geometryIcon;
            _renderColor = renderColor;
            CornerRadius = 0;
            _backColor = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0));

        }
        /// <summary>
        /// Private, so a bitmap icon can only be built from inside this class.
        /// </summary>
        private VisualIcon(Rect frame, BitmapImage imageIcon, Brush renderColor)
        {
            Frame = frame;
            _imageIcon = imageIcon;
            _renderColor = renderColor;
            CornerRadius = 0;
            _backColor = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0));
        }
        /// <summary>
        /// The hover highlight is drawn first, so the icon content is painted over it.
        /// </summary>
        public void Render()
        {
            using (var dc = this.RenderOpen())
            {
                if (Hovered)
                    dc.DrawRoundedRectangle(_hoverBrush, new Pen(_hoverPen, 1), Frame, 3, 3);
                if (_geometryIcon != null)
                {
                    #region 绘制Geometry
                    var geometry = _geometryIcon;

                    Pen pen = null;
                    if (BorderBrush != null)
                    {
                        pen = new Pen(BorderBrush, 1);
                    }
                    dc.DrawRoundedRectangle(BackColor, pen, new Rect(new Point(Location.X, Location.Y), new Size(_size.Width, _size.Height)), CornerRadius, CornerRadius);
                    // Scales the geometry uniformly so its bounds width matches the icon width; a
                    // 24-wide path in a 16-wide icon gets scale 2/3, and the height follows the
                    // same factor.
                    var scale = _size.Width / geometry.Bounds.Width;
                    // 设置变换
                    dc.PushTransform(new TranslateTransform(Location.X, Location.Y));
                    dc.PushTransform(new ScaleTransform(scale, scale));
                    dc.DrawGeometry(_renderColor, new Pen(_renderColor, 1), geometry);
                    #endregion
                }
                else if (_imageIcon != null)
                {
                    #region 绘制图片 
                    BitmapImage icon = _imageIcon;
                    dc.DrawImage(icon, new Rect(Location, Size));
                    #endregion
                }
                else if (String.IsNullOrEmpty(Text) && ContentText != null)
                {
                    // This branch runs only when both icons are null, Text is empty and
                    // ContentText is set.
                    Pen pen = new Pen(new SolidColorBrush(Color.FromRgb(105, 105, 105)), 0.4);
                    // The box is inset by 0.4 on each side so the 0.4-wide outline stays inside
                    // Frame.
                    dc.DrawRoundedRectangle(Brushes.White, pen, new Rect(new Point(Location.X + 0.4, Location.Y + 0.4), new Size(_size.Width - 0.8, _size.Height - 0.8)), 0, 0);
                    dc.DrawText(ContentText, new Point(Location.X + 8, Location.Y + 3));
                    if (TipText != null)
                    {
                        // The tip line goes under the content line, at a top offset of 5 plus
                        // ContentText's height.
                        dc.DrawText(TipText, new Point(Location.X + 8, Location.Y + 5 + ContentText.Height));
                    }
                }
                else
                {
                    // The fallback background sits inside Margin, 1 unit on each side by default.
                    // Radii of half its width and height make it an ellipse, or a circle when
                    // square; for example, a 20 x 20 icon at (0,0) gives a circle of diameter 18
                    // at (1,1).
                    var rectBG = new Rect(Location.X + Margin.Left, Location.Y + Margin.Top, Size.Width - Margin.Left - Margin.Right, Size.Height - Margin.Top - Margin.Bottom);
                    dc.DrawRoundedRectangle(BackColor, null, rectBG, rectBG.Width / 2, rectBG.Height / 2);
                }
            }
        }
        /// <summary>
        /// Draws into a context owned by the caller, so nothing here clears earlier content, and
        /// the hover highlight and text case are not used.
        /// </summary>
        public void RenderInContext(DrawingContext dc)
        {
            if (_geometryIcon != null)
            {
                #region 绘制Geometry
                var geometry = _geometryIcon;

                // Unlike Render, the background here is always elliptical and ignores CornerRadius
                // and BorderBrush.
                dc.DrawRoundedRectangle(BackColor, null, new Rect(Location, _size), _size.Width / 2, _size.Height / 2);
                TranslateTransform t = new TranslateTransform(Location.X, Location.Y);
                var scale = _size.Width / geometry.Bounds.Width;
                ScaleTransform s = new ScaleTransform(scale, scale);
                // 设置变换
                dc.PushTransform(t);
                dc.PushTransform(s);
                dc.DrawGeometry(_renderColor, new Pen(_renderColor, 1), geometry);
                // Pushing the inverse scale and translation returns later drawing in the same
                // context to the caller's coordinates, without popping the earlier transforms.
                dc.PushTransform(new ScaleTransform(1 / scale, 1 / scale));
                dc.PushTransform(new TranslateTransform(-Location.X, -Location.Y));
                #endregion
            }
            else if (_imageIcon != null)
            {
                #region 绘制图片 
                BitmapImage icon = _imageIcon;
                dc.DrawImage(icon, new Rect(Location, Size));
                #endregion
            }
            else
            {
                // With no icon, a square-cornered rectangle of the background colour fills the
                // whole frame, ignoring Margin.
                dc.DrawRectangle(_backColor, null, new Rect(Location, Size));
            }
        }
    }
}
