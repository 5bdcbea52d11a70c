/*
 * Draws helper marks for a mind map onto a DrawingVisual: a dashed box around a node, a dashed
 * guideline between two points, or a double-headed measuring arrow. Each drawing method opens the
 * visual's render context anew, so every call replaces whatever the visual showed before, and a
 * mark holds one drawing at a time. The brush passed in is stored in BorderBrush and drives the
 * pen; a null brush leaves the pen null, so lines are not stroked. RenderArrow puts the two points
 * in order and picks the horizontal or vertical drawer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using WPFMindControls.Layout;
using WPFMindControls.Node;

namespace WPFMindControls
{
    public enum MarkType
    {
        Expression,
        NewLine,
        Arrow
    }
    public class VisualMark:DrawingVisual
    {
        public Brush BorderBrush;
        public Point Position;
        public MarkType Type { get; set; }
        public MindBaseNode Node;
        public LayoutGuidelineInfo LayoutGuidelineInfo;
        public double LineExtendGap { get; set; } = 3;
        public VisualMark(MindBaseNode node)
        {
            Node = node;
            // Point is a struct, so Position is a snapshot of the node's location at construction
            // and does not follow later moves of the node.
            Position = node.Location;
        }

        public VisualMark()
        {
            
        }
        /// <summary>
        /// Draws one dashed line from start to end, 0.5 wide with 10-unit dashes and gaps; with a
        /// null brush the pen stays null and the line is not stroked.
        /// </summary>
        public void RenderGuidline(Brush brush, Point start, Point end)
        {
            using (var dc = RenderOpen())
            {
                BorderBrush = brush;
                Pen pen = null;
                if (BorderBrush != null)
                {
                    pen = new Pen(BorderBrush, 0.5);
                    List<double> dash = new List<double> { 10, 10 };
                    pen.DashStyle = new DashStyle(dash, 0);
                }
                dc.DrawLine(pen, start, end);
            }
        }

        public void RenderArrow(Brush brush, Point start, Point end)
        {
            // Only exactly aligned points more than 20 apart are drawn; for example (0,50) to
            // (15,50) fails the length test, RenderOpen is never reached, and the visual keeps its
            // previous drawing.
            if (start.Y == end.Y && Math.Abs(end.X - start.X) > 20)
            {
                // Swapping makes start the left point, so the arrowhead offsets in
                // DrawHorizonArrow point outward at both ends.
                if (start.X > end.X)
                {
                    Point tmp = start;
                    start = end;
                    end = tmp;
                }
                DrawHorizonArrow(brush, start, end);
            }
            else if (start.X == end.X && Math.Abs(start.Y - end.Y) > 20)
            {
                // Same ordering for the vertical case: start becomes the upper point.
                if (start.Y > end.Y)
                {
                    Point tmp = start;
                    start = end;
                    end = tmp;
                }
                DrawVerticalArrow(brush, start, end);
            }
        }

        /// <summary>
        /// Draws a double-headed arrow with a perpendicular bar at each end; the heads reach 5
        /// units inward and 4 up and down, and the bars span 16 units, so with start (0,50) the
        /// start bar runs from (0,42) to (0,58). Expects start.X to be less than end.X, as
        /// RenderArrow arranges.
        /// </summary>
        public void DrawHorizonArrow(Brush brush, Point start, Point end)
        {
            using (var dc = RenderOpen())
            {
                BorderBrush = brush;
                Pen pen = null;
                if (BorderBrush != null)
                {
                    pen = new Pen(BorderBrush, 0.5);
                }

                LineGeometry[] lines = new LineGeometry[6];
                GeometryGroup vectors = new GeometryGroup();
                lines[0] = new LineGeometry(new Point(start.X, start.Y), new Point(start.X + 5, start.Y - 4));
                lines[1] = new LineGeometry(new Point(start.X, start.Y), new Point(start.X + 5, start.Y + 4));

                lines[2] = new LineGeometry(new Point(end.X, end.Y), new Point(end.X - 5, end.Y - 4));
                lines[3] = new LineGeometry(new Point(end.X, end.Y), new Point(end.X - 5, end.Y + 4));

                lines[4] = new LineGeometry(new Point(start.X, start.Y - 8), new Point(start.X, start.Y + 8));
                lines[5] = new LineGeometry(new Point(end.X, end.Y - 8), new Point(end.X, end.Y + 8));

                foreach (var lineGeometry in lines)
                {
                    vectors.Children.Add(lineGeometry);
                }

                // The group holds only open lines, so the fill brush has no area to paint and the
                // strokes come from the pen; the shaft is drawn separately afterwards.
                dc.DrawGeometry(brush, pen, vectors);
                dc.DrawLine(pen, start, end);
            }
        }

        /// <summary>
        /// Vertical counterpart of DrawHorizonArrow: heads 5 units along the shaft and 4 to each
        /// side, end bars 16 units wide, with start expected above end.
        /// </summary>
        public void DrawVerticalArrow(Brush brush, Point start, Point end)
        {
            using (var dc = RenderOpen())
            {
                BorderBrush = brush;
                Pen pen = null;
                if (BorderBrush != null)
                {
                    pen = new Pen(BorderBrush, 0.5);
                }

                GeometryGroup vectors = new GeometryGroup();
                LineGeometry[] lines =
                {
                    new LineGeometry(new Point(start.X, start.Y), new Point(start.X + 4, start.Y + 5)),
                    new LineGeometry(new Point(start.X, start.Y), new Point(start.X - 4, start.Y + 5)),

                    new LineGeometry(new Point(end.X, end.Y), new Point(end.X + 4, end.Y - 5)),
                    new LineGeometry(new Point(end.X, end.Y), new Point(end.X - 4, end.Y - 5)),

                    new LineGeometry(new Point(start.X - 8, start.Y), new Point(start.X + 8, start.Y)),
                    new LineGeometry(new Point(end.X - 8, end.Y), new Point(end.X + 8, end.Y))
                };
                foreach (var lineGeometry in lines)
                {
                    vectors.Children.Add(lineGeometry);
                }
                dc.DrawGeometry(brush, pen, vectors);
                dc.DrawLine(pen, start, end);
            }
        }

        /// <summary>
        /// Draws a dashed rectangle around Node; nothing happens when the mark has no node, as
        /// after the parameterless constructor.
        /// </summary>
        public void Render(Brush brush)
        {
            if (Node == null)
                return;
            using (var dc = RenderOpen())
            {
                BorderBrush = brush;
                Pen pen = null;
                if (BorderBrush != null)
                {
                    pen = new Pen(BorderBrush, 0.5);
                    List<double> dash = new List<double> { 10, 10 };
                    pen.DashStyle = new DashStyle(dash, 0);
                }

                // Coordinates are truncated to whole numbers and shifted by one; a node at (10.7,
                // 20.2) sized 50.4 x 30 gives a rect at (11, 21) sized 51 x 31.
                var rect = new Rect(new Point((int)Node.Location.X + 1, (int)Node.Location.Y + 1), new Size((int)Node.Width + 1, (int)Node.Height + 1));
                // The guideline set snaps the thin dashed edges to device pixels so they are not
                // blurred across two pixels.
                dc.PushGuidelineSet(GenerateClearGuidelines(rect.Location, rect.Size));
                dc.DrawRectangle(Brushes.Transparent, pen, rect);
            }
        }
        /// <summary>
        /// Builds guidelines half a unit outside each edge: for location (11, 21) and size 51 x 31,
        /// the X guidelines are 10.5 and 62.5 and the Y guidelines are 20.5 and 52.5.
        /// </summary>
        protected GuidelineSet GenerateClearGuidelines(Point location, Size size)
        {
            return new GuidelineSet()
            {
                GuidelinesX = { location.X - 0.5, location.X + size.Width + 0.5 },
                GuidelinesY = { location.Y - 0.5, location.Y + size.Height + 0.5 }
            };
        }
    }
}
