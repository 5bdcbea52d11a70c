/*
 * A straight connecting line in a flow chart whose data belongs to its start node and which
 * carries one text box. Each Draw stores the routed points and the end connector, updates the
 * endpoints, and then moves the text box to half the route's length plus its drag offset. The text
 * box exists for the line's whole life but joins the map's text layer only when it has text or is
 * about to be edited. Deleting the data goes through the start node's undo path; deleting without
 * data only removes the line and its text from the map.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Business.BusinessModel.Model;
using Business.Enum;
using WPFMindControls.Layout;
using WPFMindControls.Line;

namespace WPFMindControls.FlowChart
{
    /// <summary>
    /// 流程图连线：数据保存在起点节点上，线上可带一个文字框
    /// </summary>
    public class FlowChartLine : MindLine
    {
        /// <summary>
        /// 线上的文字框，始终存在；没有文字时不放进文字层
        /// </summary>
        public FlowChartLineTextBox LineText { get; private set; }

        /// <summary>
        /// 最近一次绘制的轨迹点及终点所在的接口
        /// </summary>
        private List<Point> drawPoints;
        /// <summary>
        /// Stays eNone until the first Draw.
        /// </summary>
        private PointInNodeType realEndPos = PointInNodeType.eNone;

        public FlowChartLine(Node.MindBaseNode node, FlowChartLineModel lineData) : base(node, lineData.getID())
        {
            // 流程图连线都是直线，按线型在绘制表中取流程图的走线方法
            LineType = MMLineType.LT_Direct;
            LineText = new FlowChartLineTextBox(this, null, true);
            if (!string.IsNullOrEmpty(LineText.Text))
            {
                AddLineText();
            }
        }

        /// <summary>
        /// 把文字框放进导图的文字层
        /// </summary>
        public void AddLineText()
        {
            DrawingVisual layer = Map?.LineTextLayer;
            // The Contains check keeps the text box from being added twice. With no map or layer,
            // only its location is refreshed.
            if (layer != null && !layer.Children.Contains(LineText))
            {
                layer.Children.Add(LineText);
            }
            RefreshTextLocation();
        }

        /// <summary>
        /// 开始编辑前保证文字框已在文字层上并处于正确位置
        /// </summary>
        public void InitLineText()
        {
            AddLineText();
        }

        public void RemoveLineText()
        {
            DrawingVisual layer = Map?.LineTextLayer;
            if (layer != null && layer.Children.Contains(LineText))
            {
                layer.Children.Remove(LineText);
            }
        }

        /// <summary>
        /// 文字框放在连线长度的中点，再加上拖动产生的偏移
        /// </summary>
        public void RefreshTextLocation()
        {
            if (LineText == null)
                return;
            Point middle = MiddlePoint();
            Size size = LineText.Size;
            LineText.Location = new Point(middle.X - size.Width / 2 + LineText.CustomOffset.X, middle.Y - size.Height / 2 + LineText.CustomOffset.Y);
            LineText.Render();
        }

        private Point MiddlePoint()
        {
            List<Point> points = drawPoints;
            // Before the first Draw, or when the route has fewer than two points, the midpoint of
            // the straight start-to-end segment is used.
            if (points == null || points.Count < 2)
                return new Point((StartPoint.X + EndPoint.X) / 2, (StartPoint.Y + EndPoint.Y) / 2);
            double total = 0;
            for (int i = 1; i < points.Count; i++)
                total += (points[i] - points[i - 1]).Length;
            // Example: for points (0,0), (30,0), (30,40), the total is 70 and half is 35. The
            // first segment (30) leaves 5, and the second (40) gives (30,0) + (0,40)*(5/40) =
            // (30,5).
            double half = total / 2;
            for (int i = 1; i < points.Count; i++)
            {
                double length = (points[i] - points[i - 1]).Length;
                // The length > 0 test skips zero-length segments, which avoids dividing by zero.
                if (length >= half && length > 0)
                    return points[i - 1] + (points[i] - points[i - 1]) * (half / length);
                half -= length;
            }
            // This is reached when every segment has zero length or rounding leaves half just
            // above the last segment; the route's end point is returned.
            return points[points.Count - 1];
        }

        /// <summary>
        /// 终点实际所在的接口（自由端点为 eNone）
        /// </summary>
        public PointInNodeType GetRealEndPointType()
        {
            return realEndPos;
        }

        public override void Draw(LineDrawParas paras, LineDrawData lineData, LineRenderData renderData)
        {
            drawPoints = lineData.ptList;
            realEndPos = lineData.endPos;
            // 两端由走线算出（不含箭头），端点的拖动区域按它们确定
            if (drawPoints != null && drawPoints.Count > 1)
            {
                // The endpoints are replaced only when the route has at least two points;
                // otherwise the earlier values stay.
                StartPoint = lineData.startPointNoCap;
                EndPoint = lineData.endPointNoCap;
                EndPointNoCap = lineData.endPointNoCap;
            }
            base.Draw(paras, lineData, renderData);
            // In print mode, or without a drawer, the text box is left where it is.
            if (LineText != null && paras.drawer != null && Map != null && !Map.LayoutHelper.IsPrintMode)
            {
                RefreshTextLocation();
            }
        }

        public override bool canDelete()
        {
            // The line's data lives on its owning node, so a line without one cannot be deleted.
            return AttachedNode != null;
        }

        /// <summary>
        /// 删除数据时经节点撤销记录删除，之后节点刷新连线时会再以 false 调用；false 只移除显示
        /// </summary>
        public override void Delete(bool bDeleteData = true)
        {
            if (bDeleteData)
            {
                AttachedNode?.RemoveFlowLineDataWithUndo(LineID);
                return;
            }
            RemoveLineText();
            Remove();
        }
    }
}
