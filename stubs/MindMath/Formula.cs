// Stands in for the formula renderer (MindMath.Controls.Formula and FormulaControl). A renderer is not rebuilt:
// a formula is drawn as its LaTeX source, as text in its font size, and measured as that text. The caret and
// the selection run over that source text, so a formula can be inserted, selected, edited and deleted.
using Business.BusinessModel;
using FormulaCommons;
using FormulaTextEditor.Visuals;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace MindMath.Controls
{
    /// <summary>
    /// 文本中的公式（在文本中占一个字符）。激活后键盘输入编辑它的 LaTeX
    /// </summary>
    public class Formula : EditorVisual
    {
        internal static readonly Typeface SourceTypeface = new Typeface(new FontFamily("Cambria Math, Times New Roman"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        private static readonly Pen FramePen = new Pen(Brushes.Gray, 0.5) { DashStyle = DashStyles.Dash };
        private const double Padding = 2;

        private FormattedText box;
        private double scale;
        private int caretLocation;
        private int selectionAnchor = -1;

        /// <summary>
        /// LaTeX 源文本
        /// </summary>
        public string FormulaString { get; private set; }

        /// <summary>
        /// 在文本中的位置
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// 字号
        /// </summary>
        public double Scale
        {
            get
            {
                return scale;
            }
            set
            {
                if (scale != value)
                {
                    scale = value;
                    box = null;
                }
            }
        }

        public MMUndoManager UndoMG { get; set; }

        /// <summary>
        /// 左上角位置
        /// </summary>
        public Point Location { get; set; }

        public Brush Foregournd { get; set; } = Brushes.Black;

        public Brush Background { get; set; } = Brushes.Transparent;

        public double FormulaWidth { get; private set; }

        public double FormulaHeight { get; private set; }

        /// <summary>
        /// 是否被编辑器的选中范围整个覆盖
        /// </summary>
        public bool IsSelected { get; set; }

        public SelectCoverType SelectCoverType { get; set; }

        public Formula(string latex, double fontSize, MMUndoManager undoManager)
        {
            FormulaString = latex ?? "";
            Scale = fontSize;
            UndoMG = undoManager;
            caretLocation = FormulaString.Length;
        }

        public object GetRootBox()
        {
            return box;
        }

        public void GenerateFormulaBox()
        {
            box = new FormattedText(FormulaString, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, SourceTypeface,
                Scale, Foregournd ?? Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        /// <summary>
        /// 宽为源文本宽度加两侧留白；空公式保留一个占位框
        /// </summary>
        public void CalculateFormulaSize()
        {
            if (box == null)
            {
                GenerateFormulaBox();
            }
            double width = FormulaString.Length == 0 ? Scale * 0.6 : box.WidthIncludingTrailingWhitespace;
            FormulaWidth = width + Padding * 2;
            FormulaHeight = box.Height;
        }

        /// <summary>
        /// 基线到顶部的距离
        /// </summary>
        public double GetBaseline()
        {
            if (box == null)
            {
                GenerateFormulaBox();
            }
            return box.Baseline;
        }

        public void Render()
        {
            using (DrawingContext dc = RenderOpen())
            {
                RenderInContext(dc);
            }
        }

        public void RenderInContext(DrawingContext dc)
        {
            GenerateFormulaBox();
            CalculateFormulaSize();
            Rect rect = new Rect(Location, new Size(FormulaWidth, FormulaHeight));
            dc.DrawRectangle(Background, null, rect);
            if (IsSelected && SelectCoverType == SelectCoverType.All)
            {
                dc.DrawRectangle(SelectionBrush, null, rect);
            }
            if (IsActived)
            {
                if (selectionAnchor >= 0 && selectionAnchor != caretLocation)
                {
                    double x1 = GetSourceX(Math.Min(selectionAnchor, caretLocation));
                    double x2 = GetSourceX(Math.Max(selectionAnchor, caretLocation));
                    dc.DrawRectangle(SelectionBrush, null, new Rect(x1, Location.Y, x2 - x1, FormulaHeight));
                }
                dc.DrawRectangle(null, FramePen, rect);
                Rect caret = GetCaretRect();
                dc.DrawLine(new Pen(Foregournd ?? Brushes.Black, 1), caret.TopLeft, caret.BottomLeft);
            }
            else if (FormulaString.Length == 0)
            {
                dc.DrawRectangle(null, FramePen, rect);
            }
            dc.DrawText(box, new Point(Location.X + Padding, Location.Y));
        }

        /// <summary>
        /// 按 IsSelected 更新选中状态
        /// </summary>
        public void ConfigSelection(bool needRender)
        {
            if (!IsSelected)
            {
                SelectCoverType = SelectCoverType.None;
            }
            if (needRender)
            {
                Render();
            }
        }

        public void SetCaretLocation(int location)
        {
            caretLocation = Math.Max(0, Math.Min(location, FormulaString.Length));
            selectionAnchor = -1;
        }

        /// <summary>
        /// 激活且源文本中有选中时返回选中部分，否则返回整个公式
        /// </summary>
        public string GetSelectedLatex()
        {
            if (IsActived && selectionAnchor >= 0 && selectionAnchor != caretLocation)
            {
                int start = Math.Min(selectionAnchor, caretLocation);
                return FormulaString.Substring(start, Math.Abs(selectionAnchor - caretLocation));
            }
            return FormulaString;
        }

        /// <summary>
        /// 联想时放在后续文字前面的文本
        /// </summary>
        public string GetAssociateText()
        {
            return FormulaString;
        }

        public override void Active(bool needRender, bool resetCaret)
        {
            base.Active(needRender, resetCaret);
            if (resetCaret)
            {
                SetCaretLocation(FormulaString.Length);
            }
            if (needRender)
            {
                Render();
            }
        }

        public override void Inactive(bool needRender)
        {
            base.Inactive(needRender);
            selectionAnchor = -1;
            if (needRender)
            {
                Render();
            }
        }

        #region 编辑源文本

        /// <summary>
        /// 以 text 替换选中部分（没有选中时在光标处插入）
        /// </summary>
        public void InsertText(string text)
        {
            int start = caretLocation;
            int length = 0;
            if (selectionAnchor >= 0)
            {
                start = Math.Min(selectionAnchor, caretLocation);
                length = Math.Abs(selectionAnchor - caretLocation);
            }
            ChangeSource(FormulaString.Remove(start, length).Insert(start, text), start + text.Length);
        }

        /// <summary>
        /// 删除光标前一个字符或选中部分；光标已在开头时返回 false
        /// </summary>
        public bool DeleteBackward()
        {
            if (selectionAnchor >= 0 && selectionAnchor != caretLocation)
            {
                InsertText("");
                return true;
            }
            if (caretLocation == 0)
            {
                return false;
            }
            ChangeSource(FormulaString.Remove(caretLocation - 1, 1), caretLocation - 1);
            return true;
        }

        /// <summary>
        /// 删除光标后一个字符或选中部分；光标已在末尾时返回 false
        /// </summary>
        public bool DeleteForward()
        {
            if (selectionAnchor >= 0 && selectionAnchor != caretLocation)
            {
                InsertText("");
                return true;
            }
            if (caretLocation >= FormulaString.Length)
            {
                return false;
            }
            ChangeSource(FormulaString.Remove(caretLocation, 1), caretLocation);
            return true;
        }

        /// <summary>
        /// 左右移动光标（extend 为 true 时扩展选中）；已在该方向的边界时返回 false，由编辑器移出公式
        /// </summary>
        public bool MoveCaret(Direction direction, bool extend)
        {
            int target = caretLocation;
            if (direction == Direction.Left)
            {
                target--;
            }
            else if (direction == Direction.Right)
            {
                target++;
            }
            if (target < 0 || target > FormulaString.Length || direction == Direction.Up || direction == Direction.Down)
            {
                return false;
            }
            MoveCaretTo(target, extend);
            return true;
        }

        /// <summary>
        /// 把光标移到距点最近的字符边界
        /// </summary>
        public void MoveCaretToPoint(Point point, bool extend)
        {
            int best = 0;
            for (int i = 1; i <= FormulaString.Length; i++)
            {
                if (Math.Abs(GetSourceX(i) - point.X) < Math.Abs(GetSourceX(best) - point.X))
                {
                    best = i;
                }
            }
            MoveCaretTo(best, extend);
        }

        public void SelectAllSource()
        {
            selectionAnchor = 0;
            caretLocation = FormulaString.Length;
        }

        /// <summary>
        /// 光标在公式中的矩形（编辑器坐标）
        /// </summary>
        public Rect GetCaretRect()
        {
            return new Rect(GetSourceX(caretLocation), Location.Y, 0, FormulaHeight);
        }

        private void MoveCaretTo(int location, bool extend)
        {
            if (extend && selectionAnchor < 0)
            {
                selectionAnchor = caretLocation;
            }
            else if (!extend)
            {
                selectionAnchor = -1;
            }
            caretLocation = location;
        }

        private double GetSourceX(int location)
        {
            double width = 0;
            if (location > 0)
            {
                width = new FormattedText(FormulaString.Substring(0, location), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    SourceTypeface, Scale, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip).WidthIncludingTrailingWhitespace;
            }
            return Location.X + Padding + width;
        }

        /// <summary>
        /// 修改源文本；有撤销管理时作为一步登记，撤销时连同光标一起恢复
        /// </summary>
        private void ChangeSource(string latex, int caret)
        {
            string oldLatex = FormulaString;
            int oldCaret = caretLocation;
            if (UndoMG != null)
            {
                UndoMG.RunAndRegisterUndoAction(() => ApplySource(latex, caret), () => ApplySource(oldLatex, oldCaret));
            }
            else
            {
                ApplySource(latex, caret);
            }
        }

        private void ApplySource(string latex, int caret)
        {
            FormulaString = latex;
            box = null;
            SetCaretLocation(caret);
        }

        #endregion
    }

    /// <summary>
    /// 打印文档中的公式元素：以 Scale 字号显示 Formula
    /// </summary>
    public class FormulaControl : FrameworkElement
    {
        private string formula = "";
        private double scale = 12;

        public string Formula
        {
            get
            {
                return formula;
            }
            set
            {
                formula = value ?? "";
                InvalidateMeasure();
                InvalidateVisual();
            }
        }

        public double Scale
        {
            get
            {
                return scale;
            }
            set
            {
                scale = value;
                InvalidateMeasure();
                InvalidateVisual();
            }
        }

        private FormattedText CreateText()
        {
            return new FormattedText(formula, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Controls.Formula.SourceTypeface,
                scale, TextElement.GetForeground(this) ?? Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            FormattedText text = CreateText();
            return new Size(text.WidthIncludingTrailingWhitespace, text.Height);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawText(CreateText(), new Point(0, 0));
        }
    }
}
