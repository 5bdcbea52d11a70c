/*
 * Draws the shapes and progress indicators of a file or material tile into a WPF DrawingContext:
 * rounded and oval shapes, a diamond, a document outline with a folded corner, lines, images, and
 * a ring with a pie-shaped progress wedge plus centred labels. Polygon shapes pass their corner
 * points to one private helper that builds a closed PathGeometry. Ring and wedge geometries come
 * from a helper that converts clockwise angles into points on a circle and joins an outer arc to
 * an inner arc. The only state kept between calls is the size base that DrawDocument recomputes on
 * each call.
 */
using System;
using System.Windows;
using System.Windows.Media;
using FormulaCommons;

namespace FormulaTextEditor.Drawer
{
    public class MaterialDrawer
    {
        /// <summary>
        /// Upper limit in pixels for the size base of the document outline, so very wide rects do
        /// not scale the corner fold past this size.
        /// </summary>
        private double DefaultDocSizeBase = 120;


        /// <summary>
        /// Size base set at the start of each DrawDocument call; every proportional measurement of
        /// the outline is a fraction of it.
        /// </summary>
        private double _DocSizeBase;

        public void DrawRoundedRectangle(Rect rect, double radius, Brush brush, System.Windows.Media.Pen pen, DrawingContext dc)
        {
            dc.DrawRoundedRectangle(brush, pen, rect, radius, radius);
        }

        public void DrawOval(Rect rect, Brush brush, System.Windows.Media.Pen pen, DrawingContext dc)
        {
            dc.DrawEllipse(brush, pen, new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2),
                         rect.Width / 2, rect.Height / 2);
        }

        /// <summary>
        /// The corner radius comes from the width alone, so a non-square rect gives a rounded
        /// rectangle rather than an oval.
        /// </summary>
        public void DrawCircle(Rect rect, Brush brush, System.Windows.Media.Pen pen, DrawingContext dc)
        {
            dc.DrawRoundedRectangle(brush, pen, rect, rect.Width / 2, rect.Width / 2);
        }

        /// <summary>
        /// Radius is half the height, so a wide rect gets fully rounded left and right ends (a pill
        /// shape).
        /// </summary>
        public void DrawCircleRect(Rect rect, Brush brush, System.Windows.Media.Pen pen, DrawingContext dc)
        {
            dc.DrawRoundedRectangle(brush, pen, rect, rect.Height / 2, rect.Height / 2);
        }

        public void DrawDiamend(Rect rect, Brush brush, System.Windows.Media.Pen pen, DrawingContext dc)
        {
            // A rect with zero width or height draws nothing.
            if (rect.Size.Width == 0 || rect.Size.Height == 0)
                return;
            Point center = GetRectCenter(rect);
            Point[] p = new Point[4];
            // Each coordinate is moved to an odd value: 10 becomes 10 - 0 + 1 = 11, and 11 becomes
            // 11 - 1 + 1 = 11, so the four tips sit on odd positive coordinates.
            double left = rect.Left - rect.Left % 2 + 1;
            double right = rect.Right - rect.Right % 2 + 1;
            double top = rect.Top - rect.Top % 2 + 1;
            double bottom = rect.Bottom - rect.Bottom % 2 + 1;
            double centerx = center.X - center.X % 2 + 1;
            double centery = center.Y - center.Y % 2 + 1;
            p[0] = new Point(left, centery);
            p[1] = new Point(centerx, top);
            p[2] = new Point(right, centery);
            p[3] = new Point(centerx, bottom);
            DrawGeometrybyPoints(p, brush, pen, dc);
        }

        /// <summary>
        /// Builds one closed figure from the points in order; IsClosed adds the edge from the last
        /// point back to the first.
        /// </summary>
        private void DrawGeometrybyPoints(Point[] points, Brush brush, System.Windows.Media.Pen pen, DrawingContext dc)
        {
            // Fewer than two points cannot form an edge, so nothing is drawn.
            if (points.Length < 2)
                return;
            PathGeometry pathGeometry = new PathGeometry();
            PathFigure pathFigure = new PathFigure();
            pathFigure.StartPoint = points[0];
            pathFigure.IsClosed = true;
            for (int i = 1; i < points.Length; i++)
            {
                pathFigure.Segments.Add(new LineSegment(points[i], true));
            }
            pathGeometry.Figures.Add(pathFigure);
            dc.DrawGeometry(brush, pen, pathGeometry);
        }


