/*
 * Computes where a connecting line attaches to a node and its parent, working from each node's
 * ContentRect. When the map is not in free layout, the ends come from the layout direction
 * (horizontal or vertical) and are moved past a visible fold button. In free layout, the child's
 * position relative to its parent picks which edge midpoints to use, and the node's own
 * FrontLinePos and EndLinePos then override either end. The direction found is stored on the
 * node's LayoutPosiUtil. These are structural points; the drawing code moves the real start and
 * end later. Further helpers map an edge choice onto a node or flow-line end node, and build log
 * strings.
 */
using System;
using System.Windows;
using WPFMindControls.Node;
using WPFMindControls.Line;
using Business.Enum;

namespace WPFMindControls.Layout
{
    class LinePointUtils
    {
        /// <summary>
        /// 取中心点
        /// </summary>
        /// <param name="rc"></param>
        /// <returns></returns>
        public static Point Center(Rect rc)
        {
            // For example, Rect(10,20,100,40) gives (60,40) before the point goes through
            // MindBaseNode.MakePoint.
            var ret = new Point(rc.X + rc.Width / 2, rc.Y + rc.Height / 2);
            return MindBaseNode.MakePoint(ret.X, ret.Y);
        }

        #region 父节点和子节点相对位置
        /// <summary>
        /// 1、获取父节点和子节点之间的位置关系,
        /// 2、主节点和第一层节点用的横版的位置关系，与线图使用使用的垂直的位置关系不同。以后如果统一都使用根据对象进行偏移处理的方式，则可以统一起来
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        internal static DirectionInParent GetDirectionInParent(MindBaseNode node,bool firstLeftRight = false)
        {
            // The node's ParentNode is dereferenced without a null check, so the node must have a
            // parent.
            MindBaseNode parentNode = node.ParentNode;
            if (firstLeftRight)
            {//如果第一层是左右的，那方向与线图不同
                if (node.ContentRect.Right < parentNode.ContentRect.Left)
                {
                    return DirectionInParent.Left;
                }
                else if (node.ContentRect.Left > parentNode.ContentRect.Right)
                {
                    return DirectionInParent.Right;
                }
                else if (node.ContentRect.Bottom < parentNode.ContentRect.Top)
                {
                    return DirectionInParent.Top;
                }
                else if (node.ContentRect.Top > parentNode.ContentRect.Bottom)
                {
                    return DirectionInParent.Bottom;
                }                               
            }
            else
            {
                // Vertical tests come first here. A child whose rectangle overlaps the parent on
                // both axes matches no test and falls through to None.
                if (node.ContentRect.Bottom < parentNode.ContentRect.Top)
                {
                    return DirectionInParent.Top;
                }
                else if (node.ContentRect.Top > parentNode.ContentRect.Bottom)
                {
                    return DirectionInParent.Bottom;
                }
                else if (node.ContentRect.Right < parentNode.ContentRect.Left)
                {
                    return DirectionInParent.Left;
                }
                else if (node.ContentRect.Left > parentNode.ContentRect.Right)
                {
                    return DirectionInParent.Right;
                }
            }

            return DirectionInParent.None;
        }
        #endregion

        #region 获取线路布局

        /// <summary>
        /// Connects parent centre to child centre and always reports success.
        /// </summary>
        protected static bool GetDrawLinePointCenter(MindBaseNode node,ref Point Start, ref Point End)
        {
            MindBaseNode parentNode = node.ParentNode;

            Start = Center(parentNode.ContentRect);
            End = Center(node.ContentRect);
            return true;
        }
        public static void LogNodeLine(MindBaseNode node,Point Start, Point End,string clsName = null,string funName = null)
        {
            if(string.IsNullOrEmpty(clsName))
            {
                clsName = "-";
            }
            if (string.IsNullOrEmpty(funName))
            {
                funName = "-";
            }
            string nodeText = "";
            // The exact type is compared, so subclasses of MindNormalNode are logged with empty
            // text. Line breaks are flattened so the entry stays on one line.
            if (node.GetType() == typeof(MindNormalNode))
            {
                nodeText = (node as MindNormalNode).Text;
                nodeText = nodeText.Replace("\r\n", " ");
            }
            // Coordinates are cut to whole numbers for the log text.
            string log = string.Format("{0}.{1}(),node(\"{2}\"),StartPoint=[{3},{4}],EndPoint=[{5},{6}]", clsName, funName, nodeText, (int)Start.X, (int)Start.Y, (int)End.X, (int)End.Y);
        }

