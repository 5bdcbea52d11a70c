/*
 * Shows a table embedded in the text as a grid of cells, where each cell is its own nested
 * VisualTextEditor added as a child visual. InitialDataWithTableInfo builds the grid from a
 * TableInfo and pads short rows to the widest row; GetTableInfo reads the plain text back out.
 * Measure lays out every cell editor at a fixed wrap width to find column widths and row heights.
 * ArrangeCells places cells from those values, and Render or RenderInContext draws the grid lines
 * and then each cell. Key and mouse input goes to the active cell's editor. Row and column changes
 * go through the undo manager and then ask the parent editor to lay out again.
 */
using Business.BusinessModel;
using FormulaCommons;
using FormulaTextEditor.Data;
using FormulaTextEditor.Render;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FormulaTextEditor.Visuals
{
    /// <summary>
    /// 表格的单元格，文字由自己的编辑器编辑
    /// </summary>
    public class VisualTableCell
    {
        public VisualTextEditor Editor { get; private set; }

        /// <summary>
        /// 是否正在编辑此单元格
        /// </summary>
        public bool OnEditing { get; set; }

        /// <summary>
        /// The cell's box in host coordinates, set by ArrangeCells; hit testing and the active-cell
        /// outline use it.
        /// </summary>
        internal Rect Rect { get; set; }

        internal VisualTableCell(VisualTextEditor editor)
        {
            Editor = editor;
        }
    }

    /// <summary>
    /// 文本中的表格（在文本中占一个字符）。列宽、行高随单元格内容变化
    /// </summary>
    public class VisualTable : EditorVisual
    {
        /// <summary>
        /// MaxCellWidth is the wrap width passed to each cell editor's DisplayContent; MinCellWidth
        /// is the smallest width any column can have.
        /// </summary>
        private const int MaxCellWidth = 300;
        private const double MinCellWidth = 40;

        /// <summary>
        /// A grid stored row by row. The builders pad every row to the same count, and Measure
        /// takes the column count from rows[0] for all rows.
        /// </summary>
        private readonly List<List<VisualTableCell>> rows = new List<List<VisualTableCell>>();
        private double fontSize = FontUtil.DefaultFontSize;
        /// <summary>
        /// Holds the result of the last Measure. DrawGrid and GetCompositionRect read it directly,
        /// so it is current only after Measure or ArrangeCells.
        /// </summary>
        private Size size;

        public int Index { get; set; }

        /// <summary>
        /// 所在编辑器的撤销管理，单元格编辑器与行列修改共用
        /// </summary>
        public MMUndoManager UndoMG { get; set; }

        /// <summary>
        /// 左上角位置
        /// </summary>
        public Point Location { get; set; }

        /// <summary>
        /// Each read measures every cell again, which means a layout of the whole table.
        /// </summary>
        public Size Size
        {
            get
            {
                Measure();
                return size;
            }
        }

        public Brush Foreground { get; set; } = Brushes.Black;

        public Brush Background { get; set; } = Brushes.Transparent;

        public bool IsSelected { get; set; }

        public SelectCoverType SelectCoverType { get; set; }

        public VisualTableCell ActiveCell { get; private set; }

        /// <summary>
        /// 所在的编辑器，单元格内容变化时由它重新排版
        /// </summary>
        internal VisualTextEditor ParentEditor { get; set; }

        internal double FontSize
        {
            get
            {
                return fontSize;
            }
            set
            {
                // Only a real change is passed on, so the parent editor's repeated assignment in
                // each Layout does not touch the cells; cells created later get the value in
                // CreateCell.
                if (fontSize != value)
                {
                    fontSize = value;
                    foreach (VisualTableCell cell in rows.SelectMany(r => r))
                    {
                        cell.Editor.FontSize = value;
                    }
                }
            }
        }

        public void InitialDataWithTableInfo(TableInfo tableInfo)
        {
            // The old cell editors are detached first, so a reload does not leave stale child
            // visuals.
            foreach (VisualTableCell cell in rows.SelectMany(r => r))
            {
                Children.Remove(cell.Editor);
            }
            rows.Clear();
            ActiveCell = null;
            Index = tableInfo.loc;
            // Null or empty cell data becomes a 1×1 table with one empty cell, so the grid is
            // never empty after loading.
            List<List<string>> cells = tableInfo.Cells != null && tableInfo.Cells.Count > 0 ? tableInfo.Cells : new List<List<string>> { new List<string> { "" } };
            // The column count is the longest row (a null row counts as 0), at least 1. For
            // example, rows of 2 and 3 strings give 3 columns, and the first row gets one extra
            // empty cell.
            int columnCount = Math.Max(1, cells.Max(r => r?.Count ?? 0));
            foreach (List<string> row in cells)
            {
                // A null row still produces a full row of empty cells.
                rows.Add(Enumerable.Range(0, columnCount).Select(c => CreateCell(row != null && c < row.Count ? row[c] : "")).ToList());
            }
        }

        public TableInfo GetTableInfo()
        {
            // Cell text is written row by row, one string list per row, with Index stored as loc.
            TableInfo info = new TableInfo { loc = Index };
            foreach (List<VisualTableCell> row in rows)
            {
                info.Cells.Add(row.Select(GetCellText).ToList());
            }
            return info;
        }

        private VisualTableCell CreateCell(string text)
        {
            // Cells cannot insert tables and do not process formulas. UndoMG is read from this
            // table at the moment the cell is created.
            VisualTextEditor editor = new VisualTextEditor
            {
                AllowInsertTableData = false,
                FormulaProgressEnable = false,
                BorderRadius = 0,
                Margin = new Point(4, 3),
                UndoMG = UndoMG
            };
            editor.FontSize = fontSize;
            // Every cell starts with the shared default drawer and no formulas, tables or links.
            editor.LoadContent(text, null, null, NodeRender.GetInstance().DefaultDrawer, null);
            // Any change to a cell's content makes the parent editor lay out again, because the
            // table's size may change and the table takes part in the parent's line layout.
            editor.ContentChanged += CellEditor_ContentChanged;
            Children.Add(editor);
            return new VisualTableCell(editor);
        }

        private void CellEditor_ContentChanged()
        {
            // Passing an empty string also clears the parent's IME composition text.
            ParentEditor?.UpdateContentRender("");
        }

        #region 排版与绘制

        private double[] columnWidths = new double[0];
        private double[] rowHeights = new double[0];

        /// <summary>
        /// 列宽取该列最宽的单元格，行高取该行最高的单元格
        /// </summary>
        private void Measure()
        {
            // For example, cell widths 30 and 55 in column 0 give 55 (above MinCellWidth 40),
            // while a column whose widest cell is 25 becomes 40. Row heights have no minimum.
            int columnCount = rows.Count == 0 ? 0 : rows[0].Count;
            columnWidths = new double[columnCount];
            rowHeights = new double[rows.Count];
            for (int r = 0; r < rows.Count; r++)
            {
                for (int c = 0; c < columnCount; c++)
                {
                    Size cellSize = rows[r][c].Editor.DisplayContent(MaxCellWidth);
                    columnWidths[c] = Math.Max(Math.Max(columnWidths[c], cellSize.Width), MinCellWidth);
                    rowHeights[r] = Math.Max(rowHeights[r], cellSize.Height);
                }
            }
            // The extra 1 leaves room for the half-unit-offset grid lines on the right and bottom
            // edges.
            size = new Size(columnWidths.Sum() + 1, rowHeights.Sum() + 1);
        }

        private void ArrangeCells()
        {
            Measure();
            // Cells are placed from Location rightward and downward. Every cell in a row shares
            // that row's height and every cell in a column shares its width, so the boxes tile
            // without gaps.
            double y = Location.Y;
            for (int r = 0; r < rows.Count; r++)
            {
                double x = Location.X;
                for (int c = 0; c < rows[r].Count; c++)
                {
                    VisualTableCell cell = rows[r][c];
                    cell.Rect = new Rect(x, y, columnWidths[c], rowHeights[r]);
                    cell.Editor.Location = cell.Rect.Location;
                    // Cells take the table's foreground on every arrange, so a change to
                    // Foreground reaches the cell text on the next render.
                    cell.Editor.Foreground = Foreground;
                    x += columnWidths[c];
                }
                y += rowHeights[r];
            }
        }

        private void DrawGrid(DrawingContext dc)
        {
            // This uses the cached size, so it must run after ArrangeCells in the same pass.
            Rect rect = new Rect(Location, size);
            dc.DrawRectangle(Background, null, rect);
            if (IsSelected && SelectCoverType == SelectCoverType.All)
            {
                dc.DrawRectangle(SelectionBrush, null, rect);
            }
            Pen pen = new Pen(Foreground, 1);
            // Lines sit 0.5 inside for crisp 1-unit strokes. One line runs at the top and one
            // after each row height, so n rows give n+1 horizontal lines; columns work the same
            // way.
            double y = Location.Y + 0.5;
            dc.DrawLine(pen, new Point(rect.Left, y), new Point(rect.Right, y));
            foreach (double height in rowHeights)
            {
                y += height;
                dc.DrawLine(pen, new Point(rect.Left, y), new Point(rect.Right, y));
            }
            double x = Location.X + 0.5;
            dc.DrawLine(pen, new Point(x, rect.Top), new Point(x, rect.Bottom));
            foreach (double width in columnWidths)
            {
                x += width;
                dc.DrawLine(pen, new Point(x, rect.Top), new Point(x, rect.Bottom));
            }
            if (ActiveCell != null)
            {
                // The active cell gets a 2-unit outline in the selection brush, drawn over the
                // grid lines.
                dc.DrawRectangle(null, new Pen(SelectionBrush, 2), ActiveCell.Rect);
            }
        }

        public void Render()
        {
            // The grid is drawn into this visual; each cell editor then draws into its own child
            // visual, using its cell size as its region.
            ArrangeCells();
            using (DrawingContext dc = RenderOpen())
            {
                DrawGrid(dc);
            }
            foreach (VisualTableCell cell in rows.SelectMany(r => r))
            {
                cell.Editor.Render(cell.Rect.Size);
            }
        }

        public void RenderInContext(DrawingContext dc)
        {
            ArrangeCells();
            DrawGrid(dc);
            foreach (VisualTableCell cell in rows.SelectMany(r => r))
            {
                // false skips the cell backgrounds, since DrawGrid has already filled the table
                // background.
                cell.Editor.RenderInContext(dc, cell.Rect.Size, false);
            }
        }

        #endregion

        #region 编辑

        public override void Inactive(bool needRender)
        {
            base.Inactive(needRender);
            // Clearing the active cell takes its editor out of editing mode, which drops that
            // cell's caret.
            SetActiveCell(null);
            if (needRender)
            {
                Render();
            }
        }

        /// <summary>
        /// 编辑 row 行 column 列的单元格
        /// </summary>
        public void ActivateCell(int row, int column)
        {
            // Indices outside the grid are ignored silently.
            if (row >= 0 && row < rows.Count && column >= 0 && column < rows[row].Count)
            {
                SetActiveCell(rows[row][column]);
                // false selects the whole cell text without raising the parent's property popup.
                ActiveCell.Editor.SelectAll(false);
            }
        }

        private void SetActiveCell(VisualTableCell cell)
        {
            // Returning early avoids setting IsEdting false and then true on the same editor,
            // which would collapse its selection and IME state.
            if (ActiveCell == cell)
            {
                return;
            }
            if (ActiveCell != null)
            {
                ActiveCell.OnEditing = false;
                ActiveCell.Editor.IsEdting = false;
            }
            ActiveCell = cell;
            if (cell != null)
            {
                cell.OnEditing = true;
                cell.Editor.IsEdting = true;
            }
        }

        public bool isCapturedCell()
        {
            // Both the active cell and its OnEditing flag must hold, because OnEditing has a
            // public setter of its own.
            return ActiveCell != null && ActiveCell.OnEditing;
        }

        public Rect GetCompositionRect()
        {
            // With no captured cell, the IME composition box is the whole table at its last
            // measured size.
            return isCapturedCell() ? ActiveCell.Editor.GetCompositionRect() : new Rect(Location, size);
        }

        /// <summary>
        /// 处理单元格中的按键；Tab、Shift+Tab 切换单元格，Enter 换行。Esc 返回 false，由编辑器离开表格
        /// </summary>
        internal bool ProcessKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // false tells the caller the key was not handled, so the outer editor can leave
                // the table.
                return false;
            }
            if (e.Key == Key.Tab)
            {
                List<VisualTableCell> cells = rows.SelectMany(r => r).ToList();
                // Cells are counted row by row, so Tab wraps to the next row. On the first or last
                // cell the index falls outside the list and nothing changes, but the key still
                // counts as handled. With no active cell, IndexOf gives -1, so Tab goes to cell 0.
                int index = cells.IndexOf(ActiveCell) + ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1);
                if (index >= 0 && index < cells.Count)
                {
                    SetActiveCell(cells[index]);
                    ActiveCell.Editor.SelectAll(false);
                    // The parent lays out again so the new active-cell outline is drawn.
                    ParentEditor?.UpdateContentRender("");
                }
                return true;
            }
            if (e.Key == Key.Enter)
            {
                // Enter adds a line break inside the cell instead of ending editing.
                ActiveCell.Editor.InputText("\n");
                return true;
            }
            ActiveCell.Editor.ProcessKeyDown(e);
            return true;
        }

        internal void ProcessMouseDown(Point point, int clickCount)
        {
            // The hit test uses the boxes from the last arrange; a click outside every cell leaves
            // the active cell unchanged.
            VisualTableCell cell = rows.SelectMany(r => r).FirstOrDefault(c => c.Rect.Contains(point));
            if (cell != null)
            {
                SetActiveCell(cell);
                cell.Editor.ProcessMouseDown(point, clickCount);
            }
        }

        internal void ProcessMouseMove(Point point)
        {
            // Moves and releases go to the active cell only, so a drag that leaves the cell keeps
            // extending that cell's selection.
            ActiveCell?.Editor.ProcessMouseMove(point);
        }

        internal void ProcessMouseUp()
        {
            ActiveCell?.Editor.ProcessMouseUp();
        }

        public void UpdateWholeTableAttibute(CustomAttribute customAttribute, AttributeChangeType changeType)
        {
            foreach (VisualTableCell cell in rows.SelectMany(r => r))
            {
                // The change is applied to every cell and records no undo steps.
                cell.Editor.UpdateWholeCustomAttributeWithoutUndo(customAttribute, changeType);
            }
        }

        public void ClearAllCellMarkLineInfo()
        {
            ClearAllCellMarkline(MarklineType.Number);
        }

        public void ClearAllCellUnderline()
        {
            ClearAllCellMarkline(MarklineType.UnderLine);
        }

        public void ClearAllCellStrikeline()
        {
            ClearAllCellMarkline(MarklineType.StrikeThrough);
        }

        private void ClearAllCellMarkline(MarklineType marklineType)
        {
            foreach (VisualTableCell cell in rows.SelectMany(r => r))
            {
                cell.Editor.ClearWholeMarkline(marklineType);
            }
        }

        public void ClearAllCellTextAttribute()
        {
            foreach (VisualTableCell cell in rows.SelectMany(r => r))
            {
                // Each cell's range runs from 0 to the length of its current plain text.
                cell.Editor.clearTextAttributeInfoWithSelectedRange(new Range(0, GetCellText(cell).Length));
            }
        }

        public void ClearAllCellTextBackColor()
        {
            foreach (VisualTableCell cell in rows.SelectMany(r => r))
            {
                cell.Editor.clearBgColorInfoWithSeletedRange(new Range(0, GetCellText(cell).Length));
            }
        }

        public void ClearAllCellForeground()
        {
            foreach (VisualTableCell cell in rows.SelectMany(r => r))
            {
                cell.Editor.clearFgColorInfoWithSeletedRange(new Range(0, GetCellText(cell).Length));
            }
        }

        private static string GetCellText(VisualTableCell cell)
        {
            // Only the plain text is kept; formula and table lists are discarded, and false leaves
            // the cell's editing state as it is.
            cell.Editor.GetFormulaText(out _, out _, out string text, false);
            return text;
        }

        #endregion

        #region 行列

        /// <summary>
        /// 表格的右键菜单：插入、删除行列
        /// </summary>
        public ContextMenu GetContextMenu()
        {
            ContextMenu menu = new ContextMenu();
            // These are the row and column of the active cell. With no active cell both are -1 and
            // AddItem disables every item.
            int row = rows.FindIndex(r => r.Contains(ActiveCell));
            int column = row < 0 ? -1 : rows[row].IndexOf(ActiveCell);
            void AddItem(string header, Action action, bool enabled)
            {
                // The enabled flag is combined with row >= 0, so no item acts without an active
                // cell.
                MenuItem item = new MenuItem { Header = header, IsEnabled = enabled && row >= 0 };
                item.Click += (sender, e) => action();
                menu.Items.Add(item);
            }
            // Inserting above uses the active row index, and inserting below uses index + 1;
            // columns work the same way.
            AddItem("在上方插入行", () => InsertRowWithUndo(row), true);
            AddItem("在下方插入行", () => InsertRowWithUndo(row + 1), true);
            AddItem("在左侧插入列", () => InsertColumnWithUndo(column), true);
            AddItem("在右侧插入列", () => InsertColumnWithUndo(column + 1), true);
            // Deleting is offered only when more than one row (or column) remains, so the table
            // never becomes empty through this menu.
            AddItem("删除行", () => RemoveRowWithUndo(row), rows.Count > 1);
            AddItem("删除列", () => RemoveColumnWithUndo(column), rows.Count > 0 && rows[0].Count > 1);
            return menu;
        }

        private void RunStructureChange(Action action, Action undoAction)
        {
            // The active cell is cleared first, because the change may remove or shift it.
            SetActiveCell(null);
            UndoMG.RunAndRegisterUndoAction(action, undoAction);
            // The table's size changes, so the parent lays out again after the change.
            ParentEditor?.UpdateContentRender("");
        }

        private void InsertRowWithUndo(int index)
        {
            // Undo of an insert removes the row at the same index.
            RunStructureChange(() => InsertRow(index, null), () => RemoveRow(index));
        }

        private void RemoveRowWithUndo(int index)
        {
            // The cell texts are captured before removal, and undo rebuilds the row from these
            // plain strings.
            List<string> texts = rows[index].Select(GetCellText).ToList();
            RunStructureChange(() => RemoveRow(index), () => InsertRow(index, texts));
        }

        private void InsertColumnWithUndo(int index)
        {
            RunStructureChange(() => InsertColumn(index, null), () => RemoveColumn(index));
        }

        private void RemoveColumnWithUndo(int index)
        {
            // One string is taken per row from the column being removed, in row order.
            List<string> texts = rows.Select(r => GetCellText(r[index])).ToList();
            RunStructureChange(() => RemoveColumn(index), () => InsertColumn(index, texts));
        }

        private void InsertRow(int index, List<string> texts)
        {
            // A table with no rows gets one column.
            int columnCount = rows.Count == 0 ? 1 : rows[0].Count;
            // A missing string gives an empty cell, and extra strings are ignored.
            rows.Insert(index, Enumerable.Range(0, columnCount).Select(c => CreateCell(texts != null && c < texts.Count ? texts[c] : "")).ToList());
        }

        private void RemoveRow(int index)
        {
            foreach (VisualTableCell cell in rows[index])
            {
                RemoveCell(cell);
            }
            rows.RemoveAt(index);
        }

        private void InsertColumn(int index, List<string> texts)
        {
            for (int r = 0; r < rows.Count; r++)
            {
                rows[r].Insert(index, CreateCell(texts != null && r < texts.Count ? texts[r] : ""));
            }
        }

        private void RemoveColumn(int index)
        {
            foreach (List<VisualTableCell> row in rows)
            {
                RemoveCell(row[index]);
                row.RemoveAt(index);
            }
        }

        private void RemoveCell(VisualTableCell cell)
        {
            // Removing the active cell clears it first, so ActiveCell never points at a detached
            // cell.
            if (cell == ActiveCell)
            {
                SetActiveCell(null);
            }
            // Unsubscribing stops the removed editor from triggering parent layouts.
            cell.Editor.ContentChanged -= CellEditor_ContentChanged;
            Children.Remove(cell.Editor);
        }

        #endregion
    }
}
