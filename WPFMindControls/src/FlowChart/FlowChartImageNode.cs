/*
 * An image shape in a flow chart, linked to other shapes by flow-chart lines whose data lives in
 * this node's model. UpdatePositionbyContext places a new shape beside an existing one.
 * configConnectLine keeps the drawn lines and the map in step with NodeModel.LinesData, while
 * PrintConnectLine only builds missing line objects and does not add them to the map. Before
 * deletion, lines that end on this shape are detached and left where they were last drawn.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using WPFMindControls.Data;
using WPFMindControls.Line;
using WPFMindControls.Node;

namespace WPFMindControls.FlowChart
{
    /// <summary>
    /// 流程图中的图片图形：与流程图节点一样由流程图连线相连，没有折叠按钮
    /// </summary>
    public class FlowChartImageNode : MindImageNode
    {
        /// <summary>
        /// Gap, in map units, between the context node's edge and the new shape.
        /// </summary>
        public int NewNodeGap = 50;

        public FlowChartImageNode(NodeModel nodeModel, SkinInfo skin, BitmapSource image, bool isDefault) : base(nodeModel, skin, image, isDefault)
        {
        }

        /// <summary>
        /// 放在 contextNode 的 orient 一侧，间隔 NewNodeGap，另一方向居中
        /// </summary>
        public void UpdatePositionbyContext(MindBaseNode contextNode, FlowOrientation orient)
        {
            if (contextNode == null)
                return;
            Size contextSize = contextNode.Size;
            Vector offset = new Vector();
            switch (orient)
            {
                case FlowOrientation.Left:
                    // Example: a 100x40 context and a 60x30 image give offset (-60-50, (40-30)/2)
                    // = (-110, 5). The image's right edge is then 50 left of the context, and the
                    // image is vertically centred on it.
                    offset = new Vector(-Size.Width - NewNodeGap, (contextSize.Height - Size.Height) / 2);
                    break;
                case FlowOrientation.Top:
                    offset = new Vector((contextSize.Width - Size.Width) / 2, -Size.Height - NewNodeGap);
                    break;
                case FlowOrientation.Right:
                    offset = new Vector(contextSize.Width + NewNodeGap, (contextSize.Height - Size.Height) / 2);
                    break;
                case FlowOrientation.Bottom:
                    offset = new Vector((contextSize.Width - Size.Width) / 2, contextSize.Height + NewNodeGap);
                    break;
            }
            // A context without a relative position is treated as the origin. The model and view
            // positions are both set so they stay equal.
            Point pos = contextNode.RelativePostion ?? new Point();
            pos += offset;
            NodeModel.RelativeLocation = pos;
            RelativePostion = pos;
        }

        /// <summary>
        /// 连线与数据中的流程图连线保持一致
        /// </summary>
        public override void configConnectLine()
        {
            if (AttachLine == null)
            {
                AttachLine = new List<MindLine>();
            }
            // First pass: a line is created and added to the map for each model entry that is not
            // already shown.
            foreach (FlowChartLineModel lineData in NodeModel.LinesData)
            {
                if (GetAttachLine(lineData.getID()) == null)
                {
                    FlowChartLine line = new FlowChartLine(this, lineData);
                    AttachLine.Add(line);
                    Map.AddLine(line);
                }
            }
            // Second pass: it runs backwards so RemoveAt does not shift entries not yet visited,
            // and it drops lines whose id is no longer in the model.
            for (int j = AttachLine.Count - 1; j >= 0; j--)
            {
                MindLine mindLine = AttachLine[j];
                if (!NodeModel.HasLineData(mindLine.LineID))
                {
                    // For a FlowChartLine, Delete(false) only takes the line and its text off the
                    // map; the data is already gone.
                    mindLine.Delete(false);
                    AttachLine.RemoveAt(j);
                    Map.RemoveLine(mindLine);
                }
            }
        }

        public override void PrintConnectLine()
        {
            if (AttachLine == null)
            {
                AttachLine = new List<MindLine>();
            }
            foreach (FlowChartLineModel lineData in NodeModel.LinesData)
            {
                if (GetAttachLine(lineData.getID()) == null)
                {
                    AttachLine.Add(new FlowChartLine(this, lineData));
                }
            }
        }

        public override bool IsShowFoldBtn()
        {
            return false;
        }

        /// <summary>
        /// 删除前把终点连在本图形上的连线断开，停在最后绘制的位置
        /// </summary>
        public override void willDelte()
        {
            foreach (MindLine line in AllEndAttachLines())
            {
                var lineModel = line.GetModel();
                // An empty eID with NoStick turns the end into a free point, at the last drawn end
                // truncated to integers. The change is saved through the owning node's
                // undo-recording setter.
                lineModel.eID = "";
                lineModel.ePos = (int)LinePointPosition.NoStick;
                lineModel.ePoint = new Point((int)line.EndPointNoCap.X, (int)line.EndPointNoCap.Y);
                line.AttachedNode.SetFlowLineDataWithUndo(lineModel, true, false, false);
            }
        }
    }
}