        /// <summary>
        /// For example, ("Get", eLeft, eTop) yields "Get[eLeft,eTop]", using the enum names.
        /// </summary>
        public static string GetLinePosString(string funName,PointInNodeType FrontLinePos, PointInNodeType EndLinePos)
        {
            funName += "[";
            funName += FrontLinePos;
            funName += ",";
            funName += EndLinePos;
            funName += "]";
            return funName;
        }
        /// <summary>
        /// 当前获取的都是结构点，最后在连线处理时，会根据结构点去偏移起点和终点
        /// 获取调用线的两端结构点
        /// 先获取相对父节点的方位，根据线类型确认是否需要使用线节点，此处不对具体的线布局处理
        /// </summary>
        /// <param name="node"></param>
        /// <param name="LayType"></param>
        /// <param name="Start"></param>
        /// <param name="End"></param>
        /// <returns></returns>
        internal static bool GetDrawLinePoint(MindBaseNode node, LayoutType LayType,BaseLineInfo LayInfo, ref Point Start, ref Point End)
        {
            bool HasLog = false;
            Point NodeStart = new Point(0, 0);
            Point NodeEnd = new Point(0, 0);
            // The automatic points are always computed first. This also sets
            // node.LayoutPosiUtil.DirInParent, and they stay in use wherever no override applies.
            GetDrawLinePointAuto(node, LayType, LayInfo, ref NodeStart, ref NodeEnd);
            //使用节点位置计算
            if (node.Map.MapModel.isFreelayout)
            {
                // A stored side other than eNone replaces the automatic end, except for centre
                // lines, which keep centre-to-centre points. Start and end are overridden
                // separately, so one end may stay automatic.
                if (node.NodeModel.FrontLinePos != PointInNodeType.eNone && !LayInfo.isCenter)
                {
                    NodeStart = GetDrawingLineStartPoint(node, node.NodeModel.FrontLinePos);
                }
                if (node.NodeModel.EndLinePos != PointInNodeType.eNone && !LayInfo.isCenter)
                {
                    NodeEnd = GetDrawingLineEndPoint(node, node.NodeModel.EndLinePos);
                }
                if (HasLog)
                {
                    string funName = GetLinePosString("GetDrawLinePoint", node.NodeModel.FrontLinePos, node.NodeModel.EndLinePos);
                    LogNodeLine(node, NodeStart, NodeEnd, "LinePointUtils", funName);
                }
            }
            Start = NodeStart;
            End = NodeEnd;
            return true;
        }

