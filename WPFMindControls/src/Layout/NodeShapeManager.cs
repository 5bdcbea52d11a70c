/*
 * Clips connector lines against node outlines and draws filled arrowheads at their ends.
 * DrawLineCap takes the parent or the child as target and, by line type, does one of three things.
 * It may aim an arrow along the real segment, or snap the arrow to one of four axis directions
 * based on the side of the target's box the end lies on, or first move the end onto the target's
 * border shape and then aim the arrow. Every arrowhead goes through the two-point
 * DrawSolidLineArrow, which shortens the end by the pen thickness, draws a small triangle and
 * hands the triangle's base back as the new line end.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Business.BusinessModel.Model;
using Business.Enum;
using WPFMindControls.Node;

namespace WPFMindControls.Layout
{
    public class NodeShapeManager
    {
        #region 新建连接节点方法
        protected const double _ArrowAngle = 45;
        /// <summary>
        /// Moves endPoint, typically the centre of the target box, onto its outline along the line
        /// from startPoint, using the shape named by borderType; rounded boxes use half the box
        /// height as their end radius.
        /// </summary>
        protected static Point GetCenterEndPoint(Point startPoint, Point endPoint, Rect rect, MMBorderType borderType)
        {
            var cutPoint = endPoint;

            if (startPoint == endPoint)
            {
                return  cutPoint;
            }
            // A zero-length line, or an end within one unit of any of the four edge lines
            // extended, is treated as already on the border and returned unchanged.
            if (Math.Abs(endPoint.X - rect.Left) < 1 || Math.Abs(endPoint.X - rect.Right) < 1
                || Math.Abs(endPoint.Y - rect.Top) < 1 || Math.Abs(endPoint.Y - rect.Bottom) < 1)
            {
                return  cutPoint;
            }


            switch (borderType)
            {
                case MMBorderType.Default:
                    cutPoint = GetRectCrossPoint(startPoint, endPoint, rect);
                    break;
                case MMBorderType.Ellipes:
                    cutPoint = GetOvalCrossPoint(startPoint, endPoint, rect);
                    break;
                case MMBorderType.Circle:
                    cutPoint = GetCircleCrossPoint(startPoint, endPoint, rect);
                    break;
                case MMBorderType.Rounded:
                    cutPoint = GetCircleRectCrossPoint(startPoint, endPoint, rect, rect.Height / 2);
                    break;
                default:
                    cutPoint = GetRectCrossPoint(startPoint, endPoint, rect);
                    break;
            }

            return cutPoint;
        }
        /// <summary>
        /// 根据线的起始点和终点，和框的位置，得到一个应该和线相交的框边上的点
        /// </summary>
        /// <param name="startPoint">线的起始点</param>
        /// <param name="endPoint">线的终点</param>
        /// <param name="rect">框位置</param>
        /// <returns>线与框边的交点</returns>
        protected static Point GetRectCrossPoint(Point startPoint, Point endPoint, Rect rect)
        {
            var newEndPoint = endPoint;
            double largeYIndex = Math.Max(startPoint.Y, endPoint.Y);
            double smallYIndex = Math.Min(startPoint.Y, endPoint.Y);
            double largeXIndex = Math.Max(startPoint.X, endPoint.X);
            double smallXIndex = Math.Min(startPoint.X, endPoint.X);
            double crossPointX = 0;
            // The horizontal edge is Top if it lies between the two Y values (the product of the
            // differences is then not positive), otherwise Bottom; the vertical edge is chosen the
            // same way between Left and Right.
            double crossPointY = 0;
            //（rect.top-largeYIndex）*（rect.top-smallYIndex）<=0,说明rect.top在两个点中间；
            //（rect.buttom-largeYIndex）（rect.buttom-smallYIndex）<=0，说明rect.buttom在两个点中间
            if ((rect.Top - largeYIndex) * (rect.Top - smallYIndex) <= 0)
            {
                crossPointY = rect.Top;
            }
            else
            {
                crossPointY = rect.Bottom;

            }
            if ((rect.Left - largeXIndex) * (rect.Left - smallXIndex) <= 0)
            {
                crossPointX = rect.Left;
            }
            else
            {
                crossPointX = rect.Right;
            }
            // Vertical and horizontal lines are handled separately because the slope below would
            // be infinite or zero.
            if(startPoint.X == endPoint.X)
            {
                newEndPoint.X = startPoint.X;
                newEndPoint.Y = crossPointY;
            }
            else if(startPoint.Y == endPoint.Y)
            {
                newEndPoint.Y = startPoint.Y;
                newEndPoint.X = crossPointX;
            }
            else
            {
                //两点之间直线方程的斜率
                double k = (startPoint.Y - endPoint.Y) / (startPoint.X - endPoint.X);
                //两点之间直线方程的常数
                double b = endPoint.Y - k * endPoint.X;
                // Two candidates are computed: point1 where the line meets the chosen vertical
                // edge and point2 where it meets the chosen horizontal edge. A candidate counts as
                // on the box when it falls within that side's extent.
                bool isYGTTop = false;
                bool isYLTBottom = false;
                Point point1 = new Point();   //另一种情况，假设点在rect.left或者rect.right边线上
                point1.X = crossPointX;
                point1.Y = (k * crossPointX) + b;
                Point point2 = new Point();   //自定义一个与newpoint2相对应的点，假设点在rec.top或者rec.bottom
                point2.Y = crossPointY;
                point2.X = (crossPointY - b) / k; //按特定情况下利用两直线方程得出的与另一个点的位置相应的坐标，很直白
                //判断point有没有沿着边线走，线段是有一个范围的
                if (point1.Y >= rect.Top && point1.Y <= rect.Bottom)
                {
                    isYGTTop = true;
                }
                if (point2.X >= rect.Left && point2.X <= rect.Right)
                {
                    isYLTBottom = true;
                }
                //优先选择在边线上的点
                if (isYGTTop && isYLTBottom)
                {
                    //当框与边线相交时，选择宽长较长的一面较短的那一头与线相交。
                    if (rect.Width > rect.Height)
                    {
                        // When both candidates lie on the box, a box wider than tall takes the top
                        // or bottom crossing, otherwise the side crossing.
                        newEndPoint = point2;
                    }
                    else
                    {
                        newEndPoint = point1;
                    }

                   
                }
                else if (isYGTTop)
                {
                    newEndPoint = point1;
                   
                }
                else
                {
                   
                    newEndPoint = point2;
                                   }
            }
            // Example: box (0,0,100,50), start (200,125), end (50,25). Bottom and Right are
            // chosen, k = 2/3 and b ≈ −8.33. point1 (100, 58.3) is below the box, so point2 (87.5,
            // 50) is returned.
            return newEndPoint;
        }
        /// <summary>
        /// 根据线的起始点和终点，和框的位置，得到一个应该和框的椭圆相交的点
        /// </summary>
        protected static Point GetOvalCrossPoint(Point startPoint, Point endPoint, Rect rect)
        {          
            var newEndPoint = endPoint;
            double endPointX = (double)endPoint.X;
            double endPointY = (double)endPoint.Y;
            // endPoint is treated as the ellipse centre, with semi-axes half the box width and
            // half the box height.
            double a = rect.Width / 2;
            double b = rect.Height / 2;
            // Vertical or horizontal lines step one semi-axis from the centre toward startPoint.
            if (startPoint.X == endPointX)
            {
                newEndPoint.X = endPointX;
                if (startPoint.Y > endPointY)
                {
                    newEndPoint.Y = endPointY + b;
                }
                else
                {
                    newEndPoint.Y = endPointY - b;
                }
            }
            else if (startPoint.Y == endPointY)
            {
                newEndPoint.Y = endPointY;
                if (startPoint.X > endPointX)
                {
                    newEndPoint.X = endPointX + a;
                }
                else
                {
                    newEndPoint.X = endPointX - a;
                }
            }
            else
            {
                var k = (startPoint.Y - endPointY) / (startPoint.X - endPointX);
                // For a slanted line, the parametric angle t satisfies b sin t = k a cos t, so tan
                // t = (a/b) k. With a 40, b 20 and k 0.5, t = π/4 and the offset is (28.3, 14.1),
                // whose slope is 0.5.
                var angle = Math.Atan(((a / b) * k));
                var x1 = (a) * Math.Cos(angle);
                var y1 = (b) * Math.Sin(angle);
                var x2 = (a) * Math.Cos(angle + Math.PI);
                var y2 = (b) * Math.Sin(angle + Math.PI);
                x1 = endPointX + x1;
                y1 = endPointY + y1;
                x2 = endPointX + x2;
                y2 = endPointY + y2;
                // Of the two opposite crossings, the one whose X lies strictly between startPoint
                // and the centre is kept.
                if ((x1 - startPoint.X) * (x1 - endPointX) < 0)
                {
                    newEndPoint.X = x1;
                    newEndPoint.Y = y1;
                }
                else
                {
                    newEndPoint.X = x2;
                    newEndPoint.Y = y2;
                }
            }
            return newEndPoint;
        }
        /// <summary>
        /// 根据线的起始点和终点，和框的位置，得到一个应该和框的圆形相交的点
        /// Point startPoint 线的起始点
        /// Point endPoint 线的终点
        /// </summary>

        protected static Point GetCircleCrossPoint(Point startPoint, Point endPoint, Rect rect)
        {         
            var newEndPoint = endPoint;
            double endPointX = (double)endPoint.X;
            double endPointY = (double)endPoint.Y;
            // The radius is half the box width. Slanted lines are measured from the box centre,
            // while the vertical and horizontal cases step from endPoint.
            double a = rect.Width / 2;
            var centerPoint = MathUtils.Center(rect);
            if (startPoint.X == endPointX)
            {
                newEndPoint.X = endPointX;
                if (startPoint.Y > endPointY)
                {
                    newEndPoint.Y = endPointY + a;
                }
                else
                {
                    newEndPoint.Y = endPointY - a;
                }
            }
            else if (startPoint.Y == endPointY)
            {
                newEndPoint.Y = endPointY;
                if (startPoint.X > endPointX)
                {
                    newEndPoint.X = endPointX + a;
                }
                else
                {
                    newEndPoint.X = endPointX - a;
                }
            }
            else
            {
                //计算出斜率为k的直线与圆交点的坐标
                var k = (startPoint.Y - endPointY) / (startPoint.X - endPointX);
                // For radius 30 and k 1 the angle is π/4, giving crossings about 21.2 units along
                // each axis from the centre, one on each side; the check below keeps the one
                // facing startPoint.
                var angle = Math.Atan(k);
                var x1 = (a) * Math.Cos(angle);
                var y1 = (a) * Math.Sin(angle);
                var x2 = (a) * Math.Cos(angle + Math.PI);
                var y2 = (a) * Math.Sin(angle + Math.PI);
                x1 = centerPoint.X + x1;
                y1 = centerPoint.Y + y1;
                x2 = centerPoint.X + x2;
                y2 = centerPoint.Y + y2;
                if ((x1 - startPoint.X) * (x1 - endPointX) < 0)
                {
                    newEndPoint.X = x1;
                    newEndPoint.Y = y1;
                }
                else
                {
                    newEndPoint.X = x2;
                    newEndPoint.Y = y2;
                }
            }

            return newEndPoint;
        }
        /// <summary>
        /// 框的大部分为圆型，少部分为矩形，添加一个radius参数描述少部分矩形的边线长度的一半
        /// </summary>
        /// <param name="startPoint">线的起始点</param>
        /// <param name="endPoint">线的终点</param>
        /// <param name="rect">框位置</param>
        /// <returns>线的结束点坐标</returns>

        protected static Point GetCircleRectCrossPoint(Point startPoint, Point endPoint, Rect rect, double radias)
        {
            //框的宽度不足以容纳两端的圆弧，直接返回
            if (rect.Width <=2 * radias)
            {
                return endPoint;
            }
            // The outline is a stadium: a straight middle part barWidth long between two
            // half-circles of radius radias, centred halfBarW to the left and right of the box
            // centre.
            var newEndPoint = endPoint;
            var centerPoint = MathUtils.Center(rect);
            double endPointX = endPoint.X;
            double endPointY = (double)endPoint.Y;
            //矩形中间直边部分的长度
            double barWidth = rect.Width - 2 * radias;
            //矩形的长宽比
            double barCatio = rect.Height / barWidth;
            //两点之间直线方程的斜率
            double k = (startPoint.Y - endPoint.Y) / (startPoint.X - endPoint.X);
            double halfBarW = barWidth / 2;

            double startX = rect.Left + radias;
            double endX = rect.Right;

            // startX is the left arc centre's X. When it lies strictly between startPoint and
            // endPoint, the line leaves toward the left and the left arc is used; otherwise the
            // right arc is used.
            var changeRadias = false;
            if ((startX - endPointX) * (startX - startPoint.X) < 0)
            {
                changeRadias = true;
            }
            // Lines at least as steep as height over straight length hit the flat top or bottom,
            // so the rectangle routine handles them; a vertical line has an infinite slope and
            // goes there too. For width 100, height 40 and radius 20, the limit is 40 / 60 ≈ 0.67.
            if (Math.Abs(k) >= barCatio)
            {
                newEndPoint = GetRectCrossPoint(startPoint, endPoint, rect);
            }
            else
            {
                // Law of sines in the triangle formed by the box centre, the arc centre halfBarW
                // away and the crossing at radias from that arc centre: angle11 is the angle at
                // the crossing and angle12 the angle at the arc centre, which locates the crossing
                // on the arc.
                double angleOflines = Math.Abs(Math.Atan(k));
                double angle11 = Math.Asin(Math.Sin(angleOflines) * halfBarW / radias);
                double angle12 = Math.PI - angle11 - angleOflines;
                Point point1 = new Point(centerPoint.X - halfBarW, centerPoint.Y);
                Point point2 = new Point(centerPoint.X + halfBarW, centerPoint.Y);
                // The sign of k and the chosen arc decide which side of that arc centre the angle
                // is measured toward.
                if (k < 0)
                {
                    if (changeRadias)
                    {
                        newEndPoint.X = point1.X + radias * Math.Cos(angle12);
                        newEndPoint.Y = point1.Y + radias * Math.Sin(angle12);
                    }
                    else
                    {
                        newEndPoint.X = point2.X + radias * Math.Cos(angle12 - Math.PI);
                        newEndPoint.Y = point2.Y + radias * Math.Sin(angle12 - Math.PI);
                    }
                }
                else
                {
                    if (changeRadias)
                    {
                        newEndPoint.X = point1.X + radias * Math.Cos(2 * Math.PI - angle12);
                        newEndPoint.Y = point1.Y + radias * Math.Sin(2 * Math.PI - angle12);
                    }
                    else
                    {
                        newEndPoint.X = point2.X + radias * Math.Cos(Math.PI - angle12);
                        newEndPoint.Y = point2.Y + radias * Math.Sin(Math.PI - angle12);
                    }
                }
            }
            return newEndPoint;
        }


        /// <summary>
        /// 根据线的角度绘制实心箭头
        /// </summary>
        /// <param name="thickness"></param>
        /// <param name="endPoint">箭头所在结束点</param>
        /// <param name="angleofLine">线的角度</param>
        /// <param name="lineColor">线条颜色</param>
        /// <param name="drawer">允许绘制</param>
        /// <param name="scale"></param>
        protected static void DrawSolidLineArrow(double thickness, ref Point endPoint, int angleofLine, Brush lineColor, DrawingContext drawer, int scale = 1)
        {
            var pen = new Pen(lineColor, thickness);
            if (scale <= 0)
            {
                scale = 1;
            }
            // Derives a start point 100 units from endPoint in the direction given in degrees and
            // draws the arrow along that segment. At 0 the start is to the left, at 180 to the
            // right, at 90 above and at 270 below (Y grows downward), so the arrow points into
            // endPoint from that side.
            var lengthOfLine = (float)100;
            double myAngle = (double)angleofLine / 180 * Math.PI;
            System.Windows.Point startPoint = new System.Windows.Point();
            if (angleofLine % 90 == 0)
            {
                if (angleofLine % 180 == 0)
                {
                    startPoint.Y = endPoint.Y;
                    if (angleofLine % 360 == 0)
                    {
                        startPoint.X = endPoint.X - lengthOfLine;
                    }
                    else
                    {
                        startPoint.X = endPoint.X + lengthOfLine;
                    }
                }
                else
                {
                    startPoint.X = endPoint.X;
                    if ((angleofLine - 90) % 360 == 0)
                    {
                        startPoint.Y = endPoint.Y - lengthOfLine;
                    }
                    else
                    {
                        startPoint.Y = endPoint.Y + lengthOfLine;
                    }
                }
            }
            else
            {
                // Other angles place the start 100 units to the left and 100·tan(angle) higher, so
                // 45° gives (X − 100, Y − 100).
                double m = Math.Tan(myAngle);
                startPoint.X = endPoint.X - lengthOfLine;
                startPoint.Y = endPoint.Y - lengthOfLine * m;
            }
            DrawSolidLineArrow(thickness, startPoint, ref endPoint, lineColor, drawer, 1);
        }
        /// <summary>
        ///         自定义一个只存在于start和end之间的点和角度计算
        /// </summary>
        /// <param name="thickness"></param>
        /// <param name="startPoint">抽象化线的起始点</param>
        /// <param name="endPoint">箭头所在结束点</param>
        /// <param name="lineColor">线条颜色</param>
        /// <param name="drawer">允许绘制</param>
        /// <param name="scale"></param>
        protected static void DrawSolidLineArrow(double thickness, Point startPoint, ref Point endPoint, Brush lineColor, DrawingContext drawer, int scale = 1)
        {
            float arrowLength = 5;
            // m is the line's angle to the horizontal. The tip is first moved back toward
            // startPoint by the thickness along the line, each axis by its own sign; a vertical
            // line gives an infinite ratio and m = π/2, so only Y moves.
            var m = Math.Atan(Math.Abs((startPoint.Y - endPoint.Y) / (startPoint.X - endPoint.X)));
            if (startPoint.X < endPoint.X)
            {
                endPoint.X = endPoint.X - (double)thickness * Math.Cos(m);
            }
            else if (startPoint.X > endPoint.X)
            {
                endPoint.X = endPoint.X + (double)thickness * Math.Cos(m);
            }
            if (startPoint.Y < endPoint.Y)
            {
                endPoint.Y = endPoint.Y - (double)thickness * Math.Sin(m);
            }
            else if (startPoint.Y > endPoint.Y)
            {
                endPoint.Y = endPoint.Y + (double)thickness * Math.Sin(m);
            }

            var pen = new Pen(lineColor, thickness);

            if (scale <= 0)
            {
                scale = 1;
            }


            // The triangle has a 45° apex and a base 5 wide. Its height is 2.5 / tan(22.5°) ≈
            // 6.04, so the base centre p1 sits about 6 units back from the tip along the line.
            var _ArrowDegree = Math.PI / 4;
            var halfW = arrowLength / 2;
            var height = halfW / Math.Tan(_ArrowDegree / 2);
            

            var tempV = new Vector(endPoint.X - startPoint.X, endPoint.Y - startPoint.Y);
            tempV.Normalize();
            var oppositeV = height * (-tempV);
            var p1 = new Point();
            p1.X = endPoint.X + oppositeV.X;
            p1.Y = endPoint.Y + oppositeV.Y;

            //求底边线与箭头线的垂直向量， 大小为半边投影宽
            var vertV = new Vector(-tempV.Y, tempV.X); //逆时针
            vertV.Normalize();
            // p2 point2 from horizontal line, distance from gip, size of halfw
            var temVHalfW = (halfW) * vertV;
            // p2 and p3 are the base corners, 2.5 units on either side of p1, perpendicular to the
            // line.
            var p2 = new Point();
            p2.X = p1.X - temVHalfW.X;
            p2.Y = p1.Y - temVHalfW.Y;

            var temVHalfW2 = (halfW) * -vertV;
            var p3 = new Point();
            p3.X = p1.X - temVHalfW2.X;
            p3.Y = p1.Y - temVHalfW2.Y;

          

            endPoint = new Point(endPoint.X, endPoint.Y);

            // With no DrawingContext nothing is drawn, but endPoint is still moved.
            if(drawer != null)
            {
                var tan = new PathGeometry();
                var fig = new PathFigure();
                fig.StartPoint = endPoint;
                fig.IsClosed = true;
                // Closed figure tip → p2 → p3, filled and outlined in lineColor.
                var segment = new PolyLineSegment(new[] { p2, p3 }, true);
                fig.Segments.Add(segment);
                tan.Figures.Add(fig);
                drawer.DrawGeometry(lineColor, pen, tan);
            }
 
            // The caller's endPoint becomes the arrow's base centre, so the line it draws stops
            // where the arrowhead begins.
            endPoint = p1;
        }
        //判断点的位置，得出正确的角度
        protected static int GetAngleofPoly(Rect rect, Point endPoint)
        {
            // Maps where endPoint sits on the box to an arrow direction for the angle overload.
            // Within 5 units of the vertical centre line it gives 90 (top) or 270 (bottom); within
            // 5 units of the horizontal centre line it gives 0 (left) or 180 (right), picked by
            // the nearer edge. Anywhere else yields 0.
            int angleofLine = 0;
            //把框的4个边的中点当成是抽象化的圆的四个边
            var labelCenterPoint = MathUtils.Center(rect);
            if (Math.Abs(endPoint.X - labelCenterPoint.X) < 5)
            {
                double distance1 = Math.Abs(endPoint.Y - rect.Bottom);
                double distance2 = Math.Abs(endPoint.Y - rect.Top);
                if (distance1 < distance2)
                {
                    angleofLine = 270;
                }
                else
                {
                    angleofLine = 90;
                }
            }
            else if (Math.Abs(endPoint.Y - labelCenterPoint.Y) < 5)
            {
                double distanceToLeft = Math.Abs(endPoint.X - rect.Left);
                double distanceToRight = Math.Abs(endPoint.X - rect.Right);
                if (distanceToLeft < distanceToRight)
                {
                    angleofLine = 0;
                }
                else
                {
                    angleofLine = 180;
                }
            }
            return angleofLine;
        }

        /// <summary>
        /// 根据连线的类型，确定线的端点
        /// </summary>
        /// <param name="node"></param>
        /// <param name="childnode"></param>
        /// <param name="lineColor"></param>
        /// <param name="drawer"></param>
        /// <param name="lineType"></param>
        public static MindBaseNode DrawLineCap(double thickness, MindBaseNode node, MindBaseNode childnode, Brush lineColor,  DrawingContext drawer, 
            MMLineType lineType, Point startPoint, ref Point endPoint, bool isFatherCap = false)
        {
            // The arrow goes on the parent when isFatherCap is set, otherwise on the child; only
            // the target's box and border type are read.
            MindBaseNode targetNode = null;
            if (isFatherCap)
            {
                targetNode = node;
            }
            else
            {
                targetNode = childnode;
            }
            switch (lineType)
            {
                // Plain lines aim the arrow along the real segment.
                case MMLineType.MMLineNoneLine:
                    DrawSolidLineArrow(thickness, startPoint, ref endPoint, lineColor, drawer);
                    break;
                // Angled and stepped line types snap the arrow to the side of the box that
                // endPoint lies on; with no target node the angle stays 0, so the arrow points
                // right.
                case MMLineType.MMLineIncline:
                    int angle = 0;
                    if(targetNode != null)
                    {
                        angle = GetAngleofPoly(targetNode.ContentRect, endPoint);
                    }
                    DrawSolidLineArrow(thickness, ref endPoint, angle, lineColor, drawer);
                    break;
                case MMLineType.MMLineParaRection:
                case MMLineType.MMLineZnShaped:
                    int anglePoly = 0;
                    if (targetNode != null)
                    {
                        anglePoly = GetAngleofPoly(targetNode.ContentRect,  endPoint);
                    }
                    DrawSolidLineArrow(thickness, ref endPoint, anglePoly, lineColor, drawer);
                    break;
                // Smooth lines first move endPoint onto the target's outline, then aim the arrow
                // from startPoint to that point.
                case MMLineType.MMLineSmooth:
                    if (targetNode != null)
                    {
                        var newBorderType = targetNode.NodeModel.BorderType;
                        endPoint = GetCenterEndPoint(startPoint, endPoint, targetNode.ContentRect, newBorderType);
                    }
                    DrawSolidLineArrow(thickness, startPoint, ref endPoint, lineColor, drawer);
                    break;
                // Broken and unknown types draw nothing and leave endPoint unchanged.
                case MMLineType.MMLineBroken:
                    break;
                default:
                    break;
            }
            // The child node is returned whichever node got the arrow.
            return childnode;
        }

        /// <summary>
        /// Flow chart lines pass the arrow direction in degrees directly to the angle overload.
        /// </summary>
        public static void DrawFlowChartLineCap(double thickness, Brush lineColor, DrawingContext drawer,
            Point startPoint, ref Point endPoint, int angle)
        {
            DrawSolidLineArrow(thickness, ref endPoint, angle, lineColor, drawer);
        }
        #endregion
    }
}
