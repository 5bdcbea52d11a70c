/*
 * Lays out a sub-item's help entries two to a row. The constructor fetches the entries from
 * LetexHelp, creates the grid, adds the header and places each entry in one of two column pairs.
 * An odd count is padded with an empty placeholder in the last slot. KeyWordColor collects the
 * matching cells from the header and from every content view.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MindNetForWPF.LatexHelp
{
    public class LetexHelpTableView1 : LetexHelpTableView
    {
        public static readonly string RowHeights = "24";
        public static readonly string ColumnWidths = "102,164,102,164";
        public static readonly string[] HeaderTitle = { "符号名称", "键盘输入", "符号名称", "键盘输入" };

        protected readonly LetexHelpTableHeaderView1 Header;
        protected readonly List<LetexHelpItemView1> Contents = new List<LetexHelpItemView1>();

        public LetexHelpTableView1(LatexHelpSubItem item) : base(item)
        {
            var items = LetexHelp.ShareInstance().getItems(item.ID);
            // The row count is half the item count rounded up, so 5 items give 2 + 1 = 3 rows.
            var rowHeight = items.Count / 2;
            if (items.Count % 2 != 0)
            {
                rowHeight++;
            }
            // Entries are placed at grid row 2*nRow + 1, which leaves row 0 for the header built
            // just below.
            Table = GridUtils.CreateGrid2("36", "24,24", rowHeight, ColumnWidths);
            Table.Margin = LatexHelpSubItemView.TableMargin.ToMargin();
            Header = new LetexHelpTableHeaderView1(Table);
            var nRow = 0;
            var nCol = 0;
            LetexHelpItemView1 itemView = null;
            LetexHelpItem DataItem = null;
            for (var i = 0; i < items.Count; i++)
            {
                // Item i goes to row pair nRow = i / 2 and side nCol = i % 2. For example, i = 3
                // lands at grid row 2*1+1 = 3 on side 1.
                nRow = i / 2;
                nCol = i % 2;
                DataItem = items[i];
                itemView = new LetexHelpItemView1(DataItem, LetexGridItem.Thickness[3, nCol], LetexGridItem.Thickness[2, nCol], LetexGridItem.Thickness[1, 1]);
                Contents.Add(itemView);
                itemView.AddToGrid(Table, 2*nRow + 1, nCol);
            }

            // With 5 items the last real entry sits at nRow 2, side 0, so the placeholder takes
            // side 1 of that row. The placeholder is not added to Contents and so never takes part
            // in keyword search.
            if (items.Count % 2 != 0)
            {
                nCol++;
                itemView = new LetexHelpItemView1(null, LetexGridItem.Thickness[3, nCol], LetexGridItem.Thickness[2, nCol], LetexGridItem.Thickness[1, 1]);
                itemView.AddToGrid(Table, 2*nRow + 1, nCol);
            }
        }

        public override List<LetexGridItem> KeyWordColor(string strKeyWord)
        {
            var listResult = Header.KeyWordColor(strKeyWord);
            foreach (var view in Contents)
            {
                listResult.AddRange(view.KeyWordColor(strKeyWord));
            }
            return listResult;
        }
    }
}
