/*
 * Lays out a mind-map tree radially and measures the space it needs. InitData walks the tree,
 * handling children before their parent, and stores in LayoutPosiUtil each node's half-diagonal R
 * and the size its subtree needs. GetTotalNeedsSizeForNode runs InitData, calls
 * NodeSector.LayoutRootChildAngle, does a trial layout at a fixed origin and measures the actual
 * bounds. LayoutNodeAndSubnodes then places the tree at the final origin without recomputing
 * sizes, so measuring has to come first.
 */
using System;
using System.Windows;
using Business.BusinessModel.Model;
using WPFMindControls.Node;

namespace WPFMindControls.Layout
{
    /// <summary>
    /// 径向整齐树布局：子节点排在父节点右侧，根以外节点的子节点落在以父节点为圆心的圆弧上
    /// </summary>
    public class RadialTidyTreeLayoutHelper : BaseLayoutHelper
    {
        /// <summary>
        /// 测量时根节点放置的位置，正式布局时由导图大小决定
        /// </summary>
        private static readonly Point MeasureOrigin = new Point(50, 50);

        /// <summary>
        /// 后序计算每个节点的半径、所需高度及子节点所在圆的半径
        /// </summary>
        private void InitData(MindBaseNode node)
        {
            if (node == null)
                return;
            if (node.LayoutPosiUtil == null)
                node.LayoutPosiUtil = new LayoutPostionUtil();
            node.LayoutPosiUtil.ClearNeedsSize();
            // Half of the diagonal; e.g. a 60 by 80 node gives R = 50.
            node.R = Math.Sqrt(node.Width * node.Width + node.Height * node.Height) / 2;

            double subHeight = 0;
            double subWidth = 0;
            // Children of a folded node or of one marked NeedCut are skipped, except under the
            // root, whose children are always laid out.
            bool layoutChildren = !((node.Folded || node.NeedCut) && node.ParentNode != null);
            if (layoutChildren)
            {
                foreach (MindBaseNode child in node.ChildNodes)
                {
                    if (child == null)
                        continue;
                    InitData(child);
                    subHeight += child.LayoutPosiUtil.TotalNeedsSize.Height + NodeYGap;
                    subWidth = Math.Max(subWidth, child.LayoutPosiUtil.TotalNeedsSize.Width);
                }
                if (subHeight > 0)
                    subHeight -= NodeYGap;
            }
            node.LayoutPosiUtil.SubNeedsSize = new Size(subWidth, subHeight);
            node.LayoutPosiUtil.Gap = NodeXGap;
            node.LayoutPosiUtil.GapRadius = NodeSector.GetRadiusForNode(node, this);
            double height = Math.Max(node.Height, subHeight);
            double width = node.Width + (subWidth > 0 ? node.LayoutPosiUtil.Gap + subWidth : 0);
            node.LayoutPosiUtil.TotalNeedsSize = new Size(width, height);
        }

        public override Size GetTotalNeedsSizeForNode(MindBaseNode node)
        {
            if (node == null)
                return Size.Empty;
            InitData(node);
            NodeSector.LayoutRootChildAngle(node, this);
            // 在固定原点试排一次，按实际位置求包围盒
            NodeSector.LayoutNodeAndSubnodes(node, MeasureOrigin, this);
            Rect bounds = GetLayoutRectForBranch(node);
            minPosi = bounds.TopLeft;
            maxPosi = bounds.BottomRight;
            big_data_field = minPosi;
            big_data = maxPosi;
            // Adds the measuring origin as a margin on every side; e.g. bounds of 400 by 300
            // become 500 by 400.
            totalSize = new Size(bounds.Width + MeasureOrigin.X * 2, bounds.Height + MeasureOrigin.Y * 2);
            // Gives the node's position relative to the top-left corner of the measured bounds.
            node.LayoutPosiUtil.LeftTopOffset = new Point(node.Location.X - bounds.X, node.Location.Y - bounds.Y);
            return totalSize;
        }

        public override void LayoutNodeAndSubnodes(MindBaseNode node, Point origin, bool animated = false)
        {
            if (node == null)
                return;
            // Uses whatever sizes and angles the last measurement stored, then assigns sectors.
            NodeSector.LayoutNodeAndSubnodes(node, origin, this);
            NodeSector.SectorNodeAndSubnodes(node, this);
        }

        public override NodeIndex GetNodeInsertIndexWithMousePosition(MindBaseNode node, Point currentPosition, Point sourcePosition)
        {
            return GetInsertIndexByTop(node, currentPosition);
        }
    }
}