        //布局类型和线类型两者有一个为自由才自动布局,使用根据相对空间进行处理
        protected static bool GetDrawLinePointAuto(MindBaseNode node , LayoutType LayType, BaseLineInfo LayInfo, ref Point Start, ref Point End)
        {
            bool HasLog = false;
            // Created on demand, because DirInParent is written below in both branches.
            if (node.LayoutPosiUtil == null)
            {
                node.LayoutPosiUtil = new LayoutPostionUtil();
            }

            //任意一个非自由(有不支持的布局，由当前布局决定)，返回为非自动布局，双方都自由才是自动布局
            if (!node.Map.MapModel.isFreelayout)
            {   
                //当前不能认为是auto方式
                node.LayoutPosiUtil.DirInParent = DirectionInParent.None;
                GetDrawingLineStartPointAndEndPoint(node,LayType, LayInfo, ref Start,ref End);
                if (HasLog )
                {
                    LogNodeLine(node,Start,End, "LinePointUtils", "GetDrawLinePointAuto");
                }
                return true;
            }
            // Only ARROW_LINE_RIGHT checks the horizontal relation first, matching a layout that
            // places first-level children to the left or right.
            var dirInParent = GetDirectionInParent(node,LayInfo.lineType == MMLineType.ARROW_LINE_RIGHT);
            node.LayoutPosiUtil.DirInParent = dirInParent;
            if (LayInfo.isCenter)
            {
                var rtCenter =GetDrawLinePointCenter(node, ref Start, ref End);
                if (HasLog)
                {
                    LogNodeLine(node,Start,End, "LinePointUtils", "GetDrawLinePointAuto");
                }
                return rtCenter;
            }
            var nodeParent = node.ParentNode;
            var parentCenter = LinePointUtils.Center(nodeParent.ContentRect);
            var nodeCenter = LinePointUtils.Center(node.ContentRect);
            // Each case joins the facing edge midpoints. For example, with a parent at
            // (0,0,100,40) and a child to its right at (200,10,80,20), Right gives Start (100,20)
            // and End (200,20).
            switch (dirInParent)
            {                
                case  DirectionInParent.Left:
                    Start = MindBaseNode.MakePoint(nodeParent.ContentRect.Left, parentCenter.Y);
                    End = MindBaseNode.MakePoint(node.ContentRect.Right, nodeCenter.Y);
                    if (HasLog)
                    {
                        LogNodeLine(node,Start,End, "LinePointUtils", "GetDrawLinePointAuto");
                    }
                    return true;
                case DirectionInParent.Top:
                    Start = MindBaseNode.MakePoint(parentCenter.X, nodeParent.ContentRect.Top);
                    End = MindBaseNode.MakePoint(nodeCenter.X, node.ContentRect.Bottom);
                    if (HasLog)
                    {
                        LogNodeLine(node,Start,End, "LinePointUtils", "GetDrawLinePointAuto");
                    }
                    return true;
                case DirectionInParent.Right:
                    Start = MindBaseNode.MakePoint(nodeParent.ContentRect.Right, parentCenter.Y);
                    End = MindBaseNode.MakePoint(node.ContentRect.Left, nodeCenter.Y);
                    if (HasLog)
                    {
                        LogNodeLine(node,Start,End, "LinePointUtils", "GetDrawLinePointAuto");
                    }
                    return true;
                case DirectionInParent.Bottom:
                    Start = MindBaseNode.MakePoint(parentCenter.X, nodeParent.ContentRect.Bottom);
                    End = MindBaseNode.MakePoint(nodeCenter.X, node.ContentRect.Top);
                    if (HasLog)
                    {
                        LogNodeLine(node,Start,End, "LinePointUtils", "GetDrawLinePointAuto");
                    }
                    return true;
                // None, when the rectangles overlap on both axes, falls back to centre-to-centre.
                default:
                    var rt=GetDrawLinePointCenter(node, ref Start, ref End);
                    if (HasLog)
                    {
                        LogNodeLine(node,Start,End, "LinePointUtils", "GetDrawLinePointAuto");
                    }
                    return rt;
            }
        }

