/*
 * Builds the cells of the formula help grids. A cell pairs a Border with either a selectable text
 * block or an image, both placed in the same grid row and column. Header cells use an unscaled
 * font and their own background. Twin cells put an entry and its twins in sequence in one panel.
 * Border thickness strings come from the shared Thickness table, and keyword highlighting applies
 * only to cells that have text.
 */
using System;
using System.Windows;
using System.Windows.Controls;


namespace MindNetForWPF.LatexHelp
{
    public class LetexGridItem
    {
        // 边框0 图片/文字 1
        public SelectableTextBlock Title;
        public Image Image;
        public Border Border;
        protected bool Bold = false;

        // 用于Header
        public LetexGridItem()
        {

        }
        /// <summary>
        /// A null Text makes an image cell from imagePath. Otherwise the font is the default size
        /// times imgSacale, truncated: a default of 20 at scale 0.67 gives 13. Bold affects only
        /// text cells.
        /// </summary>
        public LetexGridItem(string borderThickness, string Text, string imagePath = null, double imgSacale = 1.0, bool Bold = false)
        {
            Border = ViewUtils.CreateBorder(borderThickness, "#cccccc", "Transparent");
            if (Text == null)
            {
                Image = ViewUtils.CreateImage(imagePath, UriKind.Absolute, imgSacale, null);
                Image.HorizontalAlignment = HorizontalAlignment.Center;
            }
            else
            {
                int fontSize = (int)(LatexHelpSubItemView.DefaultFontSize * imgSacale);
                Title = ViewUtils.CreateTextBlock(Text, fontSize, null, true, false, "Transparent", 1, null);
                this.Bold = Bold;
                if (this.Bold)
                {
                    Title.FontWeight = FontWeights.UltraBold;
                }
            }
        }

        public virtual void AddToGrid(Grid grid, int row, int column, int nRowSpan = 1, VerticalAlignment vAlign = VerticalAlignment.Center)
        {
            // The border is added before the content, so the content is drawn above it in the same
            // cell.
            if (Border != null)
            {
                GridUtils.AddChild(grid, Border, row, column);
                // Cells that span rows keep the content's own vertical alignment; vAlign applies
                // only to single-row cells.
                if (nRowSpan > 1)
                {
                    Grid.SetRowSpan(Border, nRowSpan);
                }
            }
            // Title takes precedence over Image, and the constructor sets only one of them.
            if (Title != null)
            {
                GridUtils.AddChild(grid, Title, row, column);
                if (nRowSpan > 1)
                {
                    Grid.SetRowSpan(Title, nRowSpan);
                }
                else
                {
                    Title.VerticalAlignment = vAlign;
                }
            }
            else if (Image != null)
            {
                GridUtils.AddChild(grid, Image, row, column);
                if (nRowSpan > 1)
                {
                    Grid.SetRowSpan(Image, nRowSpan);
                }
                else
                {
                    Image.VerticalAlignment = vAlign;
                }
            }
        }
        public Boolean KeyWordColor(String strKeyWord)
        {
            // Image-only cells never match a keyword.
            if (Title == null) return false;
            return Title.KeyWordColor(strKeyWord, LatexHelpSubItemView.TextKeyColor, LatexHelpSubItemView.TextKeyUnderlineColor);
        }
        public void ClearKeyWordColor()
        {
            if (Title == null) return;
            Title.ClearKeyWordColor();
        }

        public void ChangeBorderThickness(string borderThickness)
        {
            // These setters do nothing when the cell lacks the element they change, so they can be
            // called on any cell.
            if (Border == null) return;
            Border.BorderThickness = ViewUtils.ToThickness(borderThickness);
        }
        public void ChangeBorderBgColor(string Background)
        {
            if (Border == null)
            {
                return;
            }
            Border.Background = ViewUtils.ToBrush(Background);
        }

        public void ChangeImageMargin(string borderThickness)
        {
            if (Image == null) return;
            Image.Margin = ViewUtils.ToMargin(borderThickness);
        }

