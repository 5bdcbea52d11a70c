/*
 * Places formula help entries in grids. LetexHelpTableView holds a subgroup's data and the Grid
 * built for it. LetexHelpItemView1 puts one entry's display, optional math and input cells into a
 * pair of grid columns. LetexHelpTableHeaderView1 fills header row 0 and reports which header
 * cells matched a keyword.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MindNetForWPF.LatexHelp
{
    public class LetexHelpTableView
    {
        // Abstract Data
        public Grid Table;
        public readonly LatexHelpSubItem Data;
        public LetexHelpTableView(LatexHelpSubItem item)
        {
            this.Data = item;
        }
        public virtual void AddToView(StackPanel panel)
        {
            if (Table != null)
            {
                panel.Children.Add(Table);
            }
        }
        /// <summary>
        /// The base returns null rather than an empty list, so callers of a plain table view must
        /// handle null.
        /// </summary>
        public virtual List<LetexGridItem> KeyWordColor(string strKeyWord)
        {
            return null;
        }
    }
    public class LetexHelpItemView1 : LetexHelpItemView
    {
        public LetexHelpItemView1(LetexHelpItem item, String mathThickness, String displayThickness, String inputThickness)
            : base(item, mathThickness, displayThickness, inputThickness, true, 0.67)
        {
        }

        /// <summary>
        /// Each logical column uses two grid columns: display at 2*column and input at 2*column+1.
        /// The entry takes two rows in both layouts, hence the return value of 2.
        /// </summary>
        public override int AddToGrid(Grid grid, int row, int column)
        {
            if (this.Math == null)
            {
                // Without a Math cell, the display spans both rows. With one, offsetV becomes the
                // image's bottom margin and the math text's top margin, so an offsetV of 4 gives
                // "0,0,0,4" and "0,4,0,0".
                this.Display.AddToGrid(grid, row, 2 * column, 2, VerticalAlignment.Center);
                this.Display.ChangeBorderThickness(LetexGridItem.Thickness[1, 1]);
                this.Display.ChangeBorderBgColor(BgColor);
            }
            else
            {
                this.Display.AddToGrid(grid, row, 2 * column, 1, VerticalAlignment.Bottom);
                this.Display.ChangeBorderBgColor(BgColor);
                var str = string.Format("0,0,0,{0}", Data.offsetV);
                this.Display.ChangeImageMargin(str);
                this.Math.AddToGrid(grid, row + 1, 2 * column, 1, VerticalAlignment.Top);
                this.Math.ChangeBorderBgColor(BgColor);
                var strText = string.Format("0,{0},0,0", Data.offsetV);
                this.Math.ChangeTitleMargin(strText);
            }
            this.Input.AddToGrid(grid, row, 2 * column + 1, 2, VerticalAlignment.Center);
            return 2;
        }
    }

    public class LetexHelpTableHeaderView1
    {
        public readonly List<LetexGridHeaderItem> Titles = new List<LetexGridHeaderItem>();
        public LetexHelpTableHeaderView1(Grid Header)
        {
            // HeaderTitle can have at most four entries, the width of Thickness row 0. Even
            // columns, starting with 0, are bold.
            for (int i = 0; i < LetexHelpTableView1.HeaderTitle.Length; i++)
            {
                string bordThink = LetexGridItem.Thickness[0, i];
                string headerStr = LetexHelpTableView1.HeaderTitle[i];
                int a;
                if (i % 2 != 0)
                {
                    a = 0;
                }
                else
                {
                    a = 1;
                }
                var pitem = new LetexGridHeaderItem(bordThink, headerStr, (a != 0));
                pitem.AddToGrid(Header, 0, i);
                Titles.Add(pitem);
            }
        }
        public List<LetexGridItem> KeyWordColor(string strKeyWord)
        {
            List<LetexGridItem> ret = new List<LetexGridItem>();
            foreach (LetexGridHeaderItem title in Titles)
            {
                if (title.KeyWordColor(strKeyWord))
                    ret.Add(title);
            }
            return ret;
        }
    }
}