        /// <summary>
        /// 获取绘制线的起始点(中心点的方式，开始和结束都是中心点)
        /// 实际都是从结构位置获取，最后在绘制端才去偏移。
        /// </summary>
        /// <param name="node"></param>
        /// <param name="LayType"></param>
        /// <param name="LayInfo"></param>
        /// <param name="startPoint"></param>
        /// <param name="endPoint"></param>
        protected static void GetDrawingLineStartPointAndEndPoint(MindBaseNode node, LayoutType LayType, BaseLineInfo LayInfo, ref Point startPoint, ref Point endPoint)
        {
            MindBaseNode nodeParent = node.ParentNode;
            // The side is chosen by comparing the left X of the two rectangles. For example, with
            // a parent at (0,0,100,40) and a child at X=200, the non-centre start is (100,20) and
            // the end is the child's left edge midpoint. When the X values are equal, the else
            // branch treats the child as lying to the left.
            if (LayType == LayoutType.HORIZONTAL)
            {
                if (node.ContentRect.X > nodeParent.ContentRect.X)
                {
                    // For centre lines, half the width is added, giving the parent's centre
                    // instead of its right edge.
                    startPoint.X = (LayInfo.isCenter ? nodeParent.ContentRect.Width / 2 : nodeParent.ContentRect.Width) + nodeParent.ContentRect.X;
                    startPoint.Y = nodeParent.ContentRect.Y + nodeParent.ContentRect.Height / 2;

                    endPoint.X = node.ContentRect.X;
                    endPoint.Y = node.ContentRect.Y + node.ContentRect.Height / 2;
                }
                else
                {
                    startPoint.X = LayInfo.isCenter ? nodeParent.ContentRect.X + nodeParent.ContentRect.Width / 2 : nodeParent.ContentRect.X;
                    startPoint.Y = nodeParent.ContentRect.Y + nodeParent.ContentRect.Height / 2;

                    endPoint.X = node.ContentRect.X + (LayInfo.isCenter ? node.ContentRect.Width / 2 : node.ContentRect.Width);
                    endPoint.Y = node.ContentRect.Y + node.ContentRect.Height / 2;
                }
            }
            else
            {
                // Vertical layouts compare top Y instead. A lower child joins the parent's bottom
                // midpoint to its own top midpoint, or centre to centre for centre lines.
                if (node.ContentRect.Y > nodeParent.ContentRect.Y)
                {
                    startPoint.Y = (LayInfo.isCenter ? nodeParent.ContentRect.Height / 2 : nodeParent.ContentRect.Height) + nodeParent.ContentRect.Y;
                    startPoint.X = nodeParent.ContentRect.X + nodeParent.ContentRect.Width / 2;

                    endPoint.Y = node.ContentRect.Y + (LayInfo.isCenter ? node.ContentRect.Height / 2 : 0);
                    endPoint.X = node.ContentRect.X + node.ContentRect.Width / 2;
                }
                else
                {
                    startPoint.Y = (LayInfo.isCenter ? nodeParent.ContentRect.Height / 2 : 0) + nodeParent.ContentRect.Y;
                    startPoint.X = nodeParent.ContentRect.X + nodeParent.ContentRect.Width / 2;

                    endPoint.Y = node.ContentRect.Y + (LayInfo.isCenter ? node.ContentRect.Height / 2 : node.ContentRect.Height);
                    endPoint.X = node.ContentRect.X + node.ContentRect.Width / 2;
                }
            }
            #region 处理折叠按钮
            // With a visible fold button, the start moves outward by the button's width or height,
            // so the line begins beyond the button. A Top position, or any other value not handled
            // here, leaves the start where it is.
            if (nodeParent.IsShowFoldBtn())
            {
                switch (nodeParent.FoldBtnPosition)
                {
                    case FoldBtnPosition.Right:
                        startPoint.X = startPoint.X + nodeParent.FoldedBtn.Size.Width;
                        break;
                    case FoldBtnPosition.Left:
                        startPoint.X = startPoint.X - nodeParent.FoldedBtn.Size.Width;
                        break;
                    case FoldBtnPosition.Bottom:
                        startPoint.Y = startPoint.Y + nodeParent.FoldedBtn.Size.Height;
                        break;
                }
            }
            #endregion

        }
        #endregion

