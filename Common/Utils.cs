/*
 * Gathers static helpers for the data root folder, local time stamps and their comparison,
 * main-thread detection, opening a file, and colour, brush and hex string conversion.
 * RecordMainThreadId has to run before IsMainThread is trusted, because until then mainThreadId is
 * 0 and the check compares against that. The RGBA helpers go through ColorUtil and
 * System.Drawing.Color, while the ARGB helpers use WPF's ColorConverter and Color.ToString.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Media;

namespace Common
{
    /// <summary>
    /// 公共工具：时间戳、根目录、主线程判断、颜色与画刷的字符串转换
    /// RGBA 字符串形如 "#RRGGBBAA"（节点、导图保存的颜色），ARGB 字符串形如 "#AARRGGBB"（文字属性中的颜色）
    /// </summary>
    public static class Utils
    {
        private static int mainThreadId;

        /// <summary>
        /// 数据根目录 %APPDATA%\MindNetAPP\MindNet\1.0.0.0\，以分隔符结尾
        /// </summary>
        public static string GetRootFolder()
        {
            // CreateDirectory does nothing when the folder already exists, so every call can
            // create it on demand; the trailing separator lets callers append a file name
            // directly.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MindNetAPP", "MindNet", "1.0.0.0") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(root);
            return root;
        }

        /// <summary>
        /// 当前本地时间 "yyyy-MM-dd HH:mm:ss"
        /// </summary>
        public static string GetCurrentTimeStamp()
        {
            // Every field has a fixed width and HH is 24-hour, so these strings sort as text in
            // the same order as in time.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// 比较两个时间字符串：first 较晚返回正数，相同返回 0，较早返回负数；空或无法解析的时间视为最早
        /// </summary>
        public static int CompareDateTime(string first, string second)
        {
            DateTime t1, t2;
            // The TryParse results are ignored and a failed parse leaves DateTime.MinValue, so two
            // empty or unparsable strings compare as equal (0).
            DateTime.TryParse(first, out t1);
            DateTime.TryParse(second, out t2);
            return DateTime.Compare(t1, t2);
        }

        /// <summary>
        /// 记录主线程（App 构造时调用）
        /// </summary>
        public static void RecordMainThreadId()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        public static bool IsMainThread()
        {
            return Thread.CurrentThread.ManagedThreadId == mainThreadId;
        }

        /// <summary>
        /// 用系统默认程序打开文件
        /// </summary>
        public static void OpenFile(string filePath)
        {
            Process.Start(filePath);
        }

        /// <summary>
        /// "#RRGGBBAA" 转颜色
        /// </summary>
        public static Color ColorFromString(string rgba)
        {
            var c = ColorUtil.RGBAHexToColor(rgba);
            // The parsed channels, alpha included, are copied into a System.Windows.Media.Color.
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        /// <summary>
        /// 颜色转 "#RRGGBBAA"
        /// </summary>
        public static string ColorToString(Color color)
        {
            // The WPF colour is rebuilt as a System.Drawing.Color because that is the type passed
            // to ColorUtil.ColorToRGBAHex.
            return ColorUtil.ColorToRGBAHex(System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B));
        }

        /// <summary>
        /// "#RRGGBBAA" 转画刷；空字符串返回 null（表示未设置颜色）
        /// </summary>
        public static SolidColorBrush ColorBrushFromRGBAString(string rgba)
        {
            // Only null or empty counts as unset; any other string goes on to ColorFromString.
            return string.IsNullOrEmpty(rgba) ? null : new SolidColorBrush(ColorFromString(rgba));
        }

        public static string ColorBrushToRGBAString(SolidColorBrush brush)
        {
            return ColorToString(brush.Color);
        }

        /// <summary>
        /// "#AARRGGBB" 转画刷
        /// </summary>
        public static SolidColorBrush ColorBrushFromARGBString(string argb)
        {
            // ColorConverter also accepts named colours and shorter hex forms; a form without an
            // alpha pair gives full opacity.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(argb));
        }

        public static string ColorBrushToARGBString(SolidColorBrush brush)
        {
            // Color.ToString gives "#AARRGGBB", so the output can be read back by
            // ColorBrushFromARGBString.
            return brush.Color.ToString();
        }

        /// <summary>
        /// 画刷转 "#AARRGGBB"
        /// </summary>
        public static string BrushToString(Brush brush)
        {
            // Only a SolidColorBrush formats as a colour string here; other brush types format
            // differently.
            return brush.ToString();
        }
    }
}