        public void ChangeTitleMargin(string borderThickness)
        {
            if (Title == null) return;
            Title.Margin = ViewUtils.ToMargin(borderThickness);
        }
        /// <summary>
        /// Border thickness strings indexed by [layout row, column] and passed to
        /// ViewUtils.ToThickness. Row 0 is read by the table header, one entry per column, and
        /// [1,1] by an entry without a Math cell.
        /// </summary>
        public static string[,] Thickness = new string[4, 4] {
            {"1,1,1,1", "0,1,1,1", "0,1,1,1", "0,1,1,1"}, {"1,0,1,1", "0,0,1,1", "0,0,1,1", "0,0,1,1"},
            {"1,0,1,0", "0,0,1,0", "-", "-"}, {"1,0,1,1", "0,0,1,1", "-", "-"}
        };
    }

    public class LetexGridHeaderItem : LetexGridItem
    {
        public LetexGridHeaderItem(string borderThickness, String Text, bool Bold = false)
        {
            // The parameterless base constructor does nothing, so this builds the whole header
            // cell: unscaled text and a border with its own background.
            Border = ViewUtils.CreateBorder(borderThickness, "#cccccc", "#f4f6f7");
            int fontSize = LatexHelpSubItemView.DefaultFontSize;
            Title = ViewUtils.CreateTextBlock(Text, fontSize, null, true, true, "Transparent", 1, null);
            this.Bold = Bold;
            if (this.Bold)
            {
                Title.FontWeight = FontWeights.UltraBold;
            }
        }
    }
    public class LetexGridTwinItem : LetexGridItem
    {
        public StackPanel Panel;
        protected void AddUIJson(PanelJson panelData, LetexHelpItem item)
        {
            double sacale = 1.0;
            // A Scale of zero or below, including the default of -1, falls back to 1.0.
            if (item.Scale > 0) sacale = item.Scale;
            // An entry with Latex shows it as text; an entry without it shows the image named by
            // its ID.
            if (item.Latex != null)
            {
                int fontSize = (int)(LatexHelpSubItemView.DefaultFontSize * sacale);
                panelData.AddUIJson(new TextBoxJson(item.Latex, fontSize, "#ff000000", true, false, "Transparent", 0, "0,0,0,0"));
            }
            else
            {
                string strPath = LetexHelpItem.getImagePathName(item.ID);
                panelData.AddUIJson(new ImageJson(strPath, 1, sacale, "0,0,0,0"));
            }
        }
        public LetexGridTwinItem(string borderThickness, LetexHelpItem item)
        {
            Border = ViewUtils.CreateBorder(borderThickness, "#cccccc", "Transparent");
            // 布局为 Image TWININ Image TWININ结构
            PanelJson panelData = new PanelJson(0, -1, -1, "Transparent", "0,0,0,0");
            AddUIJson(panelData, item);
            // Each twin is preceded by a "；" separator at 1.4 times the default font size. An
            // entry with two twins gives: entry, separator, twin, separator, twin.
            foreach (LetexHelpItem i in item.TWINs)
            {
                int fontSize = (int)(LatexHelpSubItemView.DefaultFontSize * 1.4);
                panelData.AddUIJson(new TextBoxJson("；", fontSize, "#ff000000", true, false, "Transparent", 0, "0,0,0,0"));
                AddUIJson(panelData, i);
            }
            // The cast requires PanelJson.CreateView to return a StackPanel.
            Panel = (StackPanel)panelData.CreateView();
            Panel.HorizontalAlignment = HorizontalAlignment.Center;
            Panel.VerticalAlignment = VerticalAlignment.Center;
        }

        /// <summary>
        /// Same placement as the base class, with Panel taking the place of Title or Image.
        /// </summary>
        public override void AddToGrid(Grid grid, int row, int column, int nRowSpan = 1, VerticalAlignment vAlign = VerticalAlignment.Center)
        {
            if (Border != null)
            {
                GridUtils.AddChild(grid, Border, row, column);
                if (nRowSpan > 1)
                {
                    Grid.SetRowSpan(Border, nRowSpan);
                }
            }
            if (Panel != null)
            {
                GridUtils.AddChild(grid, Panel, row, column);
                if (nRowSpan > 1)
                {
                    Grid.SetRowSpan(Panel, nRowSpan);
                }
                else
                {
                    Panel.VerticalAlignment = vAlign;
                }
            }
        }
    }
}
