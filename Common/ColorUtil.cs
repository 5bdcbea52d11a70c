/*
 * Converts between Color and "#RRGGBBAA" text, with alpha last.
 */
using System;
using System.Drawing;

namespace Common
{
    /// <summary>
    /// 颜色与 RGBA 十六进制字符串 "#RRGGBBAA" 的转换
    /// </summary>
    public static class ColorUtil
    {
        public static string ColorToRGBAHex(Color color)
        {
            // Alpha goes last, so opaque red gives "#FF0000FF".
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", color.R, color.G, color.B, color.A);
        }

        /// <summary>
        /// 只有 6 位时透明度为 FF
        /// </summary>
        public static Color RGBAHexToColor(string hex)
        {
            // Convert.ToUInt32 throws on non-hex text or on more than eight digits.
            hex = hex.TrimStart('#');
            if (hex.Length == 6) hex += "FF";
            uint v = Convert.ToUInt32(hex, 16);
            // Bits 31–24 are red, 23–16 green, 15–8 blue and 7–0 alpha, reordered into FromArgb's
            // alpha-first arguments. For example, "#FF000080" gives A=128, R=255, G=0, B=0.
            return Color.FromArgb((int)(v & 0xFF), (int)(v >> 24), (int)(v >> 16 & 0xFF), (int)(v >> 8 & 0xFF));
        }
    }
}
