/*
 * Draws a table as a grid of text cells. Every cell string becomes a FormattedText in the default
 * editor font. Each column is as wide as its widest padded text and each row as tall as its
 * tallest. MeasureOverride and OnRender both rebuild the texts and the grid from the current
 * TableInfo, so setting TableInfo invalidates both.
 */
using Business.BusinessModel;
using FormulaTextEditor.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace FormulaTextEditor.Controls
{
    /// <summary>
    /// 打印文档中的表格元素：按 TableInfo 画出单元格文字与表格线
    /// </summary>
    public class TableControl : FrameworkElement
    {
        private const double CellPadding = 4;
        /// <summary>
        /// Floor for every column width; e.g. a cell text 20 wide gives 20 + 2 × 4 = 28, which is
        /// raised to 40.
        /// </summary>
        private const double MinCellWidth = 40;
        private TableInfo tableInfo;

        public TableInfo TableInfo
        {
            get
            {
                return tableInfo;
            }
            set
            {
                tableInfo = value;
                InvalidateMeasure();
                InvalidateVisual();
            }
        }

        /// <summary>
        /// A null table, row or cell becomes an empty list, an empty row or an empty string, so
        /// later steps never see null. Text colour follows the foreground, or black if there is
        /// none.
        /// </summary>
        private List<List<FormattedText>> CreateTexts()
        {
            Brush foreground = TextElement.GetForeground(this) ?? Brushes.Black;
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            Typeface typeface = new Typeface(FontUtil.DefaultFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            return (tableInfo?.Cells ?? new List<List<string>>()).Select(row => (row ?? new List<string>()).Select(cell =>
                new FormattedText(cell ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, FontUtil.DefaultFontSize, foreground, pixelsPerDip)).ToList()).ToList();
        }

        private void GetGrid(List<List<FormattedText>> texts, out double[] columnWidths, out double[] rowHeights)
        {
            // The column count is the longest row's length, so shorter rows simply leave their
            // trailing columns empty.
            int columnCount = texts.Count == 0 ? 0 : texts.Max(r => r.Count);
            columnWidths = new double[columnCount];
            rowHeights = new double[texts.Count];
            for (int r = 0; r < texts.Count; r++)
            {
                for (int c = 0; c < texts[r].Count; c++)
                {
                    columnWidths[c] = Math.Max(Math.Max(columnWidths[c], texts[r][c].WidthIncludingTrailingWhitespace + CellPadding * 2), MinCellWidth);
                    rowHeights[r] = Math.Max(rowHeights[r], texts[r][c].Height + CellPadding * 2);
                }
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            GetGrid(CreateTexts(), out double[] columnWidths, out double[] rowHeights);
            // The extra unit makes room for the last grid line, which reaches half a unit past the
            // grid with a 1-wide pen. An empty table measures 1 × 1.
            return new Size(columnWidths.Sum() + 1, rowHeights.Sum() + 1);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            List<List<FormattedText>> texts = CreateTexts();
            GetGrid(texts, out double[] columnWidths, out double[] rowHeights);
            Pen pen = new Pen(TextElement.GetForeground(this) ?? Brushes.Black, 1);
            double width = columnWidths.Sum();
            double height = rowHeights.Sum();
            // The half-unit offset makes the 1-wide pen span 0 to 1 instead of −0.5 to 0.5.
            double y = 0.5;
            // Runs one step past the last row to draw the bottom border; text is drawn and y
            // advanced only for real rows.
            for (int r = 0; r <= texts.Count; r++)
            {
                drawingContext.DrawLine(pen, new Point(0, y), new Point(width + 0.5, y));
                if (r < texts.Count)
                {
                    double x = 0;
                    for (int c = 0; c < texts[r].Count; c++)
                    {
                        drawingContext.DrawText(texts[r][c], new Point(x + CellPadding, y + CellPadding));
                        x += columnWidths[c];
                    }
                    y += rowHeights[r];
                }
            }
            double lineX = 0.5;
            // Vertical lines span the full height for every column, even where a short row has no
            // cell.
            drawingContext.DrawLine(pen, new Point(lineX, 0), new Point(lineX, height + 0.5));
            foreach (double columnWidth in columnWidths)
            {
                lineX += columnWidth;
                drawingContext.DrawLine(pen, new Point(lineX, 0), new Point(lineX, height + 0.5));
            }
        }
    }
}
