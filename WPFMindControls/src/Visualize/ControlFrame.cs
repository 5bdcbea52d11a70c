/*
 * Describes the area around the focused node where flow-chart controls are placed and the mouse is
 * tracked. Border enlarges the node's rect by BorderOffset on each side, and Frame shrinks that
 * back by FrameInflate, so with the defaults Frame is 20 units larger than the node on every side.
 * All the position shortcuts derive from Frame.
 */
using System.Windows;
using System.Windows.Media;
using WPFMindControls.Node;

namespace WPFMindControls.Visualize
{
    public class ControlFrame : DrawingVisual
    {
        public MindBaseNode FocusNode;
        public Rect ContentRect
        {
            // Dereferences FocusNode, so callers check it for null first, as Border does.
            get => new Rect(FocusNode.Location, FocusNode.Size);
        }
        public int BorderOffset { get; set; } = 30;
        public int FrameInflate { get; set; } = 10;
        //完全透明的颜色
        public Brush DefaultBrush { get; set; } = Brushes.Transparent;

        /// <summary>
        /// 边框
        /// </summary>
        public Rect Border
        {
            get
            {
                if (FocusNode == null)
                    return new Rect();
                Rect border = ContentRect;
                border.Inflate(new Size(BorderOffset, BorderOffset));
                return border;
            }
        }
        /// <summary>
        /// 有效范围. 鼠标滑动时 的 取值区域
        /// </summary>
        public Rect Frame
        {
            get
            {
                Rect frame = Border;
                // Example: a node at (100,100) sized 50 x 20 gives Border (70,70) 110 x 80 and
                // Frame (80,80) 90 x 60, so Center is (125,110).
                frame.Inflate(-FrameInflate, -FrameInflate);
                return frame;
            }
        }

        #region 快捷访问
        public Point Location
        {
            get => Frame.Location;
        }
        public Size Size
        {
            get => Frame.Size;
        }
        public double Left
        {
            get => Location.X;
        }
        public double Right
        {
            get => Location.X + Frame.Width;
        }
        public double Top
        {
            get => Location.Y;
        }
        public double Bottom
        {
            get => Location.Y + Frame.Height;
        }
        public Point Center
        {
            get => new Point(Location.X + Size.Width / 2, Location.Y + Size.Height / 2);
        }
        #endregion
        public ControlFrame() { }
        /// <summary>
        /// Opening the render context and drawing nothing clears the visual; with no focus node it
        /// is left empty as well.
        /// </summary>
        public void Render(bool bRender = true)
        {
            if (!bRender)
            {
                using (var dc = RenderOpen()) { }

                return;
            }
            using (var dc = RenderOpen())
            {
                //隐藏边框线，只修改绘制背景线颜色透明色，如果有需要，改宽度和颜色
                if (FocusNode == null)
                    return;
                dc.DrawRectangle(DefaultBrush, null, Border);
            }
        }
    }
}
