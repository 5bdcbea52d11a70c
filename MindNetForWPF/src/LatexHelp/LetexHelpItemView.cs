/*
 * Builds the three cells that show one help entry and places them side by side in one grid row.
 * The cells are a math cell, an input-description cell and a display cell. The display cell is
 * rendered LaTeX, an image found by the item ID, or a twin item. The constructor chooses each
 * cell's content from the LetexHelpItem. AddToGrid then places the cells, and KeyWordColor asks
 * each cell to highlight a search keyword and returns the cells that matched.
 */
using System.Windows;
using System.Windows.Controls;

namespace MindNetForWPF.LatexHelp
{
    public class LetexHelpItemView
    {
        public static readonly string BgColor = "#FFFFFB";

        public readonly LetexHelpItem Data;
        public readonly LetexGridItem Math;
        public readonly LetexGridItem Display;
        public readonly LetexGridItem Input;

        /// <summary>
        /// With a null item only Display and Input are built, both showing the empty placeholder
        /// text. Data and Math stay null, which is why KeyWordColor tests Data first.
        /// </summary>
        public LetexHelpItemView(LetexHelpItem item, string mathThickness, string displayThickness, string inputThickness, bool addBrace = false, double mathFontScale = 0.87)
        {
            if (item != null)
            {
                Data = item;
                // addBrace wraps the math text in parentheses, so "x^2" becomes "(x^2)".
                Math = new LetexGridItem(mathThickness, addBrace ? string.Format("({0})", item.Math) : item.Math, null, mathFontScale, true);
                if (string.IsNullOrEmpty(item.Twin))
                {
                    var scale = 1.0;
                    // An item Scale of zero or less falls back to 1.0.
                    if(item.Scale > 0)
                    {
                        scale = item.Scale;
                    }
                    var strLatex = item.getLatex(false);
                    // An image path built from the item ID is passed only when the item yields no
                    // LaTeX text. In that branch the LaTeX argument passed alongside is null.
                    if (strLatex == null)
                    {
                        var strImgPathName = LetexHelpItem.getImagePathName(item.ID);
                        Display = new LetexGridItem(displayThickness, strLatex, strImgPathName, scale);
                    }
                    else
                    {
                        Display = new LetexGridItem(displayThickness, strLatex, null, scale);
                    }
                }
                else
                {
                    // Items that name a Twin get a LetexGridTwinItem instead of a plain display
                    // cell.
                    Display = new LetexGridTwinItem(displayThickness, item);
                }
                Input = new LetexGridItem(inputThickness, item.getDes(1), null, 0.87);
            }
            else
            {
                Display = new LetexGridItem(displayThickness, LatexHelpSubItemView.TextItemEmpty);
                Input = new LetexGridItem(inputThickness, LatexHelpSubItemView.TextItemEmpty);
            }
        }

        /// <summary>
        /// Fills columns column, column+1 and column+2 in the order math, input, display, and gives
        /// the math cell the BgColor background. It returns the number of grid rows it used, which
        /// is 1.
        /// </summary>
        public virtual int AddToGrid(Grid grid, int row, int column)
        {

            Math.AddToGrid(grid, row, column, 1, VerticalAlignment.Center);
            Math.ChangeBorderBgColor(BgColor);
            Input.AddToGrid(grid, row, column + 1, 1, VerticalAlignment.Center);
            Display.AddToGrid(grid, row, column + 2, 1, VerticalAlignment.Center);
            return 1;
        }

        public virtual System.Collections.Generic.List<LetexGridItem> KeyWordColor(string strKeyWord)
        {
            var listResult = new System.Collections.Generic.List<LetexGridItem>();
            // A placeholder view has no Data and always returns an empty list.
            if (Data != null)
            {
                if (Math.KeyWordColor(strKeyWord))
                {
                    listResult.Add(Math);
                }
                if (Display.KeyWordColor(strKeyWord))
                {
                    listResult.Add(Display);
                }
                if (Input.KeyWordColor(strKeyWord))
                {
                    listResult.Add(Input);
                }
            }
            return listResult;
        }
    }
}
