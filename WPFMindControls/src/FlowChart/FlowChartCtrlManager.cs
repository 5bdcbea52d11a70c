/*
 * Manages four arrow buttons, one per side, that appear around a selected shape in an editable
 * flow chart. When the node qualifies, ConfigChartButtons places the buttons around its content
 * rectangle and adds them to the map. Otherwise it clears CurrentNode and the frame's focus,
 * resets hover state and removes every button. ChartControlFrame follows the same node, so the
 * host can tell whether the pointer is still near it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using WPFMindControls.Map;
using WPFMindControls.Node;
using WPFMindControls.Visualize;

namespace WPFMindControls.FlowChart
{
    /// <summary>
    /// 流程图节点四周"创建相连图形"的箭头按钮
    /// </summary>
    public class FlowChartCtrlManager
    {
        /// <summary>
        /// 箭头按钮的形状（向上），按方向旋转
        /// </summary>
        private static readonly Geometry ArrowGeometry = Geometry.Parse("M0,8 L7,0 L14,8 Z");
        /// <summary>
        /// 按钮离节点边缘的距离
        /// </summary>
        private const double ButtonGap = 6;

        public MindMap Map { get; private set; }
        public ControlFrame ChartControlFrame { get; private set; }
        /// <summary>
        /// 显示按钮的节点
        /// </summary>
        public MindBaseNode CurrentNode { get; set; }
        private readonly List<ChartVisualButton> buttons = new List<ChartVisualButton>();

        public FlowChartCtrlManager(MindMap map)
        {
            Map = map;
            ChartControlFrame = new ControlFrame();
            // The four buttons are created once and reused; later calls only move, rotate and
            // re-render them.
            foreach (FlowOrientation orient in new[] { FlowOrientation.Right, FlowOrientation.Top, FlowOrientation.Left, FlowOrientation.Bottom })
            {
                ChartVisualButton button = new ChartVisualButton(this);
                button.ButtonType = ChartButtonType.CreateNode;
                button.Orient = orient;
                button.DefaultGeometry = ArrowGeometry;
                buttons.Add(button);
            }
        }

        public void ClearHoverState()
        {
            foreach (ChartVisualButton button in buttons)
            {
                button.ClearHoverState();
            }
        }

        /// <summary>
        /// 在节点四周显示按钮；节点为空、不是可编辑的流程图图形时隐藏按钮
        /// </summary>
        public void ConfigChartButtons(MindBaseNode node = null)
        {
            // The ParentNode check excludes the root node, and only FlowChartNode and
            // FlowChartImageNode shapes get buttons.
            bool show = node != null && node.ParentNode != null && Map.IsFlowChart() && Map.IsEditEnable()
                && (node is FlowChartNode || node is FlowChartImageNode);
            if (!show)
            {
                CurrentNode = null;
                ChartControlFrame.FocusNode = null;
                foreach (ChartVisualButton button in buttons)
                {
                    button.ClearHoverState();
                    Map.RemoveVisual(button);
                }
                return;
            }

            CurrentNode = node;
            // 框只用于判断鼠标是否还在节点附近，不加入导图
            ChartControlFrame.FocusNode = node;

            Rect rect = node.ContentRect;
            double centerX = rect.X + rect.Width / 2;
            double centerY = rect.Y + rect.Height / 2;
            foreach (ChartVisualButton button in buttons)
            {
                // 箭头绕左上角旋转，位置按旋转后的形状定在各边中点外侧
                switch (button.Orient)
                {
                    case FlowOrientation.Top:
                        button.Angle = 0;
                        // Example: for a node rect at (100,50) sized 40x20, centerX is 120. The
                        // 14x8 arrow then spans x 113 to 127, and its bottom edge sits at 50 - 6 =
                        // 44, which is ButtonGap above the node.
                        button.Location = new Point(centerX - 7, rect.Top - ButtonGap - 8);
                        break;
                    case FlowOrientation.Right:
                        button.Angle = 90;
                        // The offsets 8 and 7 are the arrow's height and half its width, adjusted
                        // for the rotated shape, so each arrow sits ButtonGap outside its side and
                        // is centred on it.
                        button.Location = new Point(rect.Right + ButtonGap + 8, centerY - 7);
                        break;
                    case FlowOrientation.Bottom:
                        button.Angle = 180;
                        button.Location = new Point(centerX + 7, rect.Bottom + ButtonGap + 8);
                        break;
                    case FlowOrientation.Left:
                        button.Angle = 270;
                        button.Location = new Point(rect.Left - ButtonGap - 8, centerY + 7);
                        break;
                }
                button.Render();
                Map.AddVisual(button, true);
            }
        }
    }
}
