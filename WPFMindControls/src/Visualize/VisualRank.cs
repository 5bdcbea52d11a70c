/*
 * Draws a node's rank mark as a WPF DrawingVisual. Shared geometries are loaded once from a
 * resource dictionary in the static constructor, and each instance keeps Location, Size and Frame
 * in step so that setting any one updates the others. Render opens the visual's drawing context
 * and passes it to RenderInContext, which draws the optional dashed border and then the rank shape
 * through RenderStar4; the star helpers position their geometry through DrawGeometryInBounds,
 * relative to Location. RenderGuidline instead replaces the content with a single dashed line and
 * leaves its brush in BorderBrush for later renders.
 */
using System;
using System.Windows.Media;
using System.Windows;
using WPFMindControls.Node;
using System.Collections.Generic;
using WPFMindControls.Layout;

namespace WPFMindControls.Visualize
{
    public class VisualRank : DrawingVisual
    {
        public Point Position;
        public MindBaseNode Node;
        public LayoutGuidelineInfo LayoutGuidelineInfo;
        private static readonly Geometry defaultGeometry_1;
        private static readonly Geometry defaultGeometry_2;
        private static readonly Geometry starGeometry;

        private static readonly Geometry rankGeometry_1;
        private static readonly Geometry rankGeometry_2;
        private static readonly Geometry rankGeometry_3;

        private Point _location;
        private Size _size;
        private Rect _frame;
        private Brush _renderColor;

        public double LineExtendGap { get; set; } = 3;
        public double Rank { get; set; } = 5;
        public Brush BorderBrush { get; set; }

        public Brush Background { get; set; } = Brushes.Transparent;

        public Point Location
        {
            get
            {
                return _location;
            }
            set
            {
                _location = value;
                // Rebuilt on every assignment so Frame always matches the latest location and the
                // current size.
                _frame = new Rect(_location, _size);
            }
        }

        public Size Size
        {
            get
            {
                return _size;
            }
            set
            {
                _size = value;
                _frame = new Rect(_location, _size);
            }
        }

        public Rect Frame
        {
            get { return _frame; }
            set
            {
                // Setting Frame splits it back into location and size; the constructor relies on
                // this to initialise both.
                _frame = value;
                _location = _frame.Location;
                _size = _frame.Size;
            }
        }

        public Brush RenderColor
        {
            get { return _renderColor; }
            set
            {
                _renderColor = value;
            }
        }

        /// <summary>
        /// Runs once per type; a key absent from the dictionary, or a value that is not a Geometry,
        /// leaves the matching field null.
        /// </summary>
        static VisualRank()
        {
            ResourceDictionary r = new ResourceDictionary
            {
                Source = new Uri("/WPFMindControls;component/Resource/Geometries.xaml", UriKind.Relative)
            };

            if (r.Contains("markIcon_background"))
            {
                defaultGeometry_1 = r["markIcon_background"] as Geometry;
            }
            if (r.Contains("markIcon_background2"))
            {
                defaultGeometry_2 = r["markIcon_background2"] as Geometry;
            }
            if (r.Contains("markIcon_star1"))
            {
                starGeometry = r["markIcon_star1"] as Geometry;
            }
            if (r.Contains("rank_star1"))
            {
                rankGeometry_1 = r["rank_star1"] as Geometry;
            }
            if (r.Contains("rank_star2"))
            {
                rankGeometry_2 = r["rank_star2"] as Geometry;
            }
            if (r.Contains("rank_star3"))
            {
                rankGeometry_3 = r["rank_star3"] as Geometry;
            }
        }

        public VisualRank(MindBaseNode node, Rect frame, Brush renderColor)
        {
            Node = node;
            Frame = frame;
            _renderColor = renderColor;
        }

        /// <summary>
        /// RenderOpen discards the previous content, so afterwards the visual holds only this line.
        /// Dash lengths scale with pen thickness: {10, 10} at 0.5 thickness gives 5-unit dashes and
        /// gaps. A null brush leaves the pen null.
        /// </summary>
        public void RenderGuidline(Brush brush, Point start, Point end)
        {
            using (DrawingContext dc = this.RenderOpen())
            {
                this.BorderBrush = brush;
                Pen pen = null;
                if (BorderBrush != null)
                {
                    pen = new Pen(BorderBrush, 0.5);
                    List<double> doubles = new List<double>() { 10, 10 };
                    //设置虚线样式
                    pen.DashStyle = new DashStyle(doubles, 0);
                }
                dc.DrawLine(pen, start, end);
            }
        }

        public void Render()
        {
            using (DrawingContext dc = RenderOpen())
            {
                RenderInContext(dc);
            }
        }