        /// <summary>
        /// Draws the document body as a six-point outline with a cut corner at top right, then a
        /// slightly shifted shade of the brush colour as a triangular fold over that corner.
        /// </summary>
        public void DrawDocument(Rect rect, Brush brush, System.Windows.Media.Pen pen, DrawingContext dc)
        {
            // Example: a width of 200 gives a base of min(200, 120) = 120, so endEdge = 32.4 and
            // incline = 6.24; a width of 80 gives a base of 80.
            _DocSizeBase = Math.Min(rect.Width, DefaultDocSizeBase);
            double rightShortEdge = 0.139 * _DocSizeBase;
            double incline = 0.052 * _DocSizeBase;
            double endEdge = 0.270 * _DocSizeBase;
            double rectMinEdge = 0.03 * _DocSizeBase;
            double triBaseHeight = _DocSizeBase * 0.139;
            Point[] p = new Point[6];
            // rightShortEdge and triBaseHeight are both 0.139 of the base, so they cancel and p0
            // and p1 sit on rect.Y; only p2 and p3 drop below it, forming the cut corner.
            p[0] = new Point(rect.X, rect.Y - rightShortEdge + triBaseHeight);
            p[1] = new Point(rect.X + rect.Width - endEdge, rect.Y - rightShortEdge + triBaseHeight);
            p[2] = new Point(rect.X + rect.Width - rectMinEdge, rect.Y + triBaseHeight);
            p[3] = new Point(rect.Right, rect.Y - incline + triBaseHeight);
            p[4] = new Point(rect.Right, rect.Bottom);
            p[5] = new Point(rect.X, rect.Bottom);
            DrawGeometrybyPoints(p, brush, pen, dc);

            double inCline = 0.014 * _DocSizeBase;
            double rightBottom = 0.072 * _DocSizeBase;
            Point[] shadow1 = new Point[3];
            // The brush's string form is parsed back into a Color, which needs a brush whose
            // ToString yields a colour string, as a SolidColorBrush does.
            Color color = (Color)ColorConverter.ConvertFromString(brush.ToString());
            // Each channel moves by 10 away from the clipping edge: 200 becomes 190, while 5
            // becomes 15, so the fold always differs from the body colour without wrapping the
            // byte.
            if (color.R > 10)
                color.R -= 10;
            else
                color.R += 10;

            if (color.G > 10)
                color.G -= 10;
            else
                color.G += 10;

            if (color.B > 10)
                color.B -= 10;
            else
                color.B += 10;
            // The fold uses this new brush; the caller's brush is left unchanged.
            brush = new SolidColorBrush(color);
            // With a base of 120 the fold triangle runs from 30 px left of the right edge at the
            // top line to 8.64 px below that line on the right edge.
            double edge1 = 0.25 * _DocSizeBase;
            double move = 0.033 * _DocSizeBase;
            shadow1[0] = new Point(rect.X + rect.Width - edge1, rect.Y - rightShortEdge + triBaseHeight);
            shadow1[1] = new Point(rect.X + rect.Width - move, rect.Y - inCline + triBaseHeight);
            shadow1[2] = new Point(rect.Right, rect.Y - rightBottom + triBaseHeight);
            DrawGeometrybyPoints(shadow1, brush, pen, dc);
        }
        public Point GetRectCenter(Rect rect)
        {
            //获取圆心Point
            double centerx = rect.X + rect.Width / 2;
            double centery = rect.Y + rect.Height / 2;
            return new Point(centerx, centery);
        }
        public void DrawLine(Point p1, Point p2, System.Windows.Media.Pen pen, DrawingContext dc)
        {
            dc.DrawLine(pen, p1, p2);
        }

