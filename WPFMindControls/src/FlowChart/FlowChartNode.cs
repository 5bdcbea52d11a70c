/*
 * Node view for flow charts. It places a new node beside a context node, keeps its connector line
 * objects matched to the line data in its model, and treats the parentless root as an invisible
 * container. On the root, every Render only re-syncs lines through configConnectLine: views are
 * created for new line data, and views whose data is gone are deleted. willDelte frees each line
 * that ends at this node, leaving that end at its last drawn point.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using WPFMindControls.Data;
using WPFMindControls.Line;
using WPFMindControls.Node;
using Business.BusinessModel.Model;
using Business.BusinessModel;

namespace WPFMindControls.FlowChart
{
    public class FlowChartNode: MindNormalNode
    {
        /// <summary>
        /// Gap, in layout units, between a placed node and its context node.
        /// </summary>
        public int NewNodeGap = 50;
        public FlowChartNode(NodeModel nodeModel, SkinInfo skin, bool shouldLoad = true, bool initWithTable = false) : base(nodeModel, skin, shouldLoad, initWithTable)
        {
        }

        /// <summary>
        /// Places this node on the given side of contextNode, NewNodeGap apart and centred along
        /// the other axis. Example: a context node at (100,100) sized 120 x 60 and this node sized
        /// 80 x 40. Right gives offset (170, 10) and position (270,110); Left gives (-130, 10) and
        /// position (-30,110). A context without a relative position counts as (0,0). An
        /// orientation outside the four cases leaves the offset at zero, placing this node on the
        /// context's position. A null context changes nothing.
        /// </summary>
        public void UpdatePositionbyContext(MindBaseNode contextNode, FlowOrientation orient)
        {
            if (contextNode != null)
            {
                var relativePos = contextNode.RelativePostion;
                var contextSize = contextNode.Size;
                Vector offset = new Vector();
                switch (orient)
                {
                    case FlowOrientation.Left:
                        {
                            var w = this.Size.Width;
                            offset = new Vector(-w - NewNodeGap, (contextSize.Height - this.Size.Height) / 2);
                        }
                        break;
                    case FlowOrientation.Top:
                        {
                            var h = this.Size.Height;
                            offset = new Vector((contextSize.Width - this.Size.Width) / 2, -h - NewNodeGap);

                        }
                        break;
                    case FlowOrientation.Right:
                        {
                            var w = contextNode.Size.Width;
                            offset = new Vector(w + NewNodeGap, (contextSize.Height - this.Size.Height) / 2);
                        }
                        break;
                    case FlowOrientation.Bottom:
                        {
                            var h = contextNode.Size.Height;
                            offset = new Vector((contextSize.Width - this.Size.Width) / 2, h + NewNodeGap);
                        }
                        break;
                }

                Point pos = new Point();
                if (relativePos.HasValue)
                {
                    pos = relativePos.Value;
                }
                pos.X += offset.X;
                pos.Y += offset.Y;

                // Both the model and the view position are written, so the two stay in agreement.
                this.NodeModel.RelativeLocation = pos;
                this.RelativePostion = pos;
            }
        }

        public override void configConnectLine()
        {
            if (AttachLine == null)
            {
                AttachLine = new List<MindLine>();
            }
            // Every entry of LinesData must be a FlowChartLineModel, since the typed foreach casts
            // each entry and throws on any other type.
            foreach (FlowChartLineModel lineData in this.NodeModel.LinesData)
            {
                if (this.GetAttachLine(lineData.getID()) == null)
                {
                    FlowChartLine line = new FlowChartLine(this, lineData);
                    this.AttachLine.Add(line);
                    this.Map.AddLine(line);
                }
            }

            // The loop runs backward so that RemoveAt does not shift entries still to be visited.
            // A line whose ID is missing from the model is deleted and removed from both the node
            // and the map.
            for (int j = this.AttachLine.Count - 1; j >= 0; j--)
            {
                MindLine mindLine = this.AttachLine[j];
                if (!this.NodeModel.HasLineData(mindLine.LineID))
                {
                    mindLine.Delete(false);
                    this.AttachLine.RemoveAt(j);
                    this.Map.RemoveLine(mindLine);
                }
            }
        }

        /// <summary>
        /// Repeats the first half of configConnectLine: it adds views for line data that has none,
        /// but registers them with no map and removes nothing.
        /// </summary>
        public override void PrintConnectLine()
        {
            if (AttachLine == null)
            {
                AttachLine = new List<MindLine>();
            }
            foreach (FlowChartLineModel lineData in this.NodeModel.LinesData)
            {
                if (this.GetAttachLine(lineData.getID()) == null)
                {
                    FlowChartLine line = new FlowChartLine(this, lineData);
                    this.AttachLine.Add(line);
                }
            }
        }

        public override bool IsShowFoldBtn()
        {
            return false;
        }

        public override void RenderInContext(DrawingContext context, bool bShapeShadow = true)
        {

            // The root draws nothing of its own; its children are drawn only when the root is
            // neither folded nor marked NeedCut.
            if (ParentNode == null)
            {
                if (!Folded && !NeedCut)
                {
                    foreach (MindBaseNode mindBaseNode in ChildNodes)
                    {
                        mindBaseNode.RenderInContext(context, bShapeShadow);
                    }
                }
                return;
            }
            else
            {
                base.RenderInContext(context, bShapeShadow);
            }
        }

        public override void Render(bool renderEditor = true)
        {
            // On the root, Render only syncs the line objects and skips the base rendering.
            if (ParentNode == null)
            {
                configConnectLine();
                return;
            }
            else
            {
                base.Render(renderEditor);
            }
        }

        public override void willDelte()
        {
            // Each line ending at this node gets a free end: the end ID is cleared, the position
            // becomes NoStick, and the end point becomes the line's drawn end without its cap,
            // truncated to int. The change is saved with undo through the node that owns the line.
            var lines = this.AllEndAttachLines();
            foreach (MindLine line in lines)
            {
                var lineModel = line.GetModel();
                lineModel.eID = "";
                lineModel.ePos = (int)LinePointPosition.NoStick;
                lineModel.ePoint = new Point((int)line.EndPointNoCap.X, (int)line.EndPointNoCap.Y);
                line.AttachedNode.SetFlowLineDataWithUndo(lineModel, true, false, false);
            }
        }
    }
}