        /// <summary>
        /// Can also draw into a caller's context. The Transparent fill, unlike a null brush, makes
        /// the whole frame respond to hit testing; the border pen of thickness 1 turns {10, 10}
        /// into 10-unit dashes.
        /// </summary>
        internal void RenderInContext(DrawingContext dc)
        {
            Pen borderPen = null;
            if (BorderBrush != null)
            {
                borderPen = new Pen(BorderBrush, 1);
                List<double> doubles = new List<double>() { 10, 10 };
                //设置虚线样式
                borderPen.DashStyle = new DashStyle(doubles, 0);
            }

            // Guidelines half a unit outside the frame edges snap the 1-unit border onto device
            // pixels.
            dc.PushGuidelineSet(GenerateClearGuidelines(_frame.Location, _frame.Size));
            dc.DrawRectangle(Brushes.Transparent, borderPen, _frame);
            RenderStar4(dc);
        }

        /// <summary>
        /// Picks a lighter and a darker colour per rank; ranks other than 2 to 5, including
        /// non-integers since Equals compares exactly, keep the first pair.
        /// </summary>
        private void RenderBackground(DrawingContext dc)
        {
            //等级对应颜色,设置不同的颜色
            Brush brush1 = new SolidColorBrush(Color.FromRgb(255, 205, 0));
            Brush brush2 = new SolidColorBrush(Color.FromRgb(255, 178, 0));

            if (Rank.Equals(2))
            {
                brush1 = new SolidColorBrush(Color.FromRgb(255, 178, 0));
                brush2 = new SolidColorBrush(Color.FromRgb(255, 145, 45));
            }

            if (Rank.Equals(3))
            {
                brush1 = new SolidColorBrush(Color.FromRgb(255, 145, 45));
                brush2 = new SolidColorBrush(Color.FromRgb(255, 109, 71));
            }

            if (Rank.Equals(4))
            {
                brush1 = new SolidColorBrush(Color.FromRgb(255, 109, 71));
                brush2 = new SolidColorBrush(Color.FromRgb(255, 83, 71));
            }
            if (Rank.Equals(5))
            {
                brush1 = new SolidColorBrush(Color.FromRgb(255, 83, 71));
                brush2 = new SolidColorBrush(Color.FromRgb(254, 53, 39));
            }

            //计算缩放比例
            double scale = _size.Width / defaultGeometry_1.Bounds.Width;
            //1. 矩阵
            TranslateTransform translateTransform = new TranslateTransform(Location.X, Location.Y);
            // The first shape is scaled to fill the frame width and sits at Location: a 20-unit
            // frame over a 40-unit-wide geometry gives scale 0.5.
            ScaleTransform scaleTransform = new ScaleTransform(scale, scale);
            //2. 变换
            dc.PushTransform(translateTransform);
            dc.PushTransform(scaleTransform);
            dc.DrawGeometry(brush1, new Pen(brush1, 1), defaultGeometry_1);
            dc.Pop();

            // Only the scale was popped, so the translate (_size.Width, 0) applies in the
            // Location-shifted space and lands on the frame's right edge, with the second shape
            // drawn at one eighth of the first shape's scale.
            scale = scale / 8;
            scaleTransform = new ScaleTransform(scale, scale);
            translateTransform = new TranslateTransform(_size.Width, 0);
            dc.PushTransform(translateTransform);
            dc.PushTransform(scaleTransform);
            dc.DrawGeometry(brush2, new Pen(brush2, 1), defaultGeometry_2);
            dc.Pop();

            // These two pops close the second translate and the Location translate, leaving the
            // context as it was before this method.
            dc.Pop();
            dc.Pop();
        }

        /// <summary>
        /// Places white stars in fixed rects within about 18 by 14 units of Location, one rect per
        /// star, so rank 3 draws three, rank 5 draws five and any other value draws nothing.
        /// </summary>
        private void RenderStar(DrawingContext dc)
        {
            Brush brush = Brushes.White;

            if (Rank.Equals(1))
            {
                DrawGeometryInBounds(dc, starGeometry, new Rect(6, 4, 6, 6), brush);
                return;
            }
            if (Rank.Equals(2))
            {
                DrawGeometryInBounds(dc, starGeometry, new Rect(2, 4, 6, 6), brush);
                DrawGeometryInBounds(dc, starGeometry, new Rect(10, 4, 6, 6), brush);
                return;
            }

            if (Rank.Equals(3))
            {
                DrawGeometryInBounds(dc, starGeometry, new Rect(3, 2, 4, 4), brush);
                DrawGeometryInBounds(dc, starGeometry, new Rect(11, 2, 4, 4), brush);
                DrawGeometryInBounds(dc, starGeometry, new Rect(6, 6, 6, 6), brush);
                return;
            }

            if (Rank.Equals(4))
            {
                DrawGeometryInBounds(dc, starGeometry, new Rect(1, 2, 4, 4), brush);
                DrawGeometryInBounds(dc, starGeometry, new Rect(7, 1, 4, 4), brush);
                DrawGeometryInBounds(dc, starGeometry, new Rect(13, 2, 4, 4), brush);
                DrawGeometryInBounds(dc, starGeometry, new Rect(6, 6, 6, 6), brush);
                return;
            }

            if (Rank.Equals(5))
            {
                DrawGeometryInBounds(dc, starGeometry, new Rect(1, 1, 4, 4), brush);
                DrawGeometryInBounds(dc, starGeometry, new Rect(1, 9, 4, 4), brush);
                DrawGeometryInBounds(dc, starGeometry, new Rect(6, 4, 6, 6), brush);
                DrawGeometryInBounds(dc, starGeometry, new Rect(13, 1, 4, 4), brush);
                DrawGeometryInBounds(dc, starGeometry, new Rect(13, 9, 4, 4), brush);
                return;
            }
        }

