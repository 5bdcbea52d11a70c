/*
 * Draws a button into its own drawing in one of four forms, taken in this order: a vector geometry
 * scaled to the frame width, a bitmap icon, formatted text in a bordered box, or a plain filled
 * rectangle. The constructor used decides which fields are set, and so which form Render picks.
 * The check state swaps in an alternate geometry or icon when one is given. Setters only store
 * values, so Render or SetCheckState must be called to redraw. RenderInContext draws the same
 * shapes into a context owned by a caller instead.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WPFMindControls
{
    public class VisualButton : DrawingVisual
    {
        BitmapImage _defaultIcon;
        BitmapImage _highlightIcon;
        bool _isCheck;
        Brush _backColor;
        Geometry _defaultGeometry;
        Geometry _checkedGeometry;
        Brush _renderColor;
        Point _location;
        Size _size;
        Rect _frame;

        /// <summary>
        /// Public field rather than a property. When it is null, the geometry form's background is
        /// drawn without an outline.
        /// </summary>
        public Brush BorderBrush;
        /// <summary>
        /// Used as both corner radii of the background in Render's geometry form. Each constructor
        /// sets it to 0, so corners are square unless changed.
        /// </summary>
        public double CornerRadius { get; set; }

        /// <summary>
        /// Tag,默认用来放button被添加的ui对象
        /// </summary>
        public object Tag { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// Main text of the text form. That form is used only when there is no geometry or icon,
        /// Text is null or empty, and this is set.
        /// </summary>
        public FormattedText ContentText { get; set; }
        /// <summary>
        /// Optional second line, drawn below ContentText in the text form.
        /// </summary>
        public FormattedText TipText { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="frame"></param>
        /// <param name="renderColor"></param>
        /// <param name="isChecked"></param>
        public VisualButton(Rect frame, Brush renderColor, bool isChecked = false)
        {
            this.Frame = frame;
            this._isCheck = isChecked;
            this._renderColor = renderColor;
            CornerRadius = 0;
            this._backColor = new SolidColorBrush(Color.FromArgb(255,255,255,255));
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="frame"></param>
        /// <param name="defaultGeometry"></param>
        /// <param name="checkedGeometry"></param>
        /// <param name="renderColor"></param>
        /// <param name="isChecked"></param>
        public VisualButton(Rect frame, Geometry defaultGeometry, Geometry checkedGeometry,Brush renderColor, bool isChecked = false)
        {
            this.Frame = frame;
            this._defaultGeometry = defaultGeometry;
            this.CheckedGeometry = checkedGeometry;
            this._isCheck = isChecked;
            this._renderColor = renderColor;
            CornerRadius = 0;
            this._backColor = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
        }
        /// <summary>
        /// Icon form. No render brush is passed, so RenderBrush stays null for these buttons.
        /// </summary>
        public VisualButton(Rect frame, BitmapImage defaultIcon,BitmapImage highlightIcon,  bool isChecked = false)
        {
            this.Frame = frame;
            this._defaultIcon = defaultIcon;
            this.HighlightIcon = highlightIcon;
            this._isCheck = isChecked;
            CornerRadius = 0;
            this._backColor = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
        }

        /// <summary>
        /// Setting IsCheck stores the value without redrawing. SetCheckState stores it and redraws
        /// in one call.
        /// </summary>
        public bool IsCheck
        {
            get
            {
                return _isCheck;
            }
            set
            {
                _isCheck = value;
                OnIsCheckedPropertyChanged();
            }
        }
        /// <summary>
        /// Fill colour and 1-unit outline colour of the geometry in both drawing methods.
        /// </summary>
        public Brush RenderBrush
        {
            get { return _renderColor; }
            set { _renderColor = value; }
        }

        public Brush HoverBrush
        {
            get;set;
        }

        public Brush BackColor
        {
            get { return _backColor; }
            set
            {
                _backColor = value;
                OnBackColorPropertyChanged();
            }
        }

        public Geometry DefaultGeometry
        {
            get { return _defaultGeometry; }
            set
            {
                _defaultGeometry = value;
                OnGeometryPropertyChanged();
            }
        }
        public Geometry CheckedGeometry
        {
            get { return _checkedGeometry; }
            set
            {
                _checkedGeometry = value;
            }
        }
        public BitmapImage DefaultIcon
        {
            get { return _defaultIcon; }
            set
            {
                _defaultIcon = value;
                OnIconPropertyChanged();
            }
        }
        public BitmapImage HighlightIcon
        {
            get { return _highlightIcon; }
            set
            {
                _highlightIcon = value;
            }
        }

        /// <summary>
        /// Location and Size are read by every drawing path. Setting either alone does not update
        /// Frame.
        /// </summary>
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
            // The only setter that keeps Location, Size and Frame in step.
            set { _frame = value;_location = _frame.Location;_size = _frame.Size; }
        }

        #region dependenving property
        private static void OnIsCheckedPropertyChanged()
        {

        }
        private static void OnIconPropertyChanged()
        {
        }
        private static void OnBackColorPropertyChanged()
        {
        }

        private static void OnGeometryPropertyChanged()
        {
        }

        private void OnHoverPropertyChanged()
        {

        }
        #endregion end

        /// <summary>
        /// Passing bRender false still calls Render, which then clears the visual instead of
        /// drawing it.
        /// </summary>
        public void SetCheckState(bool isCheck, bool bRender = true)
        {
            _isCheck = isCheck;
            Render(bRender);
        }

        public virtual void Render(bool bRender = true)
        {
            if (!bRender)
            {
                // Opening and closing a render context with nothing drawn replaces the visual's
                // content with nothing, hiding the button.
                using (var dc = this.RenderOpen())
                {

                }
                return;
            }

            using (var dc = this.RenderOpen())
            {
                if (this._defaultGeometry != null)
                {
                    var renderGeometry = this._defaultGeometry;
                    if (IsCheck)
                    {
                        if (this.CheckedGeometry != null)
                        {
                            renderGeometry = this.CheckedGeometry;
                        }
                    }

                    // No pen when BorderBrush is null, so the background gets no outline.
                    Pen pen = null;
                    if (this.BorderBrush != null)
                        pen = new Pen(BorderBrush, 1);

                    dc.DrawRoundedRectangle(this.BackColor, pen, new Rect(new Point(this.Location.X, this.Location.Y),new Size(this._size.Width,this._size.Height)), CornerRadius, CornerRadius);

                    // Scales the geometry so its bounds width matches the button width, keeping
                    // its aspect. For example, a 24-wide button and a geometry whose bounds are 12
                    // wide give a ratio of 2 on both axes.
                    var ratio = this.Size.Width / renderGeometry.Bounds.Width;

                    // Each geometry point is scaled by ratio first, then shifted by Location. The
                    // transforms are not popped because the context closes when the using block
                    // ends.
                    dc.PushTransform(new TranslateTransform(this.Location.X,Location.Y));
                    dc.PushTransform(new ScaleTransform(ratio,ratio));

                    dc.DrawGeometry(this._renderColor, new Pen(_renderColor, 1), renderGeometry);
                }
                else if (_defaultIcon != null)
                {
                    var renderIcon = _defaultIcon;
                    if (IsCheck)
                    {
                        if (this.HighlightIcon != null)
                        {
                            renderIcon = this.HighlightIcon;
                        }
                    }
                    // The icon is stretched to fill the whole frame.
                    dc.DrawImage(renderIcon, new Rect(Location, Size));
                }
                else if (string.IsNullOrEmpty(Text) && ContentText != null)
                {
                    // The 0.4-thick grey border goes on a rectangle inset 0.4 on each side, so the
                    // stroke stays inside the frame. For example, a 100x30 frame at (0,0) gives a
                    // rectangle at (0.4,0.4) sized 99.2x29.2.
                    Pen pen = new Pen(new SolidColorBrush(Color.FromRgb(105, 105, 105)), 0.4);//边框颜色
                    dc.DrawRoundedRectangle(Brushes.White, pen, new Rect(new Point(Location.X + 0.4, Location.Y + 0.4), new Size(_size.Width - 0.8, _size.Height - 0.8)), 0, 0);//背景颜色


                    // Text starts 8 units right of and 3 units below the frame's corner.
                    dc.DrawText(this.ContentText, new Point(Location.X + 8, Location.Y + 3));
                    if(this.TipText != null)
                    {
                        // Placed 5 units below the corner plus ContentText's height, which is 2
                        // units below where the first line ends.
                        dc.DrawText(this.TipText, new Point(Location.X + 8, Location.Y + 5+ this.ContentText.Height));
                    }
                }
                else
                {
                    // Fallback when there is no geometry, no icon and no usable content text.
                    dc.DrawRectangle(BackColor, null, new Rect(Location, Size));
                }
            }
        }

        /// <summary>
        /// Draws into a context the caller opened and owns, leaving the visual's own content
        /// untouched. There is no text form here, so text-only buttons come out as plain
        /// rectangles.
        /// </summary>
        public void RenderInContext(DrawingContext dc,bool folded = false)
        {
            if (this._defaultGeometry != null)
            {
                var renderGeometry = this._defaultGeometry;
                // The alternate geometry is chosen here by the folded argument rather than
                // IsCheck. The icon branch below still uses IsCheck.
                if (folded)
                {
                    if (this.CheckedGeometry != null)
                    {
                        renderGeometry = this.CheckedGeometry;
                    }
                }

                // The background here is always an ellipse (radii of half the width and height)
                // with no border. Render uses CornerRadius and BorderBrush instead.
                dc.DrawRoundedRectangle(this.BackColor, null, new Rect(Location, _size), this.Size.Width / 2, this.Size.Height / 2);

                var ratio = this.Size.Width / renderGeometry.Bounds.Width;

                TranslateTransform translateTransform = new TranslateTransform(this.Location.X, Location.Y);
                ScaleTransform scaleTransform = new ScaleTransform(ratio, ratio);

                dc.PushTransform(translateTransform);
                dc.PushTransform(scaleTransform);

                dc.DrawGeometry(this._renderColor, new Pen(_renderColor, 1), renderGeometry);

                // Both transforms are popped so that later drawing by the caller in the same
                // context is not scaled or shifted.
                dc.Pop();
                dc.Pop();
            }
            else if(_defaultIcon != null)
            {
                var renderIcon = _defaultIcon;
                if (IsCheck )
                {
                    if (this.HighlightIcon != null)
                    {
                        renderIcon = this.HighlightIcon;
                    }
                }
                dc.DrawImage(renderIcon, new Rect(Location, Size));
            }
            else
            {
                dc.DrawRectangle(this.BackColor, null, new Rect(Location, Size));
            }
        }
    }
}
