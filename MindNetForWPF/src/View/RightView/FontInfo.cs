using System.Windows.Media;

namespace MindNetForWPF.View.RightView
{
    /// <summary>
    /// 字体信息：字体、字号、字形
    /// </summary>
    public class FontInfo
    {
        public FontFamily Family { get; set; }

        public double Size { get; set; }

        public FamilyTypeface Typeface { get; set; }

        /// <summary>
        /// 字形的文字表示（粗细 + 样式 + 拉伸），不同字体的同一字形得到相同的文字，如 "Bold Italic Normal"
        /// </summary>
        public static string TypefaceToString(FamilyTypeface typeface)
        {
            if (typeface == null)
            {
                return string.Empty;
            }
            return typeface.Weight + " " + typeface.Style + " " + typeface.Stretch;
        }
    }
}
