/*
 * Holds the editor's default font settings. Builds a Typeface from a font name and a face index
 * into that family's FamilyTypefaces, and compares typefaces by family name and face properties.
 * Also keeps one shared formula-mode switch.
 */
using System.Windows;
using System.Windows.Media;

namespace FormulaTextEditor.Data
{
    /// <summary>
    /// 默认字体与字体工具
    /// </summary>
    public class FontUtil
    {
        public static FontFamily DefaultFontFamily { get; } = new FontFamily("Microsoft YaHei");

        public static double DefaultFontSize { get; } = 14;

        /// <summary>
        /// 行间距
        /// </summary>
        public static double DefaultLineGap { get; } = 2;

        /// <summary>
        /// 按字体名与字体样式序号（字体族 FamilyTypefaces 中的序号）创建字体；序号越界时用第一个样式
        /// </summary>
        public static Typeface CreateTypeface(string fontName, int fontStyleIndex)
        {
            // A null or empty name gives the default family. The index selects one of the family's
            // listed faces; e.g. 5 in a family with 3 faces falls back to face 0.
            FontFamily fontFamily = string.IsNullOrEmpty(fontName) ? DefaultFontFamily : new FontFamily(fontName);
            var typefaces = fontFamily.FamilyTypefaces;
            // A family with no listed faces yields a plain normal face and ignores the index.
            if (typefaces.Count == 0)
            {
                return new Typeface(fontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            }
            if (fontStyleIndex < 0 || fontStyleIndex >= typefaces.Count)
            {
                fontStyleIndex = 0;
            }
            FamilyTypeface familyTypeface = typefaces[fontStyleIndex];
            return new Typeface(fontFamily, familyTypeface.Style, familyTypeface.Weight, familyTypeface.Stretch);
        }

        /// <summary>
        /// 字体族、样式、粗细与拉伸都相同时视为同一字体；两个都为 null 时也相同
        /// </summary>
        public static bool TypeFaceEquals(Typeface typeface1, Typeface typeface2)
        {
            if (typeface1 == null || typeface2 == null)
            {
                return typeface1 == typeface2;
            }
            // Families compare by their Source string, so two FontFamily objects for the same name
            // count as equal.
            return typeface1.FontFamily.Source == typeface2.FontFamily.Source && typeface1.Style == typeface2.Style
                && typeface1.Weight == typeface2.Weight && typeface1.Stretch == typeface2.Stretch;
        }
    }

    /// <summary>
    /// 公式模式：打开时编辑节点文字会联想 LaTeX 公式
    /// </summary>
    public class FormulaConfiger
    {
        /// <summary>
        /// Created once when the class loads; GetInstance always returns this same object.
        /// </summary>
        private static readonly FormulaConfiger instance = new FormulaConfiger();

        public static FormulaConfiger GetInstance()
        {
            return instance;
        }

        public bool FormulaMode { get; set; }

        public void InitFormulaMode(bool open)
        {
            FormulaMode = open;
        }
    }
}