        private void RenderStar2(DrawingContext dc)
        {
            Brush brushRed = Brushes.Red;
            double x = 2;
            double y = 2;

            // Draws Rank red stars 10 units apart, then grey ones up to five in all: rank 3 gives
            // red at x 2, 12, 22 and grey at 32, 42. A fractional rank such as 2.5 draws three red
            // and, starting the grey loop from 2, three grey.
            for (int i = 0; i < Rank; i++)
            {
                DrawGeometryInBounds(dc, starGeometry, new Rect(x, y, 8, 8), brushRed);
                x = x + 10;
            }

            Brush brushGray = Brushes.LightGray;
            for (int i = (int)Rank; i < 5; i++)
            {
                DrawGeometryInBounds(dc, starGeometry, new Rect(x, y, 8, 8), brushGray);
                x = x + 10;
            }
        }

        private void RenderStar3(DrawingContext dc)
        {
            Brush brushRed = Brushes.Red;
            double width = 10 * Rank + 2;
            // Centres the row: width 60 and rank 3 give a row width of 32, x = 2 + 14 = 16, and
            // stars at 16, 26 and 36.
            double x = 2 + (int)((_size.Width - width) / 2);
            double y = 2;

            for (int i = 0; i < Rank; i++)
            {
                DrawGeometryInBounds(dc, starGeometry, new Rect(x, y, 8, 8), brushRed);
                x = x + 10;
            }
        }

        /// <summary>
        /// Fills the frame width with one geometry per rank: 3, 2 and 1 each pick a different shape
        /// and colour; any other value, including the default 5, draws no mark.
        /// </summary>
        private void RenderStar4(DrawingContext dc)
        {
            Brush brushRed = Brushes.White;
            Rect bounds = new Rect(new Point(), _size);

            if (Rank.Equals(3))
            {
                brushRed = new SolidColorBrush(Color.FromRgb(255, 83, 71));
                DrawGeometryInBounds(dc, rankGeometry_1, bounds, brushRed);
                return;
            }
            if (Rank.Equals(2))
            {
                brushRed = new SolidColorBrush(Color.FromRgb(255, 133, 9));
                DrawGeometryInBounds(dc, rankGeometry_2, bounds, brushRed);
                return;
            }
            if (Rank.Equals(1))
            {
                brushRed = new SolidColorBrush(Color.FromRgb(255, 188, 30));
                DrawGeometryInBounds(dc, rankGeometry_3, bounds, brushRed);
                return;
            }
        }

        /// <summary>
        /// Scales uniformly by width only, so height follows the geometry's aspect ratio: bounds
        /// width 8 over a 16-wide geometry gives 0.5. The translate is pushed first, so scaling
        /// happens inside it and the geometry's own offset from its origin is scaled, not removed.
        /// </summary>
        private void DrawGeometryInBounds(DrawingContext dc, Geometry geometry, Rect bounds, Brush brush)
        {
            double scale = bounds.Width / geometry.Bounds.Width;
            //1. 矩阵
            TranslateTransform translateTransform = new TranslateTransform(Location.X + bounds.X, Location.Y + bounds.Y);
            ScaleTransform scaleTransform = new ScaleTransform(scale, scale);
            //2. 变换
            dc.PushTransform(translateTransform);
            dc.PushTransform(scaleTransform);
            // Fill only: a null pen draws no outline.
            dc.DrawGeometry(brush, null, geometry);
            dc.Pop();
            dc.Pop();
        }


        protected GuidelineSet GenerateClearGuidelines(Point location, Size size)
        {
            GuidelineSet guidelines = new GuidelineSet();

            // A frame at (10, 10) with size 20x20 gives X and Y guidelines at 9.5 and 30.5.
            guidelines.GuidelinesX.Add((location.X) - 0.5);
            guidelines.GuidelinesX.Add((location.X + size.Width) + 0.5);
            guidelines.GuidelinesY.Add((location.Y) - 0.5);
            guidelines.GuidelinesY.Add((location.Y + size.Height) + 0.5);

            return guidelines;
        }
    }
}
