/*
 * Builds the header row of the three-column table. For each title in
 * LetexHelpTableView2.HeaderTitle it creates a header cell with the border thickness from row 0 of
 * LetexGridItem.Thickness, puts the cell in row 0 of the given grid and keeps it in Titles.
 * KeyWordColor highlights a keyword in those cells and returns the ones that matched.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MindNetForWPF.LatexHelp
{
    public class LetexHelpTableHeaderView2
    {
        public readonly List<LetexGridHeaderItem> Titles = new List<LetexGridHeaderItem>();
        public LetexHelpTableHeaderView2(Grid Header)
        {
            for (var i = 0; i < LetexHelpTableView2.HeaderTitle.Length; i++)
            {
                var thickness = LetexGridItem.Thickness[0,i];
                var text = LetexHelpTableView2.HeaderTitle[i];
                // Only the first column's title is created with the keyword flag set.
                var bKeyWord = i != 0 ? false : true;
                var item = new LetexGridHeaderItem(thickness, text, bKeyWord);
                item.AddToGrid(Header, 0, i, 1, VerticalAlignment.Center);
                Titles.Add(item);
            }
        }

        public List<LetexGridItem> KeyWordColor(string strKeyWord)
        {
            var listResult = new List<LetexGridItem>();
            foreach (var item in Titles)
            {
                if (item.KeyWordColor(strKeyWord))
                {
                    listResult.Add(item);
                }
            }
            return listResult;
        }
    }
}
