/*
 * Measures and draws text with GlyphRun for one base typeface. Create resolves its GlyphTypeface
 * through a static cache and returns null when there is none. Attribute faces come from
 * GetGlyphTypeface(string, bool, bool), and GetGlyphTypefaceForChar then picks a face that maps
 * each character. GetGlyphInfo reads the glyph index and em advance, and DrawGlyphs paints a run
 * whose advances the caller has already scaled by font size.
 */
using FormulaTextEditor.Data;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace FormulaTextEditor.Drawer
{
    /// <summary>
    /// 一种字体的文字测量与绘制（GlyphRun）。字体中没有的字符改用后备字体
    /// </summary>
    public class GlyphRunTextDrawer
    {
        /// <summary>
        /// 一个字符的字形：宽高为 em 单位，乘以字号得到实际大小
        /// </summary>
        public class GlyphInfo
        {
            /// <summary>
            /// Glyph index in the face it was read from; it is 0 when the character is not mapped.
            /// </summary>
            public ushort Index { get; set; }

            /// <summary>
            /// Advance in em units; a tab carries four space advances.
            /// </summary>
            public double Width { get; set; }

            public double Height { get; set; }

            public char Character { get; set; }
        }

        /// <summary>
        /// Tried in this order only when neither the preferred face nor the base face maps a
        /// character.
        /// </summary>
        private static readonly string[] FallbackFamilies = { "Microsoft YaHei", "SimSun", "Segoe UI Symbol" };
        /// <summary>
        /// Shared by all drawers and keyed by family, style, weight and stretch. Failed lookups are
        /// stored as null and are not retried.
        /// </summary>
        private static readonly Dictionary<string, GlyphTypeface> glyphTypefaces = new Dictionary<string, GlyphTypeface>();

        public Typeface Typeface { get; private set; }

        public GlyphTypeface GlyphTypeface { get; private set; }

        public string FontName
        {
            get
            {
                return Typeface.FontFamily.Source;
            }
        }

        /// <summary>
        /// 字体族 FamilyTypefaces 中的样式序号
        /// </summary>
        public int FontStyleIndex { get; private set; }

        public double LineGap { get; private set; }

        public bool IsBold
        {
            get
            {
                // Weights from SemiBold (600) upward count as bold.
                return Typeface.Weight.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight();
            }
        }

        public bool IsItalic
        {
            get
            {
                // Oblique also counts as italic.
                return Typeface.Style != FontStyles.Normal;
            }
        }

        private GlyphRunTextDrawer()
        {
        }

        /// <summary>
        /// 字体不可用（取不到字形）时返回 null
        /// </summary>
        public static GlyphRunTextDrawer Create(Typeface typeface, int fontStyleIndex, double lineGap)
        {
            // A null typeface and a font without a usable GlyphTypeface both give null.
            GlyphTypeface glyphTypeface = typeface == null ? null : GetGlyphTypeface(typeface);
            if (glyphTypeface == null)
            {
                return null;
            }
            return new GlyphRunTextDrawer { Typeface = typeface, GlyphTypeface = glyphTypeface, FontStyleIndex = fontStyleIndex, LineGap = lineGap };
        }

        public static GlyphRunTextDrawer Create(string fontName, int fontStyleIndex, double lineGap)
        {
            return Create(FontUtil.CreateTypeface(fontName, fontStyleIndex), fontStyleIndex, lineGap);
        }

        private static GlyphTypeface GetGlyphTypeface(Typeface typeface)
        {
            string key = typeface.FontFamily.Source + "|" + typeface.Style + "|" + typeface.Weight + "|" + typeface.Stretch;
            GlyphTypeface glyphTypeface;
            if (!glyphTypefaces.TryGetValue(key, out glyphTypeface))
            {
                if (typeface.TryGetGlyphTypeface(out glyphTypeface))
                {
                    // A face the family lacks (e.g. bold of a regular-only font) is simulated.
                    StyleSimulations simulations = (typeface.IsBoldSimulated ? StyleSimulations.BoldSimulation : StyleSimulations.None)
                        | (typeface.IsObliqueSimulated ? StyleSimulations.ItalicSimulation : StyleSimulations.None);
                    // The face is rebuilt from the same font file with the simulations, so the
                    // cached face renders the synthetic bold or slant.
                    if (simulations != StyleSimulations.None)
                    {
                        glyphTypeface = new GlyphTypeface(glyphTypeface.FontUri, simulations);
                    }
                }
                glyphTypefaces[key] = glyphTypeface;
            }
            return glyphTypeface;
        }

        /// <summary>
        /// 一段文字的字形：字体名为空时用本绘制器的字体；粗体、斜体叠加在本字体的样式上
        /// </summary>
        public GlyphTypeface GetGlyphTypeface(string fontName, bool bold, bool italic)
        {
            FontFamily family = string.IsNullOrEmpty(fontName) ? Typeface.FontFamily : new FontFamily(fontName);
            // Bold or italic from the drawer's own face always stays on; e.g. a bold drawer asked
            // for (null, false, true) gets its family in bold italic. Without a bold request the
            // drawer's exact weight is kept.
            Typeface typeface = new Typeface(family, italic || IsItalic ? FontStyles.Italic : FontStyles.Normal,
                bold || IsBold ? FontWeights.Bold : Typeface.Weight, Typeface.Stretch);
            // An unavailable family falls back to the drawer's base face.
            return GetGlyphTypeface(typeface) ?? GlyphTypeface;
        }

        /// <summary>
        /// 含有该字符的字形：优先 preferred，其次本字体，再其次后备字体
        /// </summary>
        public GlyphTypeface GetGlyphTypefaceForChar(GlyphTypeface preferred, char c)
        {
            // A tab is always accepted by the preferred face because GetGlyphInfo draws it as
            // spaces.
            if (c == '\t' || preferred.CharacterToGlyphMap.ContainsKey(c))
            {
                return preferred;
            }
            if (GlyphTypeface.CharacterToGlyphMap.ContainsKey(c))
            {
                return GlyphTypeface;
            }
            foreach (string name in FallbackFamilies)
            {
                // Fallback faces use the drawer's style, weight and stretch, not those of
                // preferred.
                GlyphTypeface fallback = GetGlyphTypeface(new Typeface(new FontFamily(name), Typeface.Style, Typeface.Weight, Typeface.Stretch));
                if (fallback != null && fallback.CharacterToGlyphMap.ContainsKey(c))
                {
                    return fallback;
                }
            }
            // No face maps the character, so GetGlyphInfo will give glyph 0 of preferred.
            return preferred;
        }

        /// <summary>
        /// 制表符按四个空格宽；字体中没有的字符用缺字字形（0）
        /// </summary>
        public GlyphInfo GetGlyphInfo(GlyphTypeface glyphTypeface, char c)
        {
            ushort index;
            double scale = 1;
            if (c == '\t')
            {
                // When a lookup fails the index stays 0 and the advance of glyph 0 is used.
                glyphTypeface.CharacterToGlyphMap.TryGetValue(' ', out index);
                scale = 4;
            }
            else
            {
                glyphTypeface.CharacterToGlyphMap.TryGetValue(c, out index);
            }
            return new GlyphInfo
            {
                Index = index,
                Width = glyphTypeface.AdvanceWidths[index] * scale,
                Height = glyphTypeface.Height,
                Character = c
            };
        }

        /// <summary>
        /// 默认行高（em 单位的字体高度乘字号）
        /// </summary>
        public double GetLineHeight(double fontSize)
        {
            return GlyphTypeface.Height * fontSize;
        }

        public double GetBaseline(double fontSize)
        {
            return GlyphTypeface.Baseline * fontSize;
        }

        /// <summary>
        /// 绘制前 count 个字形，baselineOrigin 为第一个字形的基线起点
        /// </summary>
        public static void DrawGlyphs(DrawingContext dc, GlyphTypeface glyphTypeface, double fontSize, ushort[] indexes, double[] advanceWidths,
            int count, Point baselineOrigin, Brush brush, float pixelsPerDip)
        {
            if (count <= 0)
            {
                return;
            }
            // GlyphRun takes whole arrays, so only the first count entries are copied; the source
            // arrays may be longer. Advances go in as given, already multiplied by the font size.
            ushort[] glyphIndexes = new ushort[count];
            double[] widths = new double[count];
            System.Array.Copy(indexes, glyphIndexes, count);
            System.Array.Copy(advanceWidths, widths, count);
            GlyphRun glyphRun = new GlyphRun(glyphTypeface, 0, false, fontSize, pixelsPerDip, glyphIndexes, baselineOrigin, widths,
                null, null, null, null, null, null);
            dc.DrawGlyphRun(brush, glyphRun);
        }
    }
}