        public void DrawImage(ImageSource image, Rect rect, DrawingContext dc)
        {
            dc.DrawImage(image, rect);
        }

        /// <summary>
        /// Layers a thin outer ring (while progress is below 1) and a wedge inset by 3 px whose
        /// sweep is progress × 360 degrees, both filled with the same brush and no pen.
        /// </summary>
        public void DrawProgress(Rect rect, double progress, Brush brush, DrawingContext dc)
        {
            //draw file material circle
            if (progress < 1)
            {
                dc.DrawGeometry(brush, null, GetCricleGeometry(rect));
            }
            //draw progress circle 
            Rect progressRect = new Rect(rect.X + 3, rect.Y + 3, rect.Width - 6, rect.Size.Height - 6);
            // The inset shrinks the width and height by 6 in total, keeping a gap of 3 px between
            // the wedge and the ring.
            dc.DrawGeometry(brush, null, GetProgressGeometry(progress, progressRect));
        }

        /// <summary>
        /// Centres the text horizontally under the rect and places its top 10 px below the rect's
        /// bottom edge.
        /// </summary>
        public void DrawProgressText(Rect rect, FormattedText formattedText, DrawingContext dc)
        {
            Size textSize = new Size(formattedText.Width, formattedText.Height);
            // Despite its name, y holds the horizontal offset that centres the text within the
            // rect's width.
            double y = (rect.Width - textSize.Width) / 2;
            Point location = new Point(rect.X + y, rect.Y + rect.Height + 10);
            dc.DrawText(formattedText, location);
        }

        /// <summary>
        /// Angles are in degrees, measured clockwise from the top of the circle, since WPF's Y axis
        /// points down: 0 gives (cx, cy - r) and 90 gives (cx + r, cy).
        /// </summary>
        private Point GetPointOnCir(Point CenterPoint, double r, double angel)
        {
            Point secondPoint = new Point();
            secondPoint.X = Math.Sin(angel * Math.PI / 180) * r + CenterPoint.X;
            secondPoint.Y = CenterPoint.Y - Math.Cos(angel * Math.PI / 180) * r;
            return secondPoint;
        }

        /// <summary>
        /// draw Arc
        /// </summary>
        /// <returns> </returns>
        private Geometry drawingArc(Point bigCirclefirstPoint,
            Point bigCirclesecondPoint, Point smallCirclefirstPoint, Point smallCirclesecondPoint, double bigCircleRadius,
            double smallCircleRadius, bool isLargeArc)
        {
            // Builds a closed band: the outer arc from the first big point clockwise to the
            // second, a straight line in to the second small point, then the inner arc
            // counterclockwise back to the first small point.
            PathFigure p = new PathFigure { IsClosed = true };

            p.StartPoint = bigCirclefirstPoint;
            p.Segments.Add(new ArcSegment
            {
                Point = bigCirclesecondPoint,
                IsLargeArc = isLargeArc,
                Size = new Size(bigCircleRadius, bigCircleRadius),
                SweepDirection = SweepDirection.Clockwise //clockwise 
            });
            p.Segments.Add(new LineSegment()
            {
                Point = smallCirclesecondPoint
            });
            p.Segments.Add(new ArcSegment
            {
                Point = smallCirclefirstPoint,
                IsLargeArc = isLargeArc,
                Size = new Size(smallCircleRadius, smallCircleRadius),
                SweepDirection = SweepDirection.Counterclockwise //Counterclockwise 
            });

            // IsLargeArc must be true for sweeps over 180 degrees, or WPF picks the shorter of the
            // two possible arcs between the same endpoints.
            return new PathGeometry() { Figures = { p }, };
        }

