/*
 * Builds WPF Grid layouts whose rows and columns all have fixed pixel sizes, parsed from
 * comma-separated strings through ViewUtils.ToIntArray, and places child elements into a given
 * cell. The three CreateGrid variants differ only in how rows are given: an explicit list of
 * heights, one height repeated, or one leading row followed by a repeated row pattern.
 */
using System.Windows.Controls;
using System.Windows;

namespace MindNetForWPF.LatexHelp
{
    /// <summary>
    /// Grid 工具
    /// </summary>
    public static class GridUtils
    {
        // 创建Grid
        public static Grid CreateGrid(string strRowHeights, string nColumnWidths)
        {
            Grid Ret = new Grid();
            // Each number becomes an absolute GridLength in device-independent pixels, so no row
            // or column built here is Auto or star sized.
            int[] RowHeights = ViewUtils.ToIntArray(strRowHeights, ',');
            for (int i = 0; i < RowHeights.Length; ++i)
            {
                RowDefinition r = new RowDefinition();
                r.Height = new GridLength(RowHeights[i]);
                Ret.RowDefinitions.Add(r);
            }

            int[] ColumnWidths = ViewUtils.ToIntArray(nColumnWidths, ',');
            for (int i = 0; i < ColumnWidths.Length; ++i)
            {
                ColumnDefinition c = new ColumnDefinition();
                c.Width = new GridLength(ColumnWidths[i]);
                Ret.ColumnDefinitions.Add(c);
            }

            return Ret;

        }
        public static Grid CreateGrid(string strRow, int nRows, string nColumnWidths)
        {
            Grid Ret = new Grid();
            // int.Parse throws FormatException for non-numeric text; each of the nRows rows gets
            // this same height, and nRows of zero or less yields a grid with no rows.
            int nrow = int.Parse(strRow);
            for (int i = 0; i < nRows; ++i)
            {
                RowDefinition r = new RowDefinition();
                r.Height = new GridLength(nrow);
                Ret.RowDefinitions.Add(r);
            }

            int[] ColumnWidths = ViewUtils.ToIntArray(nColumnWidths, ',');
            for (int i = 0; i < ColumnWidths.Length; ++i)
            {
                ColumnDefinition c = new ColumnDefinition();
                c.Width = new GridLength(ColumnWidths[i]);
                Ret.ColumnDefinitions.Add(c);
            }

            return Ret;

        }
        public static Grid CreateGrid2(string strRow, string strRowReapeat, int nRows, string nColumnWidths)
        {
            Grid Ret = new Grid();
            // Example: strRow "30", strRowReapeat "20,10" and nRows 2 give row heights 30, 20, 10,
            // 20, 10, five rows, with the leading row at index 0.
            int nrow = int.Parse(strRow);
            RowDefinition r = new RowDefinition();
            r.Height = new GridLength(nrow);
            Ret.RowDefinitions.Add(r);

            int[] RowRepeats = ViewUtils.ToIntArray(strRowReapeat, ',');
            for (int i = 0; i < nRows; ++i)
            {
                for (int j = 0; j < RowRepeats.Length; ++j)
                {
                    RowDefinition r2 = new RowDefinition();
                    r2.Height = new GridLength(RowRepeats[j]);
                    Ret.RowDefinitions.Add(r2);
                }
            }

            int[] ColumnWidths = ViewUtils.ToIntArray(nColumnWidths, ',');
            for (int i = 0; i < ColumnWidths.Length; ++i)
            {
                ColumnDefinition c = new ColumnDefinition();
                c.Width = new GridLength(ColumnWidths[i]);
                Ret.ColumnDefinitions.Add(c);
            }

            return Ret;
        }

        // 添加视图
        public static void AddChild(this Grid grid, UIElement element, int row, int column)
        {
            // Row and column are attached properties on the element; WPF clamps indices beyond the
            // grid's definitions to the last row or column rather than failing.
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }
       
    }
}
