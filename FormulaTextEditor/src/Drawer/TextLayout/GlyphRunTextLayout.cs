/*
 * Lays out editor text into lines and maps between caret positions and coordinates. Layout inserts
 * any IME composition text at the insertion point, so positions exist both as original offsets and
 * display offsets, converted by ToDisplay and ToOriginal. Each formula or table block takes one
 * position; other characters get a face, size and width, BreakLines wraps them, and each line gets
 * TextBlock runs and editor blocks, a baseline and a height. GlyphRunLine answers caret x and hit
 * tests, and TextPlace moves a caret across lines through the layout.
 */
using FormulaCommons;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace FormulaTextEditor.Drawer.TextLayout
{
    /// <summary>
    /// 排版后的一行。位置均为显示位置（输入法组字文字插在插入点处）
    /// </summary>
    public class GlyphRunLine
    {
        /// <summary>
        /// 行首相对内容左边的偏移（对齐方式决定）
        /// </summary>
        public double X { get; set; }

        public double Y { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        /// <summary>
        /// 基线到行顶的距离
        /// </summary>
        public double BaseLine { get; set; }

        /// <summary>
        /// Display position of the line's first character.
        /// </summary>
        public int Location { get; set; }

        /// <summary>
        /// 字符数，含行尾的换行符
        /// </summary>
        public int Length { get; set; }

        /// <summary>
        /// True only for lines ended by a hard newline; soft-wrapped lines and the final line are
        /// false.
        /// </summary>
        public bool EndsWithNewLine { get; set; }

        public List<BlockBase> Blocks { get; } = new List<BlockBase>();

        /// <summary>
        /// 各块在显示文本中的起点（公式、表格块的 Location 是原文位置）
        /// </summary>
        public List<int> BlockStarts { get; } = new List<int>();

        /// <summary>
        /// 行内最后一个光标位置（换行符之前）
        /// </summary>
        public int TextEnd
        {
            get
            {
                // E.g. Location 10 and Length 6 ending in a newline give 15, the position just
                // before the newline.
                return Location + Length - (EndsWithNewLine ? 1 : 0);
            }
        }

        /// <summary>
        /// 显示位置处光标的横坐标（相对内容左边）
        /// </summary>
        public double GetX(int location)
        {
            // A text block covers its start through its end inclusive, so the boundary between two
            // text blocks resolves to the earlier one. A formula or table takes one position: its
            // start maps to its left edge and start + 1 to its right edge.
            for (int i = 0; i < Blocks.Count; i++)
            {
                int start = BlockStarts[i];
                if (Blocks[i] is TextBlock textBlock)
                {
                    if (location >= start && location <= start + textBlock.Length)
                    {
                        double x = textBlock.X;
                        for (int j = 0; j < location - start; j++)
                        {
                            x += textBlock.m_advanceWidths[j];
                        }
                        return x;
                    }
                }
                else if (location == start)
                {
                    return Blocks[i].X;
                }
                else if (location == start + 1)
                {
                    return Blocks[i].X + Blocks[i].Width;
                }
            }
            return location <= Location ? X : X + Width;
        }

        /// <summary>
        /// 横坐标处最近的光标位置
        /// </summary>
        public int GetLocation(double x)
        {
            // Each glyph is split at its midpoint; with two 10-wide glyphs, an x 4 past the
            // block's X gives start and 6 past it gives start + 1.
            for (int i = 0; i < Blocks.Count; i++)
            {
                int start = BlockStarts[i];
                if (Blocks[i] is TextBlock textBlock)
                {
                    double cx = textBlock.X;
                    for (int j = 0; j < textBlock.Length; j++)
                    {
                        double w = textBlock.m_advanceWidths[j];
                        if (x < cx + w / 2)
                        {
                            return start + j;
                        }
                        cx += w;
                    }
                }
                else if (x < Blocks[i].X + Blocks[i].Width / 2)
                {
                    return start;
                }
            }
            return TextEnd;
        }
    }

    /// <summary>
    /// 文本排版：按宽度折行，按字体、属性与链接范围分块，计算每行的位置与基线
    /// </summary>
    public class GlyphRunTextLayout
    {
        /// <summary>
        /// Caps a text run so that one GlyphRun never holds more glyphs than this.
        /// </summary>
        private const int MaxGlyphsInBlock = 512;

        public List<GlyphRunLine> GlyphRunLines { get; } = new List<GlyphRunLine>();

        public double Width { get; private set; }

        public double Height { get; private set; }

        /// <summary>
        /// 输入法组字文字的插入点与长度（原文位置）
        /// </summary>
        public int InsertLocation { get; private set; }

        public int IMELength { get; private set; }

        public int ToDisplay(int location)
        {
            // E.g. with InsertLocation 5 and IMELength 3, original 5 becomes display 8 and 4 stays
            // 4.
            return IMELength > 0 && location >= InsertLocation ? location + IMELength : location;
        }

        public int ToOriginal(int location)
        {
            // Positions inside the composition collapse to the insertion point; with the same
            // numbers, display 6 gives 5 and display 9 gives 6.
            if (IMELength > 0 && location >= InsertLocation)
            {
                return location < InsertLocation + IMELength ? InsertLocation : location - IMELength;
            }
            return location;
        }

        /// <summary>
        /// 显示位置所在的行：起点不大于该位置的最后一行
        /// </summary>
        public GlyphRunLine GetLine(int location)
        {
            // Lines are in ascending order, so the last match wins. A position before the first
            // line gives the first line, and no lines gives null. At a soft wrap the shared
            // position belongs to the next line.
            GlyphRunLine result = GlyphRunLines.FirstOrDefault();
            foreach (GlyphRunLine line in GlyphRunLines)
            {
                if (line.Location <= location)
                {
                    result = line;
                }
            }
            return result;
        }

        /// <summary>
        /// 原文位置处光标的矩形（相对内容左上角）
        /// </summary>
        public Rect GetCaretRect(int location)
        {
            int display = ToDisplay(location);
            GlyphRunLine line = GetLine(display);
            if (line == null)
            {
                // With no lines the caret is a full-height line at the origin.
                return new Rect(0, 0, 0, Height);
            }
            return new Rect(line.GetX(display), line.Y, 0, line.Height);
        }

        /// <summary>
        /// 点（相对内容左上角）处最近的原文位置
        /// </summary>
        public int GetLocationByPoint(Point point)
        {
            // Points in the gap below a line go to the next line, and points below all lines go to
            // the last one.
            GlyphRunLine line = GlyphRunLines.FirstOrDefault(l => point.Y < l.Y + l.Height) ?? GlyphRunLines.LastOrDefault();
            if (line == null)
            {
                return 0;
            }
            return ToOriginal(line.GetLocation(point.X));
        }

        /// <summary>
        /// 原文范围 [start, end) 在各行的矩形；选中了行尾换行符时多画一点宽度
        /// </summary>
        public List<Rect> GetRangeRects(int start, int end)
        {
            List<Rect> rects = new List<Rect>();
            int ds = ToDisplay(start);
            int de = ToDisplay(end);
            foreach (GlyphRunLine line in GlyphRunLines)
            {
                int s = Math.Max(ds, line.Location);
                int e = Math.Min(de, line.TextEnd);
                // The newline case keeps lines with only a newline; e.g. a line at 10 holding just
                // a newline, selected from 5 to 12, gives s = e = 10 and a rect Height/3 wide.
                bool coverNewLine = line.EndsWithNewLine && ds <= line.TextEnd && de > line.TextEnd;
                if (s < e || (coverNewLine && s <= e))
                {
                    double x1 = line.GetX(s);
                    double x2 = line.GetX(e) + (coverNewLine ? line.Height / 3 : 0);
                    rects.Add(new Rect(x1, line.Y, x2 - x1, line.Height));
                }
            }
            return rects;
        }

        /// <summary>
        /// 排版：maxWidth 为折行宽度。英文单词不从中间折断（单词本身超过行宽时除外）
        /// </summary>
        public void Layout(GlyphFormulaText text, GlyphRunTextDrawer drawer, double maxWidth)
        {
            GlyphRunLines.Clear();
            string original = text.Text ?? "";
            string ime = text.IMEText ?? "";
            // Clamped to the text's length, which Insert below requires.
            InsertLocation = Math.Max(0, Math.Min(text.InsertLocation, original.Length));
            IMELength = ime.Length;
            string display = IMELength > 0 ? original.Insert(InsertLocation, ime) : original;
            int count = display.Length;

            // Keyed by original position; a later block at the same position replaces an earlier
            // one, and tables come after formulas. Each block is sized here, before the character
            // loop reads its Width.
            Dictionary<int, EditorBlock> editorBlocks = new Dictionary<int, EditorBlock>();
            foreach (FormulaBlock block in text.Formulas ?? new List<FormulaBlock>())
            {
                block.GetFormulaSize(0);
                editorBlocks[block.Location] = block;
            }
            foreach (TableBlock block in text.TableBlocks ?? new List<TableBlock>())
            {
                block.GetTableSize();
                editorBlocks[block.Location] = block;
            }

            // Blocks also break where any styling or link range starts or ends.
            HashSet<int> boundaries = new HashSet<int> { InsertLocation, InsertLocation + IMELength };
            IEnumerable<Range> ranges = (text.TextAttributeInfos ?? new List<TextAttributeInfo>()).Select(i => i.Range)
                .Concat((text.FgColorInfos ?? new List<FgColorInfo>()).Select(i => i.Range))
                .Concat((text.BgColorInfos ?? new List<BgColorInfo>()).Select(i => i.Range))
                .Concat((text.MarkLineInfos ?? new List<MarkLineInfo>()).Select(i => i.Range))
                .Concat((text.LinkInfos ?? new List<LinkInfo>()).Select(i => i.LinkRange));
            // Range ends are original positions, converted to display indexes. Together with the
            // composition's start and end they split runs, so IME text never shares a run with its
            // neighbours.
            foreach (Range range in ranges.Where(r => r != null))
            {
                boundaries.Add(ToDisplay(range.Start));
                boundaries.Add(ToDisplay(range.End));
            }

            // Parallel arrays by display index. Newlines and block positions keep a null face and
            // glyph and a size of 0, and a newline also keeps width 0.
            GlyphTypeface[] typefaces = new GlyphTypeface[count];
            GlyphRunTextDrawer.GlyphInfo[] glyphs = new GlyphRunTextDrawer.GlyphInfo[count];
            double[] sizes = new double[count];
            double[] widths = new double[count];
            EditorBlock[] blocks = new EditorBlock[count];
            for (int i = 0; i < count; i++)
            {
                char c = display[i];
                bool isIME = IMELength > 0 && i >= InsertLocation && i < InsertLocation + IMELength;
                int location = ToOriginal(i);
                EditorBlock editorBlock;
                // Composition characters skip this check because ToOriginal maps them onto the
                // insertion point, which may hold a block.
                if (!isIME && editorBlocks.TryGetValue(location, out editorBlock))
                {
                    blocks[i] = editorBlock;
                    widths[i] = editorBlock.Width;
                    continue;
                }
                if (c == '\n')
                {
                    continue;
                }
                // Composition text takes the font of the character before it.
                TextAttributeInfo attribute = text.TextAttributeInfos?.Find(a => a != null && a.Range.ContainLocation(isIME ? location - 1 : location));
                // A positive attribute size overrides the text's font size.
                sizes[i] = attribute != null && attribute.FSize > 0 ? attribute.FSize : text.FontSize;
                GlyphTypeface preferred = attribute == null ? drawer.GlyphTypeface : drawer.GetGlyphTypeface(attribute.FName, attribute.IsBold, attribute.IsItalic);
                typefaces[i] = drawer.GetGlyphTypefaceForChar(preferred, c);
                glyphs[i] = drawer.GetGlyphInfo(typefaces[i], c);
                widths[i] = glyphs[i].Width * sizes[i];
            }

            List<Tuple<int, int, bool>> lineRanges = BreakLines(display, blocks, widths, maxWidth);

            double y = 0;
            double totalWidth = 0;
            foreach (var lineRange in lineRanges)
            {
                GlyphRunLine line = new GlyphRunLine { Location = lineRange.Item1, Length = lineRange.Item2 - lineRange.Item1, EndsWithNewLine = lineRange.Item3 };
                double x = 0;
                TextBlock current = null;
                // Stops at TextEnd, so the newline gets no block.
                for (int i = line.Location; i < line.TextEnd; i++)
                {
                    BlockBase block;
                    if (blocks[i] != null)
                    {
                        block = blocks[i];
                        current = null;
                    }
                    else
                    {
                        // A new run starts at the first text of a line or after a block, on any
                        // face or size change, at any boundary, and at MaxGlyphsInBlock.
                        if (current == null || current.Typeface != typefaces[i] || current.FontSize != sizes[i] || boundaries.Contains(i) || current.Length >= MaxGlyphsInBlock)
                        {
                            current = new TextBlock(typefaces[i], i, sizes[i]);
                            AddBlock(line, current, i, x, text.LinkInfos);
                        }
                        current.SetGlyphInfo(glyphs[i], i - current.Location, sizes[i]);
                        x += widths[i];
                        continue;
                    }
                    AddBlock(line, block, i, x, text.LinkInfos);
                    x += widths[i];
                }
                line.Width = x;

                double ascent = 0;
                double descent = 0;
                foreach (BlockBase block in line.Blocks)
                {
                    // double.MinValue marks a block without a baseline, whose whole height counts
                    // above it. Other blocks add their ascent and descent, and each side keeps its
                    // maximum.
                    double baseline = block.getBaseLine();
                    if (baseline == double.MinValue)
                    {
                        ascent = Math.Max(ascent, block.Height);
                    }
                    else
                    {
                        ascent = Math.Max(ascent, baseline);
                        descent = Math.Max(descent, block.getBaseLineBottom());
                    }
                }
                // A line without text keeps the height of the editor's own font.
                if (!line.Blocks.Any(b => b is TextBlock))
                {
                    // E.g. an empty line gets the drawer's baseline times the font size above and
                    // the rest of its line height below.
                    ascent = Math.Max(ascent, drawer.GetBaseline(text.FontSize));
                    descent = Math.Max(descent, drawer.GetLineHeight(text.FontSize) - drawer.GetBaseline(text.FontSize));
                }
                line.BaseLine = ascent;
                line.Height = ascent + descent;
                line.Y = y;
                y += line.Height + drawer.LineGap;
                totalWidth = Math.Max(totalWidth, line.Width);
                GlyphRunLines.Add(line);
            }

            Width = totalWidth;
            // The gap after the last line is dropped. BreakLines always returns at least one line.
            Height = Math.Max(0, y - drawer.LineGap);
            foreach (GlyphRunLine line in GlyphRunLines)
            {
                // Lines are aligned within the widest line, not within maxWidth.
                switch (text.Alignment)
                {
                    case TextAlignment.Center:
                        line.X = (Width - line.Width) / 2;
                        break;
                    case TextAlignment.Right:
                        line.X = Width - line.Width;
                        break;
                    default:
                        line.X = 0;
                        break;
                }
            }
            text.TotalWidth = Width;
            text.TotalHeight = Height;
        }

        private void AddBlock(GlyphRunLine line, BlockBase block, int start, double x, List<LinkInfo> linkInfos)
        {
            block.Line = line;
            block.SetXPositioninLine(x);
            // Link state comes from the block's first character only, and composition text is
            // never a link.
            LinkInfo link = linkInfos?.Find(l => l.LinkRange.ContainLocation(ToOriginal(start)));
            block.isLink = link != null && !(IMELength > 0 && start >= InsertLocation && start < InsertLocation + IMELength);
            block.LinkLoss = link != null && link.Lost;
            line.Blocks.Add(block);
            line.BlockStarts.Add(start);
        }

        /// <summary>
        /// 英文单词中的字符（字母、数字，中日韩文字除外）：折行与双击选词不从单词中间分开
        /// </summary>
        internal static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) && c < '\u2E80';
        }

        /// <summary>
        /// 折行，返回各行的 [起点, 终点) 以及是否以换行符结束
        /// </summary>
        private static List<Tuple<int, int, bool>> BreakLines(string display, EditorBlock[] blocks, double[] widths, double maxWidth)
        {
            // E.g. with 10-wide characters and maxWidth 70, in "hello world" the space sets
            // lastBreak to 6. 'o' at 7 would reach 80, so [0, 6) is closed and "world" starts the
            // next line.
            List<Tuple<int, int, bool>> lines = new List<Tuple<int, int, bool>>();
            int lineStart = 0;
            int lastBreak = -1;
            double width = 0;
            for (int i = 0; i < display.Length; i++)
            {
                // A newline outside a block always ends its line and belongs to that line.
                if (blocks[i] == null && display[i] == '\n')
                {
                    lines.Add(Tuple.Create(lineStart, i + 1, true));
                    lineStart = i + 1;
                    lastBreak = -1;
                    width = 0;
                    continue;
                }
                bool wordChar = blocks[i] == null && IsWordChar(display[i]);
                // A space never forces a break, so trailing spaces may hang past maxWidth. i >
                // lineStart keeps at least one item per line, so an over-wide item stands alone.
                if (width + widths[i] > maxWidth && i > lineStart && !(blocks[i] == null && display[i] == ' '))
                {
                    // Inside a word the break moves back to just after the last non-word item. A
                    // word with no earlier break on its line is split at i.
                    int breakAt = wordChar && lastBreak > lineStart ? lastBreak : i;
                    lines.Add(Tuple.Create(lineStart, breakAt, false));
                    width = 0;
                    for (int j = breakAt; j < i; j++)
                    {
                        width += widths[j];
                    }
                    lineStart = breakAt;
                    lastBreak = -1;
                }
                width += widths[i];
                if (!wordChar)
                {
                    // Blocks and non-word characters allow a break right after them.
                    lastBreak = i + 1;
                }
            }
            // Always added, so empty text or text ending in a newline yields a final empty line.
            lines.Add(Tuple.Create(lineStart, display.Length, false));
            return lines;
        }
    }

    /// <summary>
    /// 光标位置（原文位置）
    /// </summary>
    public class TextPlace
    {
        private readonly List<GlyphRunLine> lines;
        private readonly GlyphRunTextLayout layout;

        public TextPlace(List<GlyphRunLine> lines, GlyphRunTextLayout layout)
        {
            this.lines = lines;
            this.layout = layout;
        }

        public int Location { get; set; }

        /// <summary>
        /// 光标前的字符数
        /// </summary>
        public int LocationCount()
        {
            // Locations are original character offsets, so the count before the caret equals
            // Location.
            return Location;
        }

        public Rect GetCaretRect()
        {
            return layout.GetCaretRect(Location);
        }

        /// <summary>
        /// 上一行（lineOffset 为 -1）或下一行中横坐标 x 处的位置；没有该行时返回 -1
        /// </summary>
        public int GetVerticalLocation(int lineOffset, double x)
        {
            // An offset of -1 moves one line up and +1 one line down; -1 is returned past either
            // end.
            int index = lines.IndexOf(layout.GetLine(layout.ToDisplay(Location))) + lineOffset;
            if (index < 0 || index >= lines.Count)
            {
                return -1;
            }
            return layout.ToOriginal(lines[index].GetLocation(x));
        }

        public int GetLineStart()
        {
            GlyphRunLine line = layout.GetLine(layout.ToDisplay(Location));
            return line == null ? 0 : layout.ToOriginal(line.Location);
        }

        public int GetLineEnd()
        {
            GlyphRunLine line = layout.GetLine(layout.ToDisplay(Location));
            // TextEnd excludes the newline, so the end stays on this line; an empty layout gives
            // 0.
            return line == null ? 0 : layout.ToOriginal(line.TextEnd);
        }
    }
}
