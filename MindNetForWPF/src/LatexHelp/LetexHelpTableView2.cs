/*
 * Lays out a sub-item's help entries one to a row across three columns. The header is in grid row
 * 0 and entry i is in row i + 1, each entry built as a LetexHelpItemView. KeyWordColor merges the
 * header's matches with the matches from each entry.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MindNetForWPF.LatexHelp
{
    public class LetexHelpTableView2 : LetexHelpTableView
    {
        public static readonly string RowHeights = "36";
        public static readonly string ColumnWidths = "180,180,180";
        public static readonly string[] HeaderTitle = {"符号名称", "键盘输入", "公式符号"};

        protected readonly LetexHelpTableHeaderView2 Header;
        protected readonly List<LetexHelpItemView> Contents = new List<LetexHelpItemView>();

        public LetexHelpTableView2(LatexHelpSubItem item) : base(item)
        {
            var items = LetexHelp.ShareInstance().getItems(item.ID);
            // One grid row per entry plus one for the header, so 4 entries give 5 rows, each with
            // height "36".
            var rowHeight = items.Count;
            Table = GridUtils.CreateGrid(RowHeights, rowHeight + 1, ColumnWidths);
            Table.Margin = LatexHelpSubItemView.TableMargin.ToMargin();
            Header = new LetexHelpTableHeaderView2(Table);
            var nRow = 0;
            var nCol = 0;
            LetexHelpItemView itemView = null;
            LetexHelpItem DataItem = null;
            for (var i = 0; i < items.Count; i++)
            {
                nRow = i;
                nCol = 0;
                DataItem = items[i];
                // The math cell gets Thickness[1,0] while the input and display cells get
                // Thickness[1,1]. No parentheses are added and the math font scale is 0.87.
                itemView = new LetexHelpItemView(DataItem, LetexGridItem.Thickness[1, 0], LetexGridItem.Thickness[1, 1], LetexGridItem.Thickness[1, 1], false, 0.87);
                Contents.Add(itemView);
                itemView.AddToGrid(Table, nRow + 1, nCol);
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