        /// <summary>
        /// With an inner radius of 0, the inner arc collapses to the centre, so the band becomes a
        /// pie wedge; for example, percent 0.25 gives angle 90 and a quarter wedge from 12 o'clock
        /// to 3 o'clock.
        /// </summary>
        private Geometry GetProgressGeometry(double percent, Rect rect)
        {
            var s = false;
            double angle = percent * 360;
            if (angle > 180)
            {
                s = true;
            }
            ///大圆半径
            double BigCircleR = rect.Width / 2;
            ///小圆半径
            double SmallCircleR = 0;
            /// 大圆的中心点
            Point BigCircleCenterPoint = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            /// 小圆的中心点
            Point SmallCircleCenterPoint = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            /*
                p1  是大接线的开始点   p2 是大接线的终点  
                p3  是小接线的开始点   p4 是小接线的终点  
                                     |   /  /
                    p3---------------p1--/--
                                  --- | /
                               ---    /|
               p4-----------p2----   / |
                                     /
                                     /    
                                    / 
                                   /
          */
            Point p1 = GetPointOnCir(BigCircleCenterPoint, BigCircleR, 0);
            Point p2 = GetPointOnCir(BigCircleCenterPoint, BigCircleR, angle);

            // Both inner points equal the centre because the small radius is 0.
            Point p3 = GetPointOnCir(SmallCircleCenterPoint, SmallCircleR, 0);
            Point p4 = GetPointOnCir(SmallCircleCenterPoint, SmallCircleR, angle);
            return drawingArc(p1, p2, p3, p4, BigCircleR, SmallCircleR, s);
        }

        /// <summary>
        /// Returns a ring 1 px thick with the same construction as the progress wedge.
        /// </summary>
        private Geometry GetCricleGeometry(Rect rect)
        {
            var s = false;
            // The angle is fixed just short of 360 so the arc's start and end points stay
            // distinct, as an arc between identical points would not be drawn; because it is above
            // 180, s is always true.
            double angle = 359.964;
            if (angle > 180)
            {
                s = true;
            }
            ///大圆半径
            double BigCircleR = rect.Width / 2;
            ///小圆半径
            double SmallCircleR = BigCircleR - 1;//避免收尾连接处出现白线
            /// 大圆的中心点
            Point BigCircleCenterPoint = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            /// 小圆的中心点
            Point SmallCircleCenterPoint = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            /*
                p1  是大接线的开始点   p2 是大接线的终点  
                p3  是小接线的开始点   p4 是小接线的终点  
                                     |   /  /
                    p3---------------p1--/--
                                  --- | /
                               ---    /|
               p4-----------p2----   / |
                                     /
                                     /    
                                    / 
                                   /
          */
            Point p1 = GetPointOnCir(BigCircleCenterPoint, BigCircleR, 0);
            Point p2 = GetPointOnCir(BigCircleCenterPoint, BigCircleR, angle);

            Point p3 = GetPointOnCir(SmallCircleCenterPoint, SmallCircleR, 0);
            Point p4 = GetPointOnCir(SmallCircleCenterPoint, SmallCircleR, angle);
            return drawingArc(p1, p2, p3, p4, BigCircleR, SmallCircleR, s);

        }


        /// <summary>
        /// Draws a fixed underlined grey label in the lower half of the rect, only when both sides
        /// exceed 30 px.
        /// </summary>
        public void DrawText(Rect rect, DrawingContext dc)
        {
            if (rect.Width > 30 && rect.Height > 30)
            {
                Point point = new Point();
                // The font scales with the shorter side up to a cap of 1: a 40 × 100 rect gives
                // min(40/80, 1) = 0.5 and a font size of 7, while 80 px or more keeps 14.
                double pointScale = Math.Min(Math.Min(rect.Height, rect.Width) / 80, 1);
                FormattedText text = new FormattedText("重新加载", System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, new Typeface("Microsoft YaHei"),
                    14 * pointScale, Brushes.Gray);
                double s = text.WidthIncludingTrailingWhitespace;
                point.X = rect.X + (rect.Width / 2) - s / 2;
                // The baseline position sits a quarter of the height below the centre, putting the
                // label in the lower half.
                point.Y = rect.Y + (rect.Height / 2) + rect.Height / 4;
                text.SetTextDecorations(TextDecorations.Underline);
                dc.DrawText(text, point);
            }
        }
    }


}
