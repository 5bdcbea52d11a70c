/*
 * Defines the blocks a line layout is built from, plus the input bundle that feeds that layout.
 * BlockBase holds a block's offset inside its line and the half-open character range [Location,
 * End); text, formula and table blocks specialise it. Formula and table blocks each take exactly
 * one character position, with their Location stored on the wrapped visual's Index. The order
 * atoms keep a saved index and write it back to the block when the block is taken out again.
 * TextBlock records scaled advance widths of its glyphs so a width can be kept up to date and an x
 * range can be tested against a glyph. GlyphFormulaText gathers the text, embedded blocks and
 * attribute lists together with the layout they are laid out in.
 */
using Business.BusinessModel;
using FormulaCommons;
using FormulaTextEditor.Visuals;
using MindMath.Controls;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace FormulaTextEditor.Drawer.TextLayout
{
    public class BlockBase
    {
        /// <summary>
        /// Offset of the block from the start of its line, not an absolute coordinate.
        /// </summary>
        private double _x;
        internal bool isLink;
        internal bool LinkLoss;

        /// <summary>
        /// Adds the owning line's X when the block is attached to a line; an unattached block
        /// reports only its own offset.
        /// </summary>
        public double X
        {
            get
            {

                if (Line != null)
                {
                    return Line.X + _x;
                }
                return _x;
            }
        }
        public double Height { get; protected set; }

        public double Width { get; protected set; }

        public virtual int Location { get; set; }
        public virtual int Length { get; set; }

        internal GlyphRunLine Line { get; set; }

        internal virtual void SetXPositioninLine(double x)
        {
            _x = x;
        }

        /// <summary>
        /// End is exclusive, so a block with Location 5 and Length 3 covers positions 5, 6 and 7.
        /// </summary>
        public int End
        {
            get
            {
                return Location + Length;
            }
        }
        public override string ToString()
        {
            return string.Format("{0}:X({1}),Size[{2},{3}],Range[{4},{5})", GetType().Name, (int)X, Width, Height, Location, End);
        }

        /// <summary>
        /// MinValue is the default for blocks without a baseline; subclasses override it.
        /// </summary>
        public virtual double getBaseLine()
        {
            return double.MinValue;
        }

        public virtual double getBaseLineBottom()
        {
            return double.MinValue;
        }
    }

    public class EditorBlock : BlockBase
    {
        public virtual EditorVisual Editor
        {
            get
            {
                return null;
            }

        }
    }

    /// <summary>
    /// Wraps one Formula visual as a single-position block whose location lives on the formula
    /// itself.
    /// </summary>
    public class FormulaBlock : EditorBlock
    {
        /// <summary>
        /// 前端传入的 LaTex 字符串
        /// </summary>
        public string Latex
        {
            get
            {
                return Formula.FormulaString;
            }
        }



        /// <summary>
        /// Reads and writes Formula.Index, so Formula must be assigned before Location is set or
        /// read.
        /// </summary>
        public override int Location
        {
            get
            {
                return Formula.Index;
            }
            set
            {
                Formula.Index = value;
            }
        }

        /// <summary>
        /// Always 1: the formula occupies one position in the text, and assigned values have no
        /// effect.
        /// </summary>
        public override int Length
        {
            get
            {
                return 1;
            }
            set
            {

            }
        }

        public Formula Formula { get; set; }

        public override EditorVisual Editor
        {
            get
            {
                return Formula;
            }

        }
        private FormulaBlock() { }
        /// <summary>
        /// Creates the Formula first, since assigning Location writes through to it.
        /// </summary>
        public FormulaBlock(string latex, int index, double fontSize, MMUndoManager undoManager)
        {
            Formula = new Formula(latex, fontSize, undoManager);
            Location = index;

        }
        /// <summary>
        /// Takes the Location from the Formula's existing Index.
        /// </summary>
        public FormulaBlock(Formula formula)
        {
            Formula = formula;
        }

        public FormulaBlock(FormulaContentInfo info)
        {
            Formula = new Formula(info.Latex, info.FontSize, null);
            Location = info.Index;
        }

        /// <summary>
        /// Invoke runs the measurement synchronously on the formula's dispatcher, building the
        /// formula box first if it has none, and then caches the width, height and baseline on this
        /// block.
        /// </summary>
        public Size GetFormulaSize(double baseLine)
        {
            if (Formula == null)
                return new Size(0, 0);
            Size size = new Size();
            Formula.Dispatcher.Invoke(() =>
            {
                if (Formula.GetRootBox() == null)
                    Formula.GenerateFormulaBox();
                Formula.CalculateFormulaSize();
                size = new Size(Formula.FormulaWidth, Formula.FormulaHeight);
                // The lambda captures the parameter, so the value passed in is replaced by the
                // formula's own baseline before the assignment to BaseLine below.
                baseLine = Formula.GetBaseline();
            });
            Height = size.Height;
            Width = size.Width;
            BaseLine = baseLine;
            return size;
        }

        /// <summary>
        /// Draw the math formula, passing in a drawingContext allows the caller to specify different
        /// </summary>
        /// <param name="drawingContext">If null, use default in the class</param>
        /// <param name="location">The top_left position to render, the formula will be rendered inside rectangle [location, Width, Height]</param>
        public void Render(DrawingContext drawingContext, Point location, Brush foreground, Brush background, bool usingOutContext)
        {
            // The formula background is set to transparent so the layout's own background stays
            // visible behind it.
            Formula.Foregournd = foreground;
            Formula.Background = new SolidColorBrush(Colors.Transparent);
            Formula.Location = location;
            // When usingOutContext is true, the formula renders into the given context; otherwise
            // it uses its own Render.
            if (!usingOutContext)                
                Formula.Render();          
            else            
                Formula.RenderInContext(drawingContext);            
        }

        /// <summary>
        /// The new block shares this block's Formula instance rather than copying it, and the atom
        /// stores the current Location as its Index.
        /// </summary>
        public FormulaOrderAtom CloneToOrderAtom()
        {
            FormulaBlock formulaBlock = new FormulaBlock();
            // Formula is assigned before Location because Location writes into Formula.Index.
            formulaBlock.Formula = Formula;
            formulaBlock.Location = Location;
            formulaBlock.Width = Width;
            formulaBlock.Height = Height;
            FormulaOrderAtom result = new FormulaOrderAtom { FormulaAtom = formulaBlock, Index = this.Location };
            return result;
        }

        /// <summary>
        /// Makes the index relative to IndexOffset: Location 12 with offset 10 gives index 2.
        /// </summary>
        public FormulaContentInfo ConvertToContentInfo(int IndexOffset)
        {
            return new FormulaContentInfo
            {
                Latex = Formula.GetSelectedLatex(),
                Index = Location - IndexOffset,
                FontSize = Formula.Scale
            };
        }

        /// <summary>
        /// Unlike CloneToOrderAtom, this builds a new Formula from the LaTeX string, scale and undo
        /// manager, so later edits to the copy do not touch the original.
        /// </summary>
        public FormulaBlock Clone()
        {
            return new FormulaBlock
            {
                Formula = new Formula(Formula.FormulaString, Formula.Scale, Formula.UndoMG),
                Location = Location,
                Width = Width,
                Height = Height
            };
        }
        double BaseLine = 0;
        public override double getBaseLine()
        {
            return BaseLine;
        }
        /// <summary>
        /// The distance from the baseline down to the bottom edge: height 30 with baseline 22 gives
        /// 8.
        /// </summary>
        public override double getBaseLineBottom()
        {
            return Height - BaseLine;
        }
    }

    /// <summary>
    /// Holds a formula block together with a saved position, so the block can be put back at that
    /// index later.
    /// </summary>
    public class FormulaOrderAtom
    {
        public FormulaBlock FormulaAtom { get; set; }

        /// <summary>
        /// 用Index来存储公式位置，文本片段按照initial清除多余公式后可由index算出
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Writing Location also sets Index on the shared Formula, so the atom's saved value
        /// overrides any position the formula held.
        /// </summary>
        public FormulaBlock GetFormulaAtom()
        {
            FormulaAtom.Location = Index;
            return FormulaAtom;
        }
    }

    public class TableBlock : EditorBlock
    {
        public override EditorVisual Editor
        {
            get
            {
                return Table;
            }

        }

        public VisualTable Table;

        /// <summary>
        /// As in FormulaBlock, Location is stored on Table.Index, so Table must exist before
        /// Location is used.
        /// </summary>
        public override int Location
        {
            get
            {
                return Table.Index;
            }
            set
            {
                Table.Index = value;
            }
        }

        public override int Length
        {
            get
            {
                return 1;
            }
            set
            {

            }
        }

        public TableBlock() { }
        /// <summary>
        /// The index and undo manager are set on the new table before its data is loaded from
        /// tableInfo.
        /// </summary>
        public TableBlock(TableInfo tableInfo, MMUndoManager undoManager)
        {
            Table = new VisualTable();
            Table.Index = tableInfo.loc;
            Table.UndoMG = undoManager;
            Table.InitialDataWithTableInfo(tableInfo);
        }

        /// <summary>
        /// Shares the same VisualTable, copies the cached size and stores the current Location as
        /// the atom's Index.
        /// </summary>
        public TableOrderAtom CloneToOrderAtom()
        {
            TableBlock tableBlock = new TableBlock();
            tableBlock.Table = Table;
            tableBlock.Location = Location;
            tableBlock.Width = Width;
            tableBlock.Height = Height;
            TableOrderAtom result = new TableOrderAtom { TableBlock = tableBlock, Index = this.Location };
            return result;
        }

        public TableInfo ConvertToTableInfo()
        {
            TableInfo info = Table.GetTableInfo();
            return info;
        }


        /// <summary>
        /// Reads the table's size on its dispatcher and caches it as this block's Width and Height;
        /// a null table gives 0 × 0.
        /// </summary>
        public Size GetTableSize()
        {
            if (Table == null)
                return new Size(0, 0);
            Size size = new Size();
            Table.Dispatcher.Invoke(() =>
            {
                size = Table.Size;
            });
            Height = size.Height;
            Width = size.Width;
            return size;
        }

        /// <summary>
        /// Draw the table, passing in a drawingContext allows the caller to specify different
        /// </summary>
        /// <param name="drawingContext">If null, use default in the class</param>
        /// <param name="location">The top_left position to render, the table will be rendered inside rectangle [location, Width, Height]</param>
        public void Render(DrawingContext drawingContext, Point location, Brush foreground, Brush background, bool usingOutContext)
        {
            Table.Foreground = foreground;
            // A null background falls back to transparent.
            if (background != null)
                Table.Background = background;
            else
                Table.Background = Brushes.Transparent;
            Table.Location = location;

            if (!usingOutContext)
                Table.Render();
            else
                Table.RenderInContext(drawingContext);
        }
    }

    public class TableOrderAtom
    {
        public TableBlock TableBlock { get; set; }

        /// <summary>
        /// 用Index来存储表格位置，文本片段按照initial清除多余表格后可由index算出
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Restores the saved index onto the block, which also sets it on the shared table.
        /// </summary>
        public TableBlock GetTableBlock()
        {
            TableBlock.Location = Index;
            return TableBlock;
        }
    }

    public class TextBlock : BlockBase
    {
        /// <summary>
        /// Starts empty with Length 0; Width, Height and Length then grow through SetGlyphInfo.
        /// </summary>
        public TextBlock(GlyphTypeface typeface, int location, double fontSize = 8)
        {
            Typeface = typeface;
            Text = "";
            Location = location;
            FontSize = fontSize;
        }

        internal GlyphTypeface Typeface { get; set; }

        internal Range Range
        {
            get
            {
                return new Range(Location, Length);
            }
        }

        internal string Text { get; set; }

        internal double FontSize { get; set; }

        /// <summary>
        /// Font metrics are fractions of the em size, so multiplying by FontSize gives pixels; with
        /// no typeface, the position falls back to 0 and the thickness helpers fall back to 1.
        /// </summary>
        public double GetStrikeThroughLine()
        {
            double strikethroughbaseline = 0;
            if (Typeface != null)
                strikethroughbaseline = Typeface.StrikethroughPosition * FontSize;
            return strikethroughbaseline;
        }

        public double GetStrikeThroughThickness()
        {
            double strikethroughbaseline = 1;
            if (Typeface != null)
                strikethroughbaseline = Typeface.StrikethroughThickness * FontSize;
            return strikethroughbaseline;
        }

        public double GetUnderlineBaseline()
        {
            double ulbaseline = 0;
            if (Typeface != null)
                ulbaseline = Typeface.UnderlinePosition * FontSize;
            return ulbaseline;
        }

        public double GetUnderlineThickness()
        {
            double ulbaseline = 1;
            if (Typeface != null)
                ulbaseline = Typeface.UnderlineThickness * FontSize;
            return ulbaseline;
        }

        private bool isIMETextBlock = false;
        internal bool IsIMETextBlock
        {
            get
            {
                return isIMETextBlock;
            }
            set
            {
                if (isIMETextBlock)
                {
                }
                isIMETextBlock = value;
            }
        }

        /// <summary>
        /// Fixed capacity of 512 glyphs per block; an index of 512 or more passed to SetGlyphInfo
        /// or GlyphAtIndexContainXPosition throws IndexOutOfRangeException.
        /// </summary>
        internal ushort[] m_glyphIndexes = new ushort[512];
        internal double[] m_advanceWidths = new double[512];

        /// <summary>
        /// True when any one test holds: the glyph lies wholly inside the range, half of it
        /// overlaps the range, or the range sits inside the glyph and is wider than a third of it.
        /// </summary>
        public bool GlyphAtIndexContainXPosition(int glyphIndex, double startLocation,double xStartPosi, double xEndPosi)
        {
            double w = m_advanceWidths[glyphIndex];
                
            //这个字的角标超出了渲染范围
            bool out_of_glyph_range = startLocation >= xStartPosi && startLocation + w < xEndPosi;
            //字符渲染的范围(去掉后半截渲染范围）超出了指定的渲染范围,但是角标尽力之后的范围按要求渲染
            bool one_in_glyph_range = (startLocation + w / 2 >= xStartPosi && startLocation + w <= xEndPosi) || (startLocation >=xStartPosi && startLocation+w/2 <= xEndPosi);
            //指定的渲染范围的前半段在字符渲染范围内（例如 暗对齐方式的行)
            bool pre_half = (xStartPosi > startLocation && xEndPosi < startLocation + w && Math.Abs(xEndPosi -xStartPosi) > w/3);
            // Example with w = 12 and start 100: the range [105, 120] passes the half test (106 >=
            // 105 and 112 <= 120); the range [103, 108] passes only the last test, since 5 > 12/3.
            return  out_of_glyph_range | one_in_glyph_range | pre_half;
        }

        /// <summary>
        /// Glyph metrics arrive per unit font size and are scaled by fontSize; the returned width
        /// is the change from any advance already stored at that index.
        /// </summary>
        public Size SetGlyphInfo(GlyphRunTextDrawer.GlyphInfo glyphInfo, int index, double fontSize)
        {
            //每次记录的是新的字符的 
            double actualwidth = glyphInfo.Width * fontSize;
            //width是现在实际的宽度,原来的还剩多少多了宽度
            Size addSize = new Size(actualwidth - m_advanceWidths[index], glyphInfo.Height * fontSize);
            Height = Math.Max(Height, addSize.Height);
            Width = Width + addSize.Width;
            m_glyphIndexes[index] = glyphInfo.Index;
            m_advanceWidths[index] = glyphInfo.Width * fontSize;
            // Length grows to cover the highest index written, so indexes may arrive out of order.
            if (Length <= index)
                Length = index + 1;
            Text += glyphInfo.Character.ToString();
            return addSize;
        }

        public override string ToString()
        {
            return base.ToString() + ",Text(\"" + Text + "\")";
        }

        /// <summary>
        /// Needs a non-null Typeface, unlike the underline and strikethrough helpers, which fall
        /// back to defaults.
        /// </summary>
        public override double getBaseLine()
        {
            return Typeface.Baseline * FontSize;
        }
        public override double getBaseLineBottom()
        {
            return Height - getBaseLine();
        }
    }

    /// <summary>
    /// Collects one piece of content and its attributes for layout; the lists are kept by
    /// reference, not copied.
    /// </summary>
    public class GlyphFormulaText
    {
        internal string Text { get; set; }

        internal string IMEText { get; set; }

        internal int InsertLocation { get; set; }

        internal TextPlace EditPlace { get; set; }

        public TextAlignment Alignment { get; set; }

        public List<FormulaBlock> Formulas { get; set; }

        public List<TableBlock> TableBlocks { get; set; }

        public List<LinkInfo> LinkInfos { get; set; }

        public List<TextAttributeInfo> TextAttributeInfos { get; set; }

        public List<FgColorInfo> FgColorInfos { get; set; }

        public List<BgColorInfo> BgColorInfos { get; set; }

        public List<MarkLineInfo> MarkLineInfos { get; set; }

        public double TotalWidth { get; set; }

        public double TotalHeight { get; set; }

        public double FontSize { get; set; }

        /// <summary>
        /// Created at construction, before the constructor body runs, so it already exists when
        /// EditPlace is built from its lines.
        /// </summary>
        internal readonly GlyphRunTextLayout TextLayout = new GlyphRunTextLayout();



        public GlyphFormulaText(string text, double fontSize, List<FormulaBlock> formulaInfos, List<TableBlock> tableBlocks, List<LinkInfo> linkInfos, TextAlignment alignment)
        {
            Alignment = alignment;
            Text = text;
            Formulas = formulaInfos;
            TableBlocks = tableBlocks;
            LinkInfos = linkInfos;
            FontSize = fontSize;

            // EditPlace shares the layout's line list, so later layout passes change the lines it
            // sees.
            EditPlace = new TextPlace(TextLayout.GlyphRunLines, TextLayout);
        }

        /// <summary>
        /// Attribute lists are supplied separately from the constructor and replace any lists set
        /// before.
        /// </summary>
        public void SetTextAttributes(List<TextAttributeInfo> textAttributeInfos,
            List<FgColorInfo> fgColorInfos, List<BgColorInfo> bgColorInfos, List<MarkLineInfo> markLineInfos)
        {
            TextAttributeInfos = textAttributeInfos;
            FgColorInfos = fgColorInfos;
            BgColorInfos = bgColorInfos;
            MarkLineInfos = markLineInfos;
        }
    }

    /// <summary>
    /// 公式的位置信息，前端如果有文本框信息需要公式插入的话，转换为此形式
    /// </summary>
    public class FormulaInfo
    {
        /// <summary>
        /// LaTeX信息
        /// </summary>
        public string Latex { get; set; }

        /// <summary>
        /// 插入位置
        /// </summary>
        public int Index { get; set; }

        public FormulaInfo(string latex, int index)
        {
            Index = index;
            Latex = latex;
        }
    }
}