        #region 获取父节点连线接头结构点
        /// <summary>
        /// 获取父节点起始节点
        /// </summary>
        /// <param name="node"></param>
        /// <param name="FrontLinePos"></param>
        /// <returns></returns>
        public static Point GetDrawingLineStartPoint(MindBaseNode node, PointInNodeType FrontLinePos)
        {
            //自由版面偏移，非自由中心点偏移,自动化调节
            bool isFree = true;
            // isFree ends up true only when the map is not in free layout, so the fold-button
            // shift below applies only then.
            if (node.Map.MapModel.isFreelayout) isFree = false;

            MindBaseNode nodeParent = node.ParentNode;
            Point startPoint;
            Point p = LinePointUtils.Center(nodeParent.ContentRect);
            // (-1,-1) is returned when FrontLinePos is eNone or any value other than the four
            // edges.
            startPoint= new Point(-1,-1);
            if (FrontLinePos == PointInNodeType.eLeft)
            {
                startPoint = MindBaseNode.MakePoint(nodeParent.ContentRect.Left, p.Y);
            }
            else if (FrontLinePos == PointInNodeType.eTop)
            {
                startPoint = MindBaseNode.MakePoint(p.X, nodeParent.ContentRect.Top);
            }
            else if (FrontLinePos == PointInNodeType.eRight)
            {
                startPoint = MindBaseNode.MakePoint(nodeParent.ContentRect.Right, p.Y);
            }
            else if (FrontLinePos == PointInNodeType.eBottom)
            {
                startPoint = MindBaseNode.MakePoint(p.X, nodeParent.ContentRect.Bottom);
            }
            if (isFree && nodeParent.IsShowFoldBtn())
            {
                switch (nodeParent.FoldBtnPosition)
                {
                    case FoldBtnPosition.Right:
                        startPoint.X  = startPoint.X + nodeParent.FoldedBtn.Size.Width;
                        break;
                    case FoldBtnPosition.Left:
                        startPoint.X  = startPoint.X - nodeParent.FoldedBtn.Size.Width;
                        break;
                    case FoldBtnPosition.Bottom:
                        startPoint.Y  = startPoint.Y + nodeParent.FoldedBtn.Size.Height;
                        break;
                    default:
                        break;
                }
            }

            return startPoint;
        }
        /// <summary>
        /// 获取子节点结束节点
        /// </summary>
        /// <param name="node"></param>
        /// <param name="EndLinePos"></param>
        /// <returns></returns>
        public static Point GetDrawingLineEndPoint(MindBaseNode node, PointInNodeType EndLinePos)
        {
            // Same edge-midpoint mapping as the start point, applied to the child's own rectangle,
            // with no fold-button adjustment. Any value other than the four edges gives (-1,-1).
            Point p = LinePointUtils.Center(node.ContentRect);
            Point endPoint = new Point(-1,-1);
            if (EndLinePos == PointInNodeType.eLeft)
            {
                endPoint = MindBaseNode.MakePoint(node.ContentRect.Left, p.Y);
            }
            else if (EndLinePos == PointInNodeType.eTop)
            {
                endPoint = MindBaseNode.MakePoint(p.X, node.ContentRect.Top);
            }
            else if (EndLinePos == PointInNodeType.eRight)
            {
                endPoint = MindBaseNode.MakePoint(node.ContentRect.Right, p.Y);
            }
            else if (EndLinePos == PointInNodeType.eBottom)
            {
                endPoint = MindBaseNode.MakePoint(p.X, node.ContentRect.Bottom);
            }
            return endPoint;
        }
        #endregion

        #region 获取脑图连接线起始点
        /// <summary>
        /// The start uses the node the line is attached to.
        /// </summary>
        public static Point GetFlowLineStartPoint(MindLine line, PointInNodeType FrontLinePos)
        {
            return GetFlowLinePosPoint(line.AttachedNode,FrontLinePos);
        }
        public static Point GetFlowLineEndPoint(MindLine line ,PointInNodeType EndLinePos)
        {
            // The end node is looked up from the attached node by the line's LineID.
            return GetFlowLinePosPoint(line.AttachedNode.GetLineEndNode(line.LineID), EndLinePos);
        }

        /// <summary>
        /// Maps an edge choice to that edge's midpoint on the given node, returning (-1,-1) for
        /// eNone or any unmatched value.
        /// </summary>
        public static Point GetFlowLinePosPoint(MindBaseNode node, PointInNodeType nPos)
        {
            Point p = LinePointUtils.Center(node.ContentRect);
            Point endPoint = new Point(-1, -1);
            if (nPos == PointInNodeType.eLeft)
            {
                endPoint = MindBaseNode.MakePoint(node.ContentRect.Left, p.Y);
            }
            else if (nPos == PointInNodeType.eTop)
            {
                endPoint = MindBaseNode.MakePoint(p.X, node.ContentRect.Top);
            }
            else if (nPos == PointInNodeType.eRight)
            {
                endPoint = MindBaseNode.MakePoint(node.ContentRect.Right, p.Y);
            }
            else if (nPos == PointInNodeType.eBottom)
            {
                endPoint = MindBaseNode.MakePoint(p.X, node.ContentRect.Bottom);
            }
            return endPoint;
        }
        #endregion
    }
}
