/*
 * Shows one shared tooltip window shaped as a speech balloon, with its tail tip on a given screen
 * point. GetInstace returns the shared instance and builds a new one once the old one is disposed.
 * ShowAt measures the title and text, sizes the form, clips it to the outline from BalloonPath and
 * positions it through the Location override. OnPaint draws the same outline as a border, then the
 * text.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GraphicsLayoutHelper
{
    /// <summary>
    /// 气泡的图标：Non 不显示图标
    /// </summary>
    public enum BalloonTipIconType
    {
        Non
    }

    /// <summary>
    /// 气泡尖角所在的一侧：Left 时气泡在指向点右边展开
    /// </summary>
    public enum BalloonTipExtendDirection
    {
        Left
    }

    /// <summary>
    /// 气泡提示：无边框、置顶、不抢焦点的小窗，尖角指向给定的屏幕点（像素）。全局只有一个。
    /// </summary>
    public class BalloonTip : Form
    {
        /// <summary>
        /// The tail is 10 pixels wide, and its base reaches 7 pixels above and below the vertical
        /// middle.
        /// </summary>
        private const int TailWidth = 10;
        private const int TailHalfHeight = 7;
        private const int Pad = 10;
        private const int MaxTextWidth = 360;

        private static BalloonTip instance;

        private string title = "";
        private string text = "";
        private Point anchor;
        private readonly Font titleFont;

        /// <summary>
        /// 取得气泡实例；关闭后再取得时新建一个
        /// </summary>
        public static BalloonTip GetInstace()
        {
            if (instance == null || instance.IsDisposed)
            {
                instance = new BalloonTip();
            }
            return instance;
        }

        private BalloonTip()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(255, 255, 225);
            titleFont = new Font(Font, FontStyle.Bold);
        }

        protected override bool ShowWithoutActivation => true;

        /// <summary>
        /// 尖角指向的屏幕点；设置后气泡随之移动
        /// </summary>
        public new Point Location
        {
            get { return anchor; }
            set
            {
                anchor = value;
                // The form's top edge goes half its height above the anchor, so the tail tip at
                // (0, h/2) lands on the anchor. The height must already be final, which is why
                // ShowAt sets Size before Location.
                base.Location = new Point(value.X, value.Y - Height / 2);
            }
        }

        /// <summary>
        /// 在屏幕点 (x, y) 显示气泡，标题为空时只显示正文
        /// </summary>
        public void ShowAt(int x, int y, string title, string text, BalloonTipIconType iconType, BalloonTipExtendDirection direction)
        {
            this.title = title ?? "";
            this.text = text ?? "";

            Size textSize = TextRenderer.MeasureText(this.text, Font, new Size(MaxTextWidth, int.MaxValue), TextFormatFlags.WordBreak);
            Size titleSize = this.title.Length > 0 ? TextRenderer.MeasureText(this.title, titleFont) : Size.Empty;
            int contentWidth = System.Math.Max(textSize.Width, titleSize.Width);
            // Example: a title 15 high and text 30 high give 15 + 4 + 30 = 49. Without a title the
            // 4-pixel gap is dropped.
            int contentHeight = titleSize.Height + (titleSize.Height > 0 ? 4 : 0) + textSize.Height;
            // Example: text 120 wide and 13 high gives a width of 10 + 120 + 20 = 150 and a height
            // of max(13, 16) + 20 = 36.
            Size = new Size(TailWidth + contentWidth + Pad * 2, System.Math.Max(contentHeight, 16) + Pad * 2);
            Region = new Region(BalloonPath(Width, Height));
            Location = new Point(x, y);
            if (!Visible)
            {
                Show();
            }
            // Forces a repaint when the balloon was already visible and only its content changed.
            Invalidate();
        }

        /// <summary>
        /// 矩形主体加左侧垂直居中的三角尖角
        /// </summary>
        private GraphicsPath BalloonPath(int w, int h)
        {
            int mid = h / 2;
            // Points run clockwise around the body from its top-left, then out to the tail tip at
            // (0, mid) and back.
            Point[] points = { new Point(TailWidth, 0), new Point(w, 0), new Point(w, h), new Point(TailWidth, h),
                               new Point(TailWidth, mid + TailHalfHeight), new Point(0, mid), new Point(TailWidth, mid - TailHalfHeight) };
            GraphicsPath path = new GraphicsPath();
            path.AddPolygon(points);
            return path;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // A path one pixel smaller keeps the right and bottom border lines inside the clipped
            // region, so they stay visible.
            using (GraphicsPath border = BalloonPath(Width - 1, Height - 1))
            {
                e.Graphics.DrawPath(Pens.Gray, border);
            }
            int x = TailWidth + Pad;
            int y = Pad;
            if (title.Length > 0)
            {
                TextRenderer.DrawText(e.Graphics, title, titleFont, new Point(x, y), ForeColor);
                y += TextRenderer.MeasureText(title, titleFont).Height + 4;
            }
            // Wraps at MaxTextWidth, the same width used when measuring in ShowAt, so the drawn
            // text fits the computed size.
            TextRenderer.DrawText(e.Graphics, text, Font, new Rectangle(x, y, MaxTextWidth, Height - y), ForeColor, TextFormatFlags.WordBreak);
        }
    }
}
