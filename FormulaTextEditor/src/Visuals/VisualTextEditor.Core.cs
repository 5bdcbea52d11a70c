/*
 * Core of a rich-text editor visual. It keeps a plain string in which each formula or table takes
 * one placeholder character, plus side lists of formula blocks, table blocks, links and ranged
 * attributes (font, colours, underline and strikethrough). Edits go through InsertTextAt and
 * RemoveTextAt, which rewrite the string and shift or shrink every block location and range to
 * match. The public edit methods wrap these in undo actions and then call UpdateContentRender,
 * which lays out the shared GlyphFormulaText, raises ContentChanged, redraws the selection and
 * raises CaretPositionChanged. ChangeActiveBlock moves editing between plain text and one embedded
 * formula or table.
 */
using Business.BusinessModel;
using Business.Enum;
using FormulaCommons;
using FormulaTextEditor.Controls;
using FormulaTextEditor.Data;
using FormulaTextEditor.Drawer;
using FormulaTextEditor.Drawer.TextLayout;
using FormulaTextEditor.Render;
using MindMath.Controls;
using MindMath.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace FormulaTextEditor.Visuals
{
    public partial class VisualTextEditor : EditorInnerVisual
    {
        #region 委托与事件

        public delegate void DeleWork();

        public delegate void NoArgsDeleWork();

        public delegate void ContentSelected(VisualTextEditor editor, Point caretLocation, Range selectedRange);

        public delegate void DirectionDeleWork(Direction direction);

        public delegate void BoolDeleWork(bool value);

        public delegate void MessageDeleWork(string message);

        public delegate LatexInfo AssociateDeleWork(AssociateTextInfo text);

        public delegate bool KeyEventDeleWork(KeyEventArgs e);

        /// <summary>
        /// 内容重新排版（大小可能改变）
        /// </summary>
        public event DeleWork ContentChanged;

        public event DeleWork CaretPositionChanged;

        /// <summary>
        /// 鼠标选择文字结束，或全选并要求显示属性弹窗
        /// </summary>
        public event ContentSelected OnContentSelected;

        /// <summary>
        /// 光标已在该方向的尽头，无法移动
        /// </summary>
        public event DirectionDeleWork CaretDontChangedWhileMove;

        /// <summary>
        /// 回车或 Esc：结束编辑
        /// </summary>
        public event NoArgsDeleWork EndEditing;

        /// <summary>
        /// 进入（true）或离开（false）公式编辑
        /// </summary>
        public event BoolDeleWork FormulaEditingStateChanged;

        /// <summary>
        /// 是否处理公式（FormulaProgressEnable）发生变化
        /// </summary>
        public event NoArgsDeleWork FormulaModeChanged;

        /// <summary>
        /// 输入文字后请求联想公式；返回要立即插入的公式或 null
        /// </summary>
        public event AssociateDeleWork OnAssociate;

        /// <summary>
        /// 按键先交给联想窗口，返回 true 表示已处理
        /// </summary>
        public event KeyEventDeleWork AssociateFormProgressEvent;

        /// <summary>
        /// 插入公式、表格后请求保存
        /// </summary>
        public event NoArgsDeleWork SaveDataEvent;

        public event MessageDeleWork ShowErrorMessage;

        public event NoArgsDeleWork UpdateUndoInfo;

        #endregion

        #region 字段与属性

        /// <summary>
        /// 公式、表格在文本中占用的字符
        /// </summary>
        internal const char ObjectPlaceholder = '\uFFFC';

        /// <summary>
        /// Links are drawn in this fixed blue; links marked lost use LostLinkBrush instead.
        /// </summary>
        private static readonly Brush LinkBrush = new SolidColorBrush(Color.FromRgb(0x1E, 0x6F, 0xD9));
        private static readonly Brush LostLinkBrush = Brushes.Gray;

        /// <summary>
        /// The document text, with one placeholder per formula or table. Every block location and
        /// attribute or link range indexes into this string.
        /// </summary>
        private string m_originalText = "";
        /// <summary>
        /// IME composition text not yet committed. It is laid out but kept out of m_originalText.
        /// </summary>
        private string m_imeText = "";
        /// <summary>
        /// When this is &gt;= 0, it is where the current composition started, and it replaces the
        /// caret location during layout.
        /// </summary>
        private int m_insertLocationBeforeIME = -1;
        private FormulaBlock m_lastAssociateFormula;
        private Range _SelectedRange = new Range();
        /// <summary>
        /// The fixed end of a selection. It is kept apart from the caret so a selection can grow in
        /// either direction.
        /// </summary>
        private int m_selectionAnchor;
        private List<FormulaBlock> _SelectedFormulas = new List<FormulaBlock>();
        private List<TableBlock> _SelectedTables = new List<TableBlock>();
        private GlyphRunTextDrawer _textDrawer;
        /// <summary>
        /// One layout object for the editor's whole life; _EditPlace is its caret object, so
        /// setting _EditPlace.Location moves the caret that layout uses.
        /// </summary>
        private readonly GlyphFormulaText _formulaText;
        private readonly TextPlace _EditPlace;
        private double m_maxWidth = 150;
        /// <summary>
        /// false after LoadContent until the next Layout. Code that reads caret boxes or layout
        /// rects checks it first.
        /// </summary>
        private bool m_layoutDone;
        /// <summary>
        /// The last region a host passed to Render; Region and so contentOffset depend on it.
        /// </summary>
        private Size m_renderSize;
        /// <summary>
        /// While this is set, Render keeps m_renderSize and skips UpdateSelectionVisual, which
        /// stops the two from calling each other.
        /// </summary>
        private bool m_renderingSelection;
        private List<Rect> m_selectionRects = new List<Rect>();
        /// <summary>
        /// -1 means no remembered horizontal caret position; SetSelection resets it.
        /// </summary>
        private double m_caretX = -1;
        private bool m_isEdting;
        private bool m_formulaProgressEnable = true;
        private double m_fontSize = FontUtil.DefaultFontSize;
        private IKeyboardOwner m_container;
        private List<FormulaBlock> m_formulas = new List<FormulaBlock>();
        private List<TableBlock> m_tables = new List<TableBlock>();
        private List<LinkInfo> m_linkInfos = new List<LinkInfo>();
        private List<TextAttributeInfo> m_textAttributeInfos = new List<TextAttributeInfo>();
        private List<FgColorInfo> m_fgColorInfos = new List<FgColorInfo>();
        private List<BgColorInfo> m_bgColorInfos = new List<BgColorInfo>();
        private List<MarkLineInfo> m_markLineInfos = new List<MarkLineInfo>();

        /// <summary>
        /// This undo manager is handed to each formula and table block created here, so their edits
        /// share one history.
        /// </summary>
        public MMUndoManager UndoMG { get; set; } = new MMUndoManager();

        /// <summary>
        /// Each list setter replaces null with a new empty list, so these lists are not null after
        /// assignment.
        /// </summary>
        public List<FormulaBlock> Formulas { get => m_formulas; set => m_formulas = value ?? new List<FormulaBlock>(); }

        public List<TableBlock> Tables { get => m_tables; set => m_tables = value ?? new List<TableBlock>(); }

        public List<LinkInfo> LinkInfos { get => m_linkInfos; set => m_linkInfos = value ?? new List<LinkInfo>(); }

        public List<TextAttributeInfo> TextAttributeInfos { get => m_textAttributeInfos; set => m_textAttributeInfos = value ?? new List<TextAttributeInfo>(); }

        public List<FgColorInfo> FgColorInfos { get => m_fgColorInfos; set => m_fgColorInfos = value ?? new List<FgColorInfo>(); }

        public List<BgColorInfo> BgColorInfos { get => m_bgColorInfos; set => m_bgColorInfos = value ?? new List<BgColorInfo>(); }

        public List<MarkLineInfo> MarkLineInfos { get => m_markLineInfos; set => m_markLineInfos = value ?? new List<MarkLineInfo>(); }

        /// <summary>
        /// 正在编辑的公式或表格；为 null 时编辑文字
        /// </summary>
        public EditorVisual ActiveVisual { get; set; }

        public TextAlignment Alignment { get; set; }

        /// <summary>
        /// 字号；公式随之缩放
        /// </summary>
        public double FontSize
        {
            get
            {
                return m_fontSize;
            }
            set
            {
                m_fontSize = value;
                // Every formula's scale follows the font size; tables get FontSize in Layout
                // instead.
                foreach (FormulaBlock block in Formulas)
                {
                    block.Formula.Scale = value;
                }
            }
        }

        public Brush Background { get; set; }

        public Brush Foreground { get; set; } = Brushes.Black;

        public Brush SelectionColor { get; set; } = new SolidColorBrush(Color.FromArgb(90, 51, 153, 255));

        public int BorderRadius { get; set; } = 3;

        /// <summary>
        /// 左上角位置（宿主坐标）
        /// </summary>
        public Point Location { get; set; }

        /// <summary>
        /// 文字与编辑器边缘的距离
        /// </summary>
        public Point Margin { get; set; } = new Point(2, 2);

        /// <summary>
        /// 排版后的大小（含边距）
        /// </summary>
        public Size Size { get; private set; }

        public bool ShouldShowCaret { get; set; } = true;

        /// <summary>
        /// 是否允许插入表格（表格单元格、线条文字中不允许）
        /// </summary>
        public bool AllowInsertTableData { get; set; } = true;

        /// <summary>
        /// 所在节点的类型
        /// </summary>
        public MMNodeType AssociateNodeType { get; set; }

        /// <summary>
        /// 是否处理公式（联想）；根节点编辑时关闭
        /// </summary>
        public bool FormulaProgressEnable
        {
            get
            {
                return m_formulaProgressEnable;
            }
            set
            {
                if (m_formulaProgressEnable != value)
                {
                    m_formulaProgressEnable = value;
                    // The event fires only when the value really changes.
                    FormulaModeChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// 编辑状态：编辑时接收宿主（Container）的键盘、鼠标输入并显示光标
        /// </summary>
        public bool IsEdting
        {
            get
            {
                return m_isEdting;
            }
            set
            {
                if (m_isEdting == value)
                {
                    return;
                }
                m_isEdting = value;
                if (!value)
                {
                    // Leaving editing drops any active block, collapses the selection to the
                    // caret, and discards IME composition and the mouse target.
                    ChangeActiveBlock(null, Direction.None, false);
                    SetCaretSilently(_EditPlace.Location);
                    m_imeText = "";
                    m_insertLocationBeforeIME = -1;
                    m_mouseTarget = null;
                }
                // AttachContainer runs on both transitions, so it must handle entering and leaving
                // editing.
                AttachContainer();
                // The selection visual needs TextLayout rects, so it is updated only once a layout
                // exists.
                if (m_layoutDone)
                {
                    UpdateSelectionVisual();
                }
            }
        }

        /// <summary>
        /// 接收键盘输入的宿主（导图）
        /// </summary>
        public IKeyboardOwner Container
        {
            get
            {
                return m_container;
            }
            set
            {
                m_container = value;
                AttachContainer();
            }
        }

        /// <summary>
        /// 最近一次联想所依据的公式的 LaTeX
        /// </summary>
        public string CurrentStructAssociateText
        {
            get
            {
                return m_lastAssociateFormula?.Latex ?? "";
            }
        }

        /// <summary>
        /// 光标左上角（宿主坐标）
        /// </summary>
        public Point EditPosition
        {
            get
            {
                // While a formula is active, the caret position comes from the formula itself.
                if (ActiveVisual is Formula formula)
                {
                    return formula.GetCaretRect().TopLeft;
                }
                if (!m_layoutDone)
                {
                    return new Point();
                }
                Rect rect = _EditPlace.GetCaretRect();
                // Caret boxes are relative to the layout; adding contentOffset converts them to
                // host coordinates.
                return new Point(contentOffset.X + rect.X, contentOffset.Y + rect.Y);
            }
        }

        internal EditorInnerVisual SelectionVisual { get; private set; }

        /// <summary>
        /// 公式、表格的可视元素
        /// </summary>
        internal ContainerVisual TextVisual { get; private set; }

        internal EditorCaret Caret { get; private set; }

        /// <summary>
        /// 宿主最近给出的绘制区域，文字按对齐方式放在其中
        /// </summary>
        private Size Region
        {
            get
            {
                // The region is never smaller than the content; a larger host area leaves room
                // that alignment then uses.
                return new Size(Math.Max(m_renderSize.Width, Size.Width), Math.Max(m_renderSize.Height, Size.Height));
            }
        }

        /// <summary>
        /// 文字内容左上角（宿主坐标）
        /// </summary>
        private Point contentOffset
        {
            get
            {
                // factor is 0.5 for Center, 1 for Right, and 0 for every other alignment. Vertical
                // placement is always centred. For example, with region 200×50, Size 120×30 and
                // Center, x gains 40 and y gains 10, on top of Margin.
                double factor = Alignment == TextAlignment.Center ? 0.5 : Alignment == TextAlignment.Right ? 1 : 0;
                Size region = Region;
                return new Point(Location.X + Margin.X + (region.Width - Size.Width) * factor, Location.Y + Margin.Y + (region.Height - Size.Height) / 2);
            }
        }

        private GlyphRunTextLayout TextLayout
        {
            get
            {
                return _formulaText.TextLayout;
            }
        }

        #endregion

        public VisualTextEditor()
        {
            SelectionVisual = new EditorInnerVisual();
            TextVisual = new ContainerVisual();
            Caret = new EditorCaret();
            // Children are drawn in order, so the selection sits under the formulas and tables,
            // and the caret sits on top.
            Children.Add(SelectionVisual);
            Children.Add(TextVisual);
            Children.Add(Caret);
            // Built with the initial lists; Layout assigns them again on each pass, because the
            // public setters can swap list instances.
            _formulaText = new GlyphFormulaText("", FontSize, Formulas, Tables, LinkInfos, Alignment);
            _EditPlace = _formulaText.EditPlace;
            _textDrawer = NodeRender.GetInstance().DefaultDrawer;
        }

        #region 内容

        /// <summary>
        /// 载入文字、公式、表格与链接（文字属性列表由调用方另行设置）。公式、表格在 text 中各占一个字符
        /// </summary>
        public void LoadContent(string text, List<FormulaInfo> formulaInfos, List<TableInfo> tableInfos, GlyphRunTextDrawer drawer, List<LinkInfo> linkInfos)
        {
            // Any active formula or table is left before its visual is detached.
            ChangeActiveBlock(null, Direction.None, false);
            foreach (FormulaBlock block in Formulas)
            {
                TextVisual.Children.Remove(block.Formula);
            }
            foreach (TableBlock block in Tables)
            {
                TextVisual.Children.Remove(block.Table);
            }
            m_originalText = text ?? "";
            // Block locations come straight from the infos and are not checked against the text.
            Formulas = (formulaInfos ?? new List<FormulaInfo>()).Select(f => new FormulaBlock(f.Latex, f.Index, FontSize, UndoMG)).ToList();
            // Each table block gets this editor's undo manager when it is created.
            Tables = (tableInfos ?? new List<TableInfo>()).Select(t => new TableBlock(t, UndoMG)).ToList();
            foreach (FormulaBlock block in Formulas)
            {
                TextVisual.Children.Add(block.Formula);
            }
            foreach (TableBlock block in Tables)
            {
                TextVisual.Children.Add(block.Table);
            }
            // The LinkInfos setter turns null into an empty list.
            LinkInfos = linkInfos;
            if (drawer != null)
            {
                _textDrawer = drawer;
            }
            // The caret goes to the end of the new text. Layout is marked stale so the next Render
            // or render update lays out again.
            SetCaretSilently(m_originalText.Length);
            m_layoutDone = false;
        }

        /// <summary>
        /// 清空全部内容
        /// </summary>
        public void ClearAllContent()
        {
            LoadContent("", null, null, null, null);
            // The attribute lists are reset here because LoadContent leaves them untouched.
            TextAttributeInfos = new List<TextAttributeInfo>();
            FgColorInfos = new List<FgColorInfo>();
            BgColorInfos = new List<BgColorInfo>();
            MarkLineInfos = new List<MarkLineInfo>();
        }

        public void SetTextDrawer(GlyphRunTextDrawer drawer)
        {
            if (drawer != null)
            {
                _textDrawer = drawer;
            }
        }

        /// <summary>
        /// 输出文字、公式与表格；exitEditor 为 true 时同时退出公式、表格编辑并取消选中
        /// </summary>
        public void GetFormulaText(out List<FormulaInfo> formulaInfos, out List<TableInfo> tableInfos, out string realText, bool exitEditor)
        {
            // The output is ordered by location, whatever order the lists are in.
            formulaInfos = Formulas.OrderBy(f => f.Location).Select(f => new FormulaInfo(f.Latex, f.Location)).ToList();
            tableInfos = Tables.OrderBy(t => t.Location).Select(t => t.ConvertToTableInfo()).ToList();
            // realText includes the placeholder characters for formulas and tables.
            realText = m_originalText;
            if (exitEditor)
            {
                ChangeActiveBlock(null, Direction.None, false);
                SetCaretSilently(_EditPlace.Location);
                if (m_layoutDone)
                {
                    UpdateSelectionVisual();
                }
            }
        }

        #endregion

        #region 排版与绘制

        /// <summary>
        /// 以 maxWidth（含边距）为折行宽度排版，返回大小
        /// </summary>
        public Size DisplayContent(int maxWidth)
        {
            // maxWidth includes margins. Layout wraps at maxWidth minus twice Margin.X, at least
            // 1, so 300 with Margin.X 4 wraps at 292.
            m_maxWidth = maxWidth;
            Layout();
            return Size;
        }

        private void Layout()
        {
            // Falls back to the shared default drawer if none is set.
            if (_textDrawer == null)
            {
                _textDrawer = NodeRender.GetInstance().DefaultDrawer;
            }
            foreach (TableBlock block in Tables)
            {
                // Tables get this editor as parent and the current font size on each pass, so
                // their cell edits lay this editor out again and their text follows FontSize.
                block.Table.ParentEditor = this;
                block.Table.FontSize = FontSize;
            }
            _formulaText.Text = m_originalText;
            _formulaText.IMEText = m_imeText;
            // Composition text is laid out where it started, or at the caret when no composition
            // is in progress.
            _formulaText.InsertLocation = m_insertLocationBeforeIME >= 0 ? m_insertLocationBeforeIME : _EditPlace.Location;
            _formulaText.FontSize = FontSize;
            _formulaText.Alignment = Alignment;
            _formulaText.Formulas = Formulas;
            _formulaText.TableBlocks = Tables;
            _formulaText.LinkInfos = LinkInfos;
            _formulaText.SetTextAttributes(TextAttributeInfos, FgColorInfos, BgColorInfos, MarkLineInfos);
            TextLayout.Layout(_formulaText, _textDrawer, Math.Max(m_maxWidth - Margin.X * 2, 1));
            // The reported size is the layout size plus the margin on each side.
            Size = new Size(TextLayout.Width + Margin.X * 2, TextLayout.Height + Margin.Y * 2);
            m_layoutDone = true;
        }

        /// <summary>
        /// 重新排版并绘制；imeText 为输入法正在组字的文字
        /// </summary>
        public void UpdateContentRender(string imeText)
        {
            m_imeText = imeText ?? "";
            if (m_insertLocationBeforeIME >= 0)
            {
                // During composition, the caret is pinned back to where the composition started.
                _EditPlace.Location = m_insertLocationBeforeIME;
            }
            // The caret is clamped to the text, so an edit that shortened the text cannot leave it
            // past the end.
            _EditPlace.Location = Math.Max(0, Math.Min(_EditPlace.Location, m_originalText.Length));
            Layout();
            // ContentChanged is raised after layout, so handlers see the new Size.
            ContentChanged?.Invoke();
            UpdateSelectionVisual();
            CaretPositionChanged?.Invoke();
        }

        /// <summary>
        /// 绘制到自身；size 为宿主给出的区域
        /// </summary>
        public void Render(Size size)
        {
            if (!m_layoutDone)
            {
                Layout();
            }
            if (!m_renderingSelection)
            {
                m_renderSize = size;
            }
            using (DrawingContext dc = RenderOpen())
            {
                if (Background != null)
                {
                    // The background fills the whole region, not just the content, with corners of
                    // radius BorderRadius.
                    dc.DrawRoundedRectangle(Background, null, new Rect(Location, Region), BorderRadius, BorderRadius);
                }
                DrawContent(dc, contentOffset, false);
            }
            // The caret visual is refreshed on every render, because contentOffset may have moved.
            UpdateCaretVisual();
            // The selection is drawn at the content offset, which moves with Location and the region.
            if (!m_renderingSelection && m_selectionRects.Count > 0)
            {
                UpdateSelectionVisual();
            }
        }

        /// <summary>
        /// 绘制到给定的绘图上下文（打印、截图）；不画光标与选中
        /// </summary>
        public void RenderInContext(DrawingContext dc, Size size, bool drawBackground = true)
        {
            if (!m_layoutDone)
            {
                Layout();
            }
            // The given size is used only for this draw. The saved value is restored so the
            // on-screen alignment is not disturbed.
            Size renderSize = m_renderSize;
            m_renderSize = size;
            if (drawBackground && Background != null)
            {
                dc.DrawRoundedRectangle(Background, null, new Rect(Location, Region), BorderRadius, BorderRadius);
            }
            DrawContent(dc, contentOffset, true);
            m_renderSize = renderSize;
        }

        private void DrawContent(DrawingContext dc, Point offset, bool usingOutContext)
        {
            // The DPI scale of this visual is passed to the glyph runs so the text matches the
            // device pixels.
            float pixelsPerDip = (float)VisualTreeHelper.GetDpi(this).PixelsPerDip;
            GlyphRunTextLayout layout = TextLayout;
            foreach (GlyphRunLine line in layout.GlyphRunLines)
            {
                double top = offset.Y + line.Y;
                double baseline = top + line.BaseLine;
                for (int i = 0; i < line.Blocks.Count; i++)
                {
                    BlockBase block = line.Blocks[i];
                    int start = line.BlockStarts[i];
                    // A block counts as IME text when its start lies inside the composition span
                    // in layout positions. IME text ignores colour and mark attributes and is
                    // always underlined.
                    bool isIME = layout.IMELength > 0 && start >= layout.InsertLocation && start < layout.InsertLocation + layout.IMELength;
                    // Layout positions include the IME text. ToOriginal maps them back to
                    // m_originalText positions, which the attribute ranges use.
                    int location = layout.ToOriginal(start);
                    double x = offset.X + block.X;
                    Brush brush = Foreground;
                    // If several colour ranges overlap, the first one found in the list wins.
                    FgColorInfo fgColor = isIME ? null : FgColorInfos.Find(f => f != null && f.Range.ContainLocation(location));
                    if (fgColor != null)
                    {
                        brush = BrushFromString(fgColor.FColor) ?? brush;
                    }
                    if (block.isLink)
                    {
                        // Link colour overrides any text colour attribute.
                        brush = block.LinkLoss ? LostLinkBrush : LinkBrush;
                    }
                    if (block is TextBlock textBlock)
                    {
                        BgColorInfo bgColor = isIME ? null : BgColorInfos.Find(b => b != null && b.Range.ContainLocation(location));
                        Brush bgBrush = bgColor == null ? null : BrushFromString(bgColor.BColor);
                        if (bgBrush != null)
                        {
                            // The background fill spans the full line height, not just the glyph
                            // height.
                            dc.DrawRectangle(bgBrush, null, new Rect(x, top, textBlock.Width, line.Height));
                        }
                        GlyphRunTextDrawer.DrawGlyphs(dc, textBlock.Typeface, textBlock.FontSize, textBlock.m_glyphIndexes, textBlock.m_advanceWidths,
                            textBlock.Length, new Point(x, baseline), brush, pixelsPerDip);
                        MarkLineInfo markLine = isIME ? null : MarkLineInfos.Find(m => m != null && m.Range.ContainLocation(location));
                        // Links, IME text and underlined ranges all get an underline in the text's
                        // brush.
                        if (block.isLink || isIME || (markLine != null && markLine.UnderLineExist))
                        {
                            dc.DrawRectangle(brush, null, new Rect(x, baseline - textBlock.GetUnderlineBaseline(), textBlock.Width, textBlock.GetUnderlineThickness()));
                        }
                        if (markLine != null && markLine.StrikeThroughExist)
                        {
                            dc.DrawRectangle(brush, null, new Rect(x, baseline - textBlock.GetStrikeThroughLine(), textBlock.Width, textBlock.GetStrikeThroughThickness()));
                        }
                    }
                    else if (block is FormulaBlock formulaBlock)
                    {
                        // The formula's top is placed at the line baseline minus the formula's own
                        // baseline, so the two baselines line up.
                        formulaBlock.Render(dc, new Point(x, baseline - formulaBlock.getBaseLine()), brush, null, usingOutContext);
                    }
                    else if (block is TableBlock tableBlock)
                    {
                        // A table's bottom sits on the text baseline, and it is drawn with the
                        // editor Foreground, not a colour attribute.
                        tableBlock.Render(dc, new Point(x, baseline - tableBlock.Height), Foreground, null, usingOutContext);
                    }
                }
            }
        }

        private static Brush BrushFromString(string color)
        {
            if (string.IsNullOrEmpty(color))
            {
                return null;
            }
            try
            {
                // If the conversion throws FormatException, the result is null and the caller
                // keeps its current brush.
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private void UpdateCaretVisual()
        {
            // The caret shows only while editing with ShouldShowCaret set, no active block, an
            // empty selection and a finished layout; in every other case it is hidden.
            if (m_isEdting && ShouldShowCaret && ActiveVisual == null && _SelectedRange.Length == 0 && m_layoutDone)
            {
                Rect rect = _EditPlace.GetCaretRect();
                Caret.Show(new Point(contentOffset.X + rect.X, contentOffset.Y + rect.Y), rect.Height);
            }
            else
            {
                Caret.Hide();
            }
        }

        /// <summary>
        /// 按当前选中范围画选中区域，并重绘编辑器
        /// </summary>
        private void UpdateSelectionVisual()
        {
            // Rects are produced only while editing text with a non-empty selection; otherwise an
            // empty list clears the highlight.
            m_selectionRects = m_isEdting && ActiveVisual == null && _SelectedRange.Length > 0
                ? TextLayout.GetRangeRects(_SelectedRange.Start, _SelectedRange.End)
                : new List<Rect>();
            m_renderingSelection = true;
            try
            {
                RenderSelection(m_selectionRects);
            }
            finally
            {
                // The flag is cleared in finally, so an exception during drawing does not leave
                // Render stuck skipping its updates.
                m_renderingSelection = false;
            }
        }

        /// <summary>
        /// 根据背景色选择光标颜色：深色背景用白色
        /// </summary>
        public void SetCaretByBackground(Color color)
        {
            // Uses the 0.299/0.587/0.114 luma weights. For example, (30,30,60) gives about 33,
            // which is below 128, so the caret turns white. A fully transparent colour always
            // gives black.
            double brightness = 0.299 * color.R + 0.587 * color.G + 0.114 * color.B;
            Caret.Brush = color.A > 0 && brightness < 128 ? Brushes.White : Brushes.Black;
        }

        public double GetCaretHeight()
        {
            if (ActiveVisual is Formula formula)
            {
                return formula.FormulaHeight;
            }
            // Before any layout, the font size is used as the height.
            return m_layoutDone ? _EditPlace.GetCaretRect().Height : FontSize;
        }

        #endregion

        #region 光标与选中

        /// <summary>
        /// 只改光标与选中状态，不绘制、不通知（撤销操作中使用）
        /// </summary>
        private void SetCaretSilently(int location)
        {
            // The location is clamped to the text; the anchor is set to it and the selection
            // collapses to it. No layout, drawing or events happen here.
            location = Math.Max(0, Math.Min(location, m_originalText.Length));
            _EditPlace.Location = location;
            m_selectionAnchor = location;
            _SelectedRange = new Range(location, 0);
            UpdateSelectedBlocks();
        }

        /// <summary>
        /// 选中 anchor 与 caret 之间的文字，光标在 caret
        /// </summary>
        private void SetSelection(int anchor, int caret)
        {
            int length = m_originalText.Length;
            anchor = Math.Max(0, Math.Min(anchor, length));
            caret = Math.Max(0, Math.Min(caret, length));
            m_selectionAnchor = anchor;
            _EditPlace.Location = caret;
            // The range is normalised; for example, anchor 8 and caret 3 give Start 3, length 5,
            // with the caret at 3.
            _SelectedRange = Range.NewRange(Math.Min(anchor, caret), Math.Max(anchor, caret));
            m_caretX = -1;
            UpdateSelectedBlocks();
            if (!m_layoutDone)
            {
                // Layout is done first if needed, so GetRangeRects has lines to measure.
                Layout();
            }
            UpdateSelectionVisual();
            CaretPositionChanged?.Invoke();
        }

        /// <summary>
        /// 选中范围整个覆盖的公式、表格标为选中
        /// </summary>
        private void UpdateSelectedBlocks()
        {
            _SelectedFormulas = new List<FormulaBlock>();
            foreach (FormulaBlock block in Formulas)
            {
                // A block counts as selected when the non-empty range contains its placeholder
                // location.
                bool selected = _SelectedRange.Length > 0 && _SelectedRange.ContainLocation(block.Location);
                block.Formula.IsSelected = selected;
                block.Formula.SelectCoverType = selected ? SelectCoverType.All : SelectCoverType.None;
                block.Formula.ConfigSelection(false);
                if (selected)
                {
                    _SelectedFormulas.Add(block);
                }
            }
            _SelectedTables = new List<TableBlock>();
            foreach (TableBlock block in Tables)
            {
                bool selected = _SelectedRange.Length > 0 && _SelectedRange.ContainLocation(block.Location);
                block.Table.IsSelected = selected;
                block.Table.SelectCoverType = selected ? SelectCoverType.All : SelectCoverType.None;
                if (selected)
                {
                    _SelectedTables.Add(block);
                }
            }
        }

        /// <summary>
        /// 当前选中的范围（没有选中时长度为 0，起点为光标位置）
        /// </summary>
        public Range SelectedRange => new Range(_SelectedRange.Start, _SelectedRange.Length);

        public void SelectByRange(Range range)
        {
            // A null range is replaced by a new default Range before it is clamped.
            range = range ?? new Range();
            SetSelection(range.Start, range.End);
        }

        /// <summary>
        /// 全选；isPopShow 为 true 且有文字时通知显示属性弹窗
        /// </summary>
        public void SelectAll(bool isPopShow)
        {
            ChangeActiveBlock(null, Direction.None, false);
            SetSelection(0, m_originalText.Length);
            // The popup request is raised only when there is text to select.
            if (isPopShow && m_originalText.Length > 0)
            {
                OnContentSelected?.Invoke(this, EditPosition, _SelectedRange);
            }
        }

        /// <summary>
        /// 退出公式、表格编辑并取消选中，光标不动
        /// </summary>
        public void ClearSelectionState()
        {
            ChangeActiveBlock(null, Direction.None, false);
            SetSelection(_EditPlace.Location, _EditPlace.Location);
        }

        /// <summary>
        /// 激活公式或表格（visual 为 null 时回到文字编辑）。direction 为进入的方向：向右进入时光标在公式开头，向左进入时在末尾
        /// </summary>
        public void ChangeActiveBlock(EditorVisual visual, Direction direction, bool needRender)
        {
            EditorVisual oldVisual = ActiveVisual;
            // The old block is deactivated only when it differs from the new one. Leaving a
            // formula raises the editing-state event with false; leaving a table hides the table
            // settings.
            if (oldVisual != null && oldVisual != visual)
            {
                oldVisual.Inactive(needRender);
                if (oldVisual is Formula)
                {
                    FormulaEditingStateChanged?.Invoke(false);
                }
                else if (oldVisual is VisualTable)
                {
                    Container?.ShowTabelSetting(false);
                }
            }
            ActiveVisual = visual;
            if (visual == null)
            {
                // Passing null only leaves the current block; no render happens even when
                // needRender is true.
                return;
            }
            if (visual is Formula formula)
            {
                if (direction == Direction.Right)
                {
                    formula.SetCaretLocation(0);
                }
                formula.Active(false, direction == Direction.Left);
                // The text caret moves to the formula's placeholder, so leaving the formula
                // resumes there.
                SetCaretSilently(formula.Index);
                // The entered event is raised only when the active block really changes.
                if (oldVisual != visual)
                {
                    FormulaEditingStateChanged?.Invoke(true);
                }
            }
            else if (visual is VisualTable table)
            {
                table.Active(false, false);
                SetCaretSilently(table.Index);
                if (oldVisual != visual)
                {
                    Container?.ShowTabelSetting(true);
                }
            }
            if (needRender)
            {
                UpdateContentRender("");
            }
        }

        /// <summary>
        /// 离开正在编辑的公式或表格，光标放在 location
        /// </summary>
        private void LeaveActiveBlock(int location)
        {
            ChangeActiveBlock(null, Direction.None, false);
            SetSelection(location, location);
        }

        #endregion

        #region 编辑

        /// <summary>
        /// 在 location 插入文字。其后的公式、表格与属性后移；光标所在片段的属性延伸覆盖新文字，链接只在内部插入时延伸
        /// </summary>
        private void InsertTextAt(int location, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // The location is clamped into the text.
            location = Math.Max(0, Math.Min(location, m_originalText.Length));
            int length = text.Length;
            m_originalText = m_originalText.Insert(location, text);
            // Blocks at or after the insertion point move right, so a block exactly at location
            // ends up after the new text.
            foreach (FormulaBlock block in Formulas.Where(b => b.Location >= location))
            {
                block.Location += length;
            }
            foreach (TableBlock block in Tables.Where(b => b.Location >= location))
            {
                block.Location += length;
            }
            // Attribute ranges grow when text is inserted at their end (extendAtEnd true); links
            // do not.
            foreach (BaseAttributeInfo info in AllAttributeInfos())
            {
                ShiftForInsert(info.Range, location, length, true);
            }
            foreach (LinkInfo info in LinkInfos)
            {
                ShiftForInsert(info.LinkRange, location, length, false);
            }
        }

        /// <summary>
        /// Take a range with Start 5 and Length 5 (covering 5 to 10). Inserting 3 characters at 5
        /// moves Start to 8. Inserting at 7 makes Length 8. Inserting at 10 grows an attribute to
        /// Length 8 but leaves a link unchanged. Inserting at 12 changes nothing.
        /// </summary>
        private static void ShiftForInsert(Range range, int location, int length, bool extendAtEnd)
        {
            if (range.Start >= location)
            {
                range.Start += length;
            }
            else if (location < range.End || (extendAtEnd && location == range.End))
            {
                range.Length += length;
            }
        }

        /// <summary>
        /// 删除范围内的文字及其中的公式、表格；属性与链接随之收缩，变空的去掉
        /// </summary>
        private void RemoveTextAt(Range range)
        {
            // Both ends are clamped into the text; an empty span changes nothing.
            int start = Math.Max(0, Math.Min(range.Start, m_originalText.Length));
            int end = Math.Max(start, Math.Min(range.End, m_originalText.Length));
            if (end == start)
            {
                return;
            }
            int length = end - start;
            m_originalText = m_originalText.Remove(start, length);
            // The list is copied with ToList, so removing from Formulas inside the loop is
            // allowed.
            foreach (FormulaBlock block in Formulas.ToList())
            {
                if (block.Location >= start && block.Location < end)
                {
                    removeFormula(block);
                }
                else if (block.Location >= end)
                {
                    block.Location -= length;
                }
            }
            foreach (TableBlock block in Tables.ToList())
            {
                if (block.Location >= start && block.Location < end)
                {
                    Tables.Remove(block);
                    TextVisual.Children.Remove(block.Table);
                }
                else if (block.Location >= end)
                {
                    block.Location -= length;
                }
            }
            // Null entries and ranges that shrink to nothing are dropped from each list.
            TextAttributeInfos.RemoveAll(i => i == null || !ShiftForRemove(i.Range, start, end));
            FgColorInfos.RemoveAll(i => i == null || !ShiftForRemove(i.Range, start, end));
            BgColorInfos.RemoveAll(i => i == null || !ShiftForRemove(i.Range, start, end));
            MarkLineInfos.RemoveAll(i => i == null || !ShiftForRemove(i.Range, start, end));
            LinkInfos.RemoveAll(i => i == null || !ShiftForRemove(i.LinkRange, start, end));
        }

        private static bool ShiftForRemove(Range range, int start, int end)
        {
            int Map(int location)
            {
                // Positions before the deletion stay, positions after it move left by its length,
                // and positions inside collapse to start. For example, deleting 4 to 7: a range 2
                // to 9 becomes 2 to 6, and a range 5 to 6 becomes empty and is removed.
                return location <= start ? location : location >= end ? location - (end - start) : start;
            }
            int newStart = Map(range.Start);
            int newEnd = Map(range.End);
            range.Start = newStart;
            range.Length = newEnd - newStart;
            return range.Length > 0;
        }

        private IEnumerable<BaseAttributeInfo> AllAttributeInfos()
        {
            // This yields the same objects from all four lists in one sequence, skipping nulls, so
            // changes to their ranges apply in place.
            return TextAttributeInfos.Cast<BaseAttributeInfo>().Concat(FgColorInfos).Concat(BgColorInfos).Concat(MarkLineInfos).Where(i => i != null);
        }

        /// <summary>
        /// 删除文字；needUndo 为 true 时作为一步撤销，needRender 为 true 时重新排版绘制
        /// </summary>
        public void RemoveText(Range range, bool needUndo, bool needRender)
        {
            // Start and length are copied into locals, so the undo action does not depend on the
            // caller's Range object changing later.
            int start = range.Start;
            int length = range.Length;
            if (needUndo)
            {
                RunAndRegisterUndoAction(() =>
                {
                    RemoveTextAt(new Range(start, length));
                    // Only the undoable path moves the caret to where the deletion started.
                    SetCaretSilently(start);
                });
            }
            else
            {
                RemoveTextAt(new Range(start, length));
            }
            if (needRender)
            {
                UpdateContentRender("");
            }
        }

        /// <summary>
        /// 以 str 替换 range 内的文字（可撤销），光标放在新文字之后；range 为 null 时替换选中的文字（没有选中时在光标处插入）
        /// </summary>
        public void InsertTextWithUndo(string str, Range range)
        {
            if (range == null)
            {
                // Without a range, the selected text is replaced, or the text is inserted at the
                // caret when nothing is selected.
                range = _SelectedRange.Length > 0 ? _SelectedRange : new Range(_EditPlace.Location, 0);
            }
            int start = range.Start;
            int length = range.Length;
            string text = str ?? "";
            RunAndRegisterUndoAction(() =>
            {
                RemoveTextAt(new Range(start, length));
                InsertTextAt(start, text);
                // The caret ends up right after the inserted text.
                SetCaretSilently(start + text.Length);
            });
            UpdateContentRender("");
        }

        /// <summary>
        /// 把公式加入公式列表与可视元素（不改文字）
        /// </summary>
        private void AddFormulaAtom(FormulaBlock block)
        {
            Formulas.Add(block);
            TextVisual.Children.Add(block.Formula);
        }

        /// <summary>
        /// 把公式从公式列表与可视元素中去掉（不改文字）
        /// </summary>
        private void removeFormula(FormulaBlock block)
        {
            if (ActiveVisual == block.Formula)
            {
                ChangeActiveBlock(null, Direction.None, false);
            }
            Formulas.Remove(block);
            TextVisual.Children.Remove(block.Formula);
        }

        /// <summary>
        /// 两个相邻公式合成一个，放在前一个的位置；caretLocation 为合并处在新公式源文本中的位置
        /// </summary>
        private FormulaBlock CombineTwoFormula(FormulaBlock mainFormulaBlock, FormulaBlock secondFormulaBlock, out int caretLocation)
        {
            caretLocation = mainFormulaBlock.Latex.Length;
            // The two LaTeX strings are joined at the first block's location and scale. For
            // example, "a+" and "b" give "a+b" with caretLocation 2.
            return new FormulaBlock(mainFormulaBlock.Latex + secondFormulaBlock.Latex, mainFormulaBlock.Location, mainFormulaBlock.Formula.Scale, UndoMG);
        }

        /// <summary>
        /// 插入公式（可撤销）。联想插入时 ReplaceRange 相对联想原文的开头，否则替换选中的文字；
        /// 空公式或 MoveFor 大于 0 时插入后进入公式编辑，光标在末尾左移 MoveFor 处
        /// </summary>
        public void InsertFormulaWithUndo(LatexInfo info, bool isAssociate = false)
        {
            if (info == null || !IsEdting)
            {
                // Nothing is inserted unless the editor is editing.
                return;
            }
            string latex = info.Latex ?? "";
            ChangeActiveBlock(null, Direction.None, false);
            int start = _SelectedRange.Length > 0 ? _SelectedRange.Start : _EditPlace.Location;
            int length = _SelectedRange.Length;
            if (isAssociate && info.ReplaceRange != null)
            {
                AssociateTextInfo associate = GetAssosiateText();
                // ReplaceRange is counted from the start of the association's source text, which
                // ends at the caret. For example, caret 10, source text of length 3 and
                // ReplaceRange Start 0, Length 3 replace the text from 7 to 10.
                start = _EditPlace.Location - (associate?.OriginText?.Length ?? 0) + info.ReplaceRange.Start;
                length = info.ReplaceRange.Length;
            }
            FormulaBlock inserted = null;
            RunAndRegisterUndoAction(() =>
            {
                RemoveTextAt(new Range(start, length));
                // The formula takes one placeholder character at start, with the formula block at
                // that same location.
                InsertTextAt(start, ObjectPlaceholder.ToString());
                inserted = new FormulaBlock(latex, start, FontSize, UndoMG);
                AddFormulaAtom(inserted);
                SetCaretSilently(start + 1);
            });
            // inserted is set inside the action, so it stays null unless that action ran.
            if (inserted != null && (latex.Length == 0 || info.MoveFor > 0))
            {
                // The caret inside the formula is placed MoveFor characters before the end of the
                // LaTeX. For example, "\frac{}{}" (length 9) with MoveFor 3 gives 6, just after
                // "\frac{".
                inserted.Formula.SetCaretLocation(latex.Length - info.MoveFor);
                ChangeActiveBlock(inserted.Formula, Direction.None, false);
            }
            UpdateContentRender("");
            // The save request comes after the render, so the saved data includes the new formula.
            SaveDataEvent?.Invoke();
        }

        /// <summary>
        /// 在光标处插入 3×3 表格（可撤销）并编辑第一个单元格
        /// </summary>
        public void InsertTableWithRevert()
        {
            if (!IsEdting)
            {
                return;
            }
            if (!AllowInsertTableData)
            {
                // A table is refused here with an error message instead of being inserted.
                ShowErrorMessage?.Invoke("此处不能插入表格");
                return;
            }
            ChangeActiveBlock(null, Direction.None, false);
            int start = _SelectedRange.Length > 0 ? _SelectedRange.Start : _EditPlace.Location;
            int length = _SelectedRange.Length;
            TableBlock inserted = null;
            RunAndRegisterUndoAction(() =>
            {
                RemoveTextAt(new Range(start, length));
                InsertTextAt(start, ObjectPlaceholder.ToString());
                TableInfo tableInfo = TableInfo.DefaultTableInfo();
                // The table's location is set to its placeholder position before the block is
                // built.
                tableInfo.loc = start;
                inserted = new TableBlock(tableInfo, UndoMG);
                Tables.Add(inserted);
                TextVisual.Children.Add(inserted.Table);
                SetCaretSilently(start + 1);
            });
            if (inserted != null)
            {
                ChangeActiveBlock(inserted.Table, Direction.None, false);
                // The first cell is activated only after the table has become the active block.
                inserted.Table.ActivateCell(0, 0);
            }
            UpdateContentRender("");
            SaveDataEvent?.Invoke();
        }

        /// <summary>
        /// 新建带表格的节点时进入第一个表格的第一个单元格
        /// </summary>
        public void InitEditWithTable()
        {
            // The table with the lowest location is chosen; with no tables, all text is selected
            // instead.
            TableBlock block = Tables.OrderBy(t => t.Location).FirstOrDefault();
            if (block == null)
            {
                SelectAll(false);
                return;
            }
            ChangeActiveBlock(block.Table, Direction.None, false);
            block.Table.ActivateCell(0, 0);
            UpdateContentRender("");
        }

        #endregion

        #region 文字属性

        private Range GetAttributeRange(bool ignoreSelectRange)
        {
            // When the selection is ignored, the range covers the whole text.
            return ignoreSelectRange ? new Range(0, m_originalText.Length) : _SelectedRange;
        }

        public List<TextAttributeInfo> GetSelectionTextAttributeInfos(bool ignoreSelectRange)
        {
            Range range = GetAttributeRange(ignoreSelectRange);
            // These are infos that overlap the range by at least one character; the list holds the
            // same objects, not copies.
            return TextAttributeInfos.Where(i => i != null && range.IntersectRangeWithRange(i.Range).Length > 0).ToList();
        }

        public List<FgColorInfo> GetSelectionFgColorInfos(bool ignoreSelectRange)
        {
            Range range = GetAttributeRange(ignoreSelectRange);
            return FgColorInfos.Where(i => i != null && range.IntersectRangeWithRange(i.Range).Length > 0).ToList();
        }

        public List<BgColorInfo> GetSelectionBgColorInfos(bool ignoreSelectRange)
        {
            Range range = GetAttributeRange(ignoreSelectRange);
            return BgColorInfos.Where(i => i != null && range.IntersectRangeWithRange(i.Range).Length > 0).ToList();
        }

        /// <summary>
        /// 范围内全部文字都有下划线（删除线）时，结果的对应标记为 true
        /// </summary>
        public MarkLineInfo GetCommonTextMarkInfo(bool ignoreSelectRange)
        {
            Range range = GetAttributeRange(ignoreSelectRange);
            int underline = 0;
            int strikeThrough = 0;
            foreach (MarkLineInfo info in MarkLineInfos.Where(i => i != null))
            {
                // Counts the characters each mark covers inside the range. For example, with a
                // selection of length 6, underline ranges covering 2 and 4 of them sum to 6, so
                // UnderLineExist is true.
                int length = range.IntersectRangeWithRange(info.Range).Length;
                underline += info.UnderLineExist ? length : 0;
                strikeThrough += info.StrikeThroughExist ? length : 0;
            }
            return new MarkLineInfo
            {
                Range = new Range(range.Start, range.Length),
                UnderLineExist = range.Length > 0 && underline >= range.Length,
                StrikeThroughExist = range.Length > 0 && strikeThrough >= range.Length
            };
        }

        /// <summary>
        /// 把范围内的文字颜色设为 color（为空时清除）并重绘
        /// </summary>
        private void updateFgColorInfoWithSelectedColor(Range range, string color)
        {
            // The range is cleared, one new range is added, and then it is merged with neighbours
            // of the same colour; red 0 to 3 plus new red 3 to 5 becomes red 0 to 5.
            ClearInfosInRange(FgColorInfos, range);
            if (!string.IsNullOrEmpty(color))
            {
                FgColorInfos.Add(new FgColorInfo { Range = new Range(range.Start, range.Length), FColor = color });
                MergeAdjacentInfos(FgColorInfos, (a, b) => a.FColor == b.FColor);
            }
            UpdateContentRender("");
        }

        private void updateBgColorInfoWithSelectedColor(Range range, string color)
        {
            ClearInfosInRange(BgColorInfos, range);
            if (!string.IsNullOrEmpty(color))
            {
                BgColorInfos.Add(new BgColorInfo { Range = new Range(range.Start, range.Length), BColor = color });
                MergeAdjacentInfos(BgColorInfos, (a, b) => a.BColor == b.BColor);
            }
            UpdateContentRender("");
        }

        /// <summary>
        /// 清除列表中范围内的属性（在原列表上修改）
        /// </summary>
        private void ClearInfosInRange<T>(List<T> infos, Range range) where T : BaseAttributeInfo
        {
            // The shared helper works on a base-typed copy. Its result is copied back into the
            // same list object, so other references to that list stay valid.
            List<BaseAttributeInfo> baseInfos = infos.Cast<BaseAttributeInfo>().ToList();
            clearAttributeInfoWithSelectedRange(baseInfos, range);
            infos.Clear();
            infos.AddRange(baseInfos.Cast<T>());
        }

        /// <summary>
        /// 按修改类型更新范围内文字的属性并重绘：字体、字号、粗斜体逐段修改；加标线逐段修改，去标线清除该标线
        /// </summary>
        private void updateAttributeInfoWithAttribute(Range range, CustomAttribute customAttribute, AttributeChangeType changeType)
        {
            if (range.Length <= 0)
            {
                // An empty range does nothing and does not render.
                return;
            }
            switch (changeType)
            {
                case AttributeChangeType.TextForeground:
                    updateFgColorInfoWithSelectedColor(range, customAttribute.ForegroundColor);
                    return;
                case AttributeChangeType.TextBackground:
                    updateBgColorInfoWithSelectedColor(range, customAttribute.BackgroundColor);
                    return;
                case AttributeChangeType.TextUnderline:
                case AttributeChangeType.TextStrikeThrough:
                    {
                        bool exist = changeType == AttributeChangeType.TextUnderline ? customAttribute.IsUnderline : customAttribute.IsStrikeThrough;
                        // Turning a mark off clears it from the range; turning it on splits the
                        // range and sets the mark on each piece.
                        if (!exist)
                        {
                            clearMarklineInfoWithSelectedRange(range, changeType == AttributeChangeType.TextUnderline ? MarklineType.UnderLine : MarklineType.StrikeThrough);
                            // break falls through to the render at the end; the colour cases
                            // return early because their helpers already render.
                            break;
                        }
                        List<MarkLineInfo> pieces = SplitInfosForRange(MarkLineInfos, range, () => new MarkLineInfo());
                        foreach (MarkLineInfo piece in pieces)
                        {
                            updateAttributeInfo(piece, customAttribute, changeType);
                        }
                        MarkLineInfos.AddRange(pieces);
                        valiateCheckAndMergeMarkLineInfo(MarkLineInfos);
                        break;
                    }
                default:
                    {
                        // Gaps with no font attribute get the drawer's font name and bold/italic
                        // plus the editor font size, so unformatted text gains full attributes
                        // before the change is applied.
                        List<TextAttributeInfo> pieces = SplitInfosForRange(TextAttributeInfos, range, () => new TextAttributeInfo
                        {
                            FName = _textDrawer.FontName,
                            FSize = FontSize,
                            FStyle = TextAttributeInfo.GetFontStyle(_textDrawer.IsBold, _textDrawer.IsItalic)
                        });
                        foreach (TextAttributeInfo piece in pieces)
                        {
                            updateAttributeInfo(piece, customAttribute, changeType);
                        }
                        TextAttributeInfos.AddRange(pieces);
                        // Pieces that now share font name, size and style are merged with their
                        // neighbours.
                        MergeAdjacentInfos(TextAttributeInfos, (a, b) => a.FName == b.FName && a.FSize == b.FSize && a.FStyle == b.FStyle);
                        break;
                    }
            }
            UpdateContentRender("");
        }

        /// <summary>
        /// 把范围切成若干片：已有属性的部分复制原属性，其余部分用 create 的默认属性；原列表中该范围被清除
        /// </summary>
        private List<T> SplitInfosForRange<T>(List<T> infos, Range range, Func<T> create) where T : BaseAttributeInfo
        {
            List<T> pieces = new List<T>();
            int position = range.Start;
            // Overlapping infos are visited in order of start. For example, a range 0 to 10 with
            // one info at 3 to 6 gives a default piece 0 to 3, a clone 3 to 6, and a default piece
            // 6 to 10.
            foreach (T info in infos.Where(i => i != null && range.IntersectRangeWithRange(i.Range).Length > 0).OrderBy(i => i.Range.Start))
            {
                Range intersect = range.IntersectRangeWithRange(info.Range);
                if (intersect.Start > position)
                {
                    T gap = create();
                    gap.Range = Range.NewRange(position, intersect.Start);
                    pieces.Add(gap);
                }
                T piece = (T)info.Clone();
                piece.Range = intersect;
                pieces.Add(piece);
                position = intersect.End;
            }
            if (position < range.End)
            {
                T gap = create();
                gap.Range = Range.NewRange(position, range.End);
                pieces.Add(gap);
            }
            // The originals inside the range are cleared, so the caller must add the pieces back.
            ClearInfosInRange(infos, range);
            return pieces;
        }

        /// <summary>
        /// 按起点排序，合并相接或重叠且值相同的片段（在原列表上修改）
        /// </summary>
        private static void MergeAdjacentInfos<T>(List<T> infos, Func<T, T, bool> sameValue) where T : BaseAttributeInfo
        {
            // Null and empty entries are dropped. Ranges that touch also merge: same-valued 0 to 3
            // and 3 to 5 become 0 to 5, while 0 to 3 and 4 to 5 stay apart.
            List<T> sorted = infos.Where(i => i != null && i.Range.Length > 0).OrderBy(i => i.Range.Start).ToList();
            List<T> merged = new List<T>();
            foreach (T info in sorted)
            {
                T last = merged.LastOrDefault();
                if (last != null && last.Range.End >= info.Range.Start && sameValue(last, info))
                {
                    last.Range = Range.NewRange(last.Range.Start, Math.Max(last.Range.End, info.Range.End));
                }
                else
                {
                    merged.Add(info);
                }
            }
            infos.Clear();
            infos.AddRange(merged);
        }

        /// <summary>
        /// 更新一段文字的字体、字号或粗斜体
        /// </summary>
        private void updateTextAttributeInfo(TextAttributeInfo textAttributeInfo, CustomAttribute customAttribute, AttributeChangeType changeType)
        {
            switch (changeType)
            {
                case AttributeChangeType.TextFontName:
                    textAttributeInfo.FName = customAttribute.FontName;
                    break;
                case AttributeChangeType.TextFontSize:
                    textAttributeInfo.FSize = customAttribute.FontSize;
                    break;
                case AttributeChangeType.TextBold:
                    // Changing bold keeps the piece's italic state, and changing italic keeps its
                    // bold state.
                    textAttributeInfo.FStyle = TextAttributeInfo.GetFontStyle(customAttribute.IsBold, textAttributeInfo.IsItalic);
                    break;
                case AttributeChangeType.TextItalic:
                    textAttributeInfo.FStyle = TextAttributeInfo.GetFontStyle(textAttributeInfo.IsBold, customAttribute.IsItalic);
                    break;
            }
        }

        /// <summary>
        /// 去掉没有标线或为空的片段，合并相接或重叠且标线相同的片段（在原列表上修改）
        /// </summary>
        private void valiateCheckAndMergeMarkLineInfo(List<MarkLineInfo> markLineInfos)
        {
            markLineInfos.RemoveAll(i => i == null || !i.IsValid());
            MergeAdjacentInfos(markLineInfos, (a, b) => a.UnderLineExist == b.UnderLineExist && a.StrikeThroughExist == b.StrikeThroughExist);
        }

        /// <summary>
        /// 清除全部文字的某种标线（表格单元格用）
        /// </summary>
        internal void ClearWholeMarkline(MarklineType marklineType)
        {
            // The range covers the whole current text, and the editor renders again afterwards.
            clearMarklineInfoWithSelectedRange(new Range(0, m_originalText.Length), marklineType);
            UpdateContentRender("");
        }

        #endregion
    }
}
