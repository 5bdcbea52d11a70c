/*
 * Paints soft, translucent white glow borders into a WPF DrawingContext, either around a rounded
 * rectangle or inside an ellipse, and never strokes an outline. The rounded-rectangle border is
 * split into four straight strips and four quarter-circle corners. Each piece gets its own
 * gradient brush whose stops run from transparent at the inner edge to the most opaque white at
 * the outer edge, so the pieces meet without a visible seam. The ellipse is filled by one radial
 * brush whose stops form a thin band near its rim. All methods are static and keep no state
 * between calls.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace WPFMindControls.Drawer
{
    public class ShapeDrawer
    {
        /// <summary>
        /// Requires rect to be at least 2 * cornerRadius wide and high, because the strips get a
        /// width or height of the rect size minus 2 * cornerRadius and the Rect constructor throws
        /// on a negative size. The band is cornerRadius thick: the strips cover the sides between
        /// the corners and the arcs fill the corners.
        /// </summary>
        public static void DrawRoundRectangleGradientBorder(DrawingContext dc, Rect rect, double cornerRadius)
        {
            Color startTransColor = System.Windows.Media.Colors.Transparent;
            // As passed below, these give transparent at offset 0, alpha 10 at 0.4, alpha 35 at
            // 0.7 and alpha 70 at 1. In both helpers the fourth colour argument lands at 0.7 and
            // the fifth at 0.4.
            Color color1 = Color.FromArgb(70, 255, 255, 255);
            Color color2 = Color.FromArgb(35, 255, 255, 255);
            Color centerColor1 = Color.FromArgb(10, 255, 255, 255);

            // The strips come first, with index 0 left, 1 top, 2 right and 3 bottom. Then the arcs
            // follow, with 0 top-right, 1 top-left, 2 bottom-left and 3 bottom-right.
            DrawLineArea(dc, rect, 0, cornerRadius, startTransColor, color1, color2, centerColor1);
            DrawLineArea(dc, rect, 1, cornerRadius, startTransColor, color1, color2, centerColor1);
            DrawLineArea(dc, rect, 2, cornerRadius, startTransColor, color1, color2, centerColor1);
            DrawLineArea(dc, rect, 3, cornerRadius, startTransColor, color1, color2, centerColor1);
            DrawArcArea(dc, rect, 0, cornerRadius, startTransColor, color1, color2, centerColor1);
            DrawArcArea(dc, rect, 1, cornerRadius, startTransColor, color1, color2, centerColor1);
            DrawArcArea(dc, rect, 2, cornerRadius, startTransColor, color1, color2, centerColor1);
            DrawArcArea(dc, rect, 3, cornerRadius, startTransColor, color1, color2, centerColor1);
        }

        public static void DrawOvalGradientBorder(DrawingContext dc, Rect rect)
        {
            // These four colours become the stops set in DrawOvalArea: the two fully transparent
            // whites frame the alpha 61 and alpha 30 whites that form the rim band.
            Color startTransColor = Color.FromArgb(0, 255, 255, 255);
            Color startTransColor2 = Color.FromArgb(0, 255, 255, 255);
            Color centerColor1 = Color.FromArgb(61, 255, 255, 255);
            Color centerColor3 = Color.FromArgb(30, 255, 255, 255);

            DrawOvalArea(dc, rect, 0, startTransColor, startTransColor2, centerColor1, centerColor3);
        }

        private static void DrawArcArea(DrawingContext dc, Rect rect, int index, double cornerRadius,
            Color color1, Color color2, Color centerColor1, Color centerColor2)
        {
            // The constructor puts color1 at offset 0 and color2 at offset 1. RadiusX and RadiusY
            // of 1 are relative to the pie's r-by-r bounding box, and Center and GradientOrigin
            // are the arc center's relative spot in that box. For index 0 (top-right) that spot is
            // (0,1), the box's bottom-left, so offset 0 sits at the arc center and offset 1 lies
            // on the arc, matching the strip gradients.
            RadialGradientBrush radial = new RadialGradientBrush(color1, color2);
            Point corner = new Point();
            Point end = new Point();
            Point center = new Point();
            radial.RadiusX = 1;
            radial.RadiusY = 1;
            var pt = rect.Location;
            var size = rect.Size;
            switch (index)
            {
                case 0:
                    corner = new Point(pt.X + size.Width - cornerRadius, pt.Y);
                    end = new Point(pt.X + size.Width, pt.Y + cornerRadius);
                    center = new Point(pt.X + size.Width - cornerRadius, pt.Y + cornerRadius);
                    radial.Center = new Point(0d, 1d);
                    radial.GradientOrigin = new Point(0, 1d);
                    radial.GradientStops.Add(new GradientStop(centerColor1, 0.7));
                    radial.GradientStops.Add(new GradientStop(centerColor2, 0.4));
                    break;
                case 1:
                    corner = new Point(pt.X, pt.Y + cornerRadius);
                    end = new Point(pt.X + cornerRadius, pt.Y);
                    center = new Point(pt.X + cornerRadius, pt.Y + cornerRadius);
                    radial.GradientOrigin = new Point(1, 1);
                    radial.Center = new Point(1, 1);
                    radial.GradientStops.Add(new GradientStop(centerColor1, 0.7));
                    radial.GradientStops.Add(new GradientStop(centerColor2, 0.4));
                    break;
                case 2:
                    corner = new Point(pt.X + cornerRadius, pt.Y + size.Height);
                    end = new Point(pt.X, pt.Y + size.Height - cornerRadius);
                    center = new Point(pt.X + cornerRadius, pt.Y + size.Height - cornerRadius);
                    radial.GradientOrigin = new Point(1d, 0);
                    radial.Center = new Point(1d, 0);
                    radial.GradientStops.Add(new GradientStop(centerColor1, 0.7));
                    radial.GradientStops.Add(new GradientStop(centerColor2, 0.4));
                    break;
                case 3:
                    corner = new Point(pt.X + size.Width, pt.Y + size.Height - cornerRadius);
                    end = new Point(pt.X + size.Width - cornerRadius, pt.Y + size.Height);
                    center = new Point(pt.X + size.Width - cornerRadius, pt.Y + size.Height - cornerRadius);
                    radial.GradientOrigin = new Point(0, 0);
                    radial.Center = new Point(0d, 0d);
                    radial.GradientStops.Add(new GradientStop(centerColor1, 0.7));
                    radial.GradientStops.Add(new GradientStop(centerColor2, 0.4));
                    break;
                // Any index outside 0 to 3 returns without drawing.
                default:
                    return;
            }

            var pathGeometry = new PathGeometry();
            // The short arc swept clockwise from corner to end bulges away from center; for index
            // 0 it runs from the top edge round to the right edge.
            var arc = new ArcSegment(end, new Size(cornerRadius, cornerRadius), 0, false, SweepDirection.Clockwise, true);
            var endLine = new LineSegment(corner, false);
            var cornerLine = new LineSegment(center, false);
            var pathFigure = new PathFigure();
            // The figure runs from center to corner, along the arc and back to center. Its line
            // segments are unstroked, and with a null pen the shape is only filled.
            pathFigure.StartPoint = center;
            pathFigure.Segments.Add(endLine);
            pathFigure.Segments.Add(arc);
            pathFigure.Segments.Add(cornerLine);
            pathGeometry.Figures.Add(pathFigure);
            dc.DrawGeometry(radial, null, pathGeometry);
        }

        /// <summary>
        /// Fills the ellipse inscribed in rect with one radial brush centred at the default
        /// (0.5,0.5).
        /// </summary>
        private static void DrawOvalArea(DrawingContext dc, Rect rect, int index,
    Color color1, Color color2, Color centerColor1, Color centerColor2)
        {
            RadialGradientBrush radial = new RadialGradientBrush();
            radial.RadiusX = 1;
            radial.RadiusY = 1;
            var pt = rect.Location;
            var size = rect.Size;
            var width = size.Width / 2;
            var height = size.Height / 2;
            // Both radii start at 0.8 of the bounding box, and the longer axis grows by up to 0.05
            // with the aspect ratio. For a 200 x 100 rect, width 100 and height 50 give rx = 0.8 +
            // (1 - 0.5) * 0.05 = 0.825, while ry stays 0.8. The ellipse edge lies 0.5 of the box
            // from the center, so the rim falls near offset 0.5 / 0.8 = 0.625, and stops beyond
            // that lie outside the painted shape.
            var rx = 0.8;
            var ry = 0.8;
            if (width > height)
            {
                rx += (1 - height / width) * 0.05;
            }
            else
            {
                ry += (1 - width / height) * 0.05;
            }
            radial.RadiusX = rx;
            radial.RadiusY = ry;
            // factor stays 0 while the mean of width and height is at most 150, and it approaches
            // 0.02 as the shape grows. A 400 x 200 rect has a mean of 300, so factor = 0.02 * (1 -
            // 0.5) = 0.01 and the first stop moves from 0.55 to 0.57. Math.Max keeps the divisor
            // at least 150, so a zero size cannot divide by zero.
            double factor = 0.02 * (1 - 150 / Math.Max((size.Height + size.Width) / 2, 150));
            // With factor 0 the stops read transparent at 0.55, alpha 61 at 0.67, transparent at
            // 0.68 and alpha 30 at 0.7.
            radial.GradientStops.Add(new GradientStop(color1, 0.55 + factor * 2));
            radial.GradientStops.Add(new GradientStop(centerColor1, 0.67 + factor * 0.5));
            radial.GradientStops.Add(new GradientStop(centerColor2, 0.7));
            radial.GradientStops.Add(new GradientStop(color2, 0.68 + factor * 0.5));

            var pathGeometry = new EllipseGeometry(rect);
            dc.DrawGeometry(radial, null, pathGeometry);
        }

        private static void DrawLineArea(DrawingContext dc, Rect rect, int index, double cornerRadius,
            Color color1, Color color2, Color centerColor1, Color centerColor2)
        {
            // The constructor sets color1 at offset 0 and color2 at offset 1. The switch only
            // turns the axis so that offset 0 lies on the strip's inner edge. For example, the
            // left strip runs from (1,0) to (0,0), that is, from its right side to its left side.
            // An index outside 0 to 3 draws nothing.
            LinearGradientBrush linearGradientBrush = new LinearGradientBrush(color1, color2, new Point(0, 0), new Point(1, 0));
            Rect borderRect = new Rect();
            var pt = rect.Location;
            var size = rect.Size;
            switch (index)
            {
                case 0:
                    borderRect = new Rect(pt.X, pt.Y + cornerRadius, cornerRadius, size.Height - cornerRadius * 2);
                    linearGradientBrush.StartPoint = new Point(1d, 0);
                    linearGradientBrush.EndPoint = new Point(0, 0);
                    break;
                case 1:
                    borderRect = new Rect(pt.X + cornerRadius, pt.Y, size.Width - cornerRadius * 2, cornerRadius);
                    linearGradientBrush.StartPoint = new Point(0, 1d);
                    linearGradientBrush.EndPoint = new Point(0, 0);
                    break;
                case 2:
                    borderRect = new Rect(pt.X + size.Width - cornerRadius, pt.Y + cornerRadius, cornerRadius, size.Height - cornerRadius * 2);
                    linearGradientBrush.StartPoint = new Point(0, 0);
                    linearGradientBrush.EndPoint = new Point(1, 0);

                    break;
                case 3:
                    borderRect = new Rect(pt.X + cornerRadius, pt.Y + size.Height - cornerRadius, size.Width - cornerRadius * 2, cornerRadius);
                    linearGradientBrush.StartPoint = new Point(0, 0);
                    linearGradientBrush.EndPoint = new Point(0, 1d);
                    break;
                default:
                    return;
            }

            // These intermediate stops match the ones in DrawArcArea, so each strip's ramp
            // continues into the corner arcs beside it.
            linearGradientBrush.GradientStops.Add(new GradientStop(centerColor2, 0.4));
            linearGradientBrush.GradientStops.Add(new GradientStop(centerColor1, 0.7));
            dc.DrawRectangle(linearGradientBrush, null, borderRect);
        }
    }
}
