/*
 * Builds the visual block for one help sub item: a title row of an icon plus bold text, an
 * optional hand-built explanation panel for two specific IDs, and an optional table filled from
 * the LetexHelp entries for the item. AddToView appends these pieces to a shared StackPanel in
 * that order. UpdatePosition and GetHeight then read their layout, so they give meaningful results
 * only after the elements are in the visual tree and measured.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PList;
using System.Windows.Documents;

namespace MindNetForWPF.LatexHelp
{
    public class LatexHelpSubItemView : LatexHelpBaseView
    {
        public static readonly string HelpPath = "pack://application:,,,/MindNetForWPF;component/Resource/Img/LatexHelp/";
        public static readonly string Margin = "0,0,0,14";
        public static readonly string TableMargin = "0,0,0,15";
        public static readonly int DefaultFontSize = 15;
        public static readonly string ImageMarginH = "0,0,4,0";
        public static readonly string ImageMargin = "4,0,4,0";

        public static readonly string TextKeyColor = "#F5EFC1";
        public static readonly string TextKeyUnderlineColor = "#B7A419";        // #B7A419
        public static readonly string TextItemEmpty = "-";
        public readonly StackPanel Panel;
        public readonly StackPanel Title;
        public readonly LatexHelpSubItem Data;
        public readonly LetexHelpTableView Table;
        public LatexHelpSubItemView(LatexHelpSubItem item)
        {
            Data = item;
            this.ID = item.ID;
            // The entries only decide whether a table is needed; the table views receive the sub
            // item itself.
            List<LetexHelpItem> ls = LetexHelp.ShareInstance().getItems(item.ID);

            PanelJson TitlePanel = new PanelJson( 0 ,
                                                    -1,
                                                    -1,
                                                    "Transparent",
                                                    "0,0,0,0");
            TitlePanel.Margin = Margin;
            TitlePanel.AddUIJson(new ImageJson(HelpPath + "pop_point_icon.png", 1, 1, ImageMarginH));
            TextBoxJson t1 = new TextBoxJson(item.Title, DefaultFontSize);
            t1.Bold = true;
            TitlePanel.AddUIJson(t1);
            this.Title = (StackPanel)TitlePanel.CreateView();

            Panel = CreateStackPanel(item);

            // 表格
            if (ls.Count > 0)
            {
                // Style 1 selects LetexHelpTableView1, and any other value, for example 2, selects
                // LetexHelpTableView2. With no entries, Table stays null and later steps skip it.
                if(item.Style == 1)
                {
                    Table = new LetexHelpTableView1(item);
                }
                else
                {
                    Table = new LetexHelpTableView2(item);
                }
            }
        }
        // 特殊结构
        protected StackPanel CreateStackPanel(LatexHelpSubItem item)
        {
            // Only IDs 61 and 60 get an explanation panel, built from interleaved text and
            // shortcut images. Every other ID returns null, which AddToView and GetHeight treat as
            // no panel.
            if(item.ID == 61)   // 上下标
            {
                
                PanelJson ret = new PanelJson(0,
                                                    -1,
                                                    -1,
                                                    "Transparent",
                                                    "0,0,0,0");

                ret.Margin = Margin;
                ret.AddUIJson(new ImageJson(HelpPath + "superscript_1.png", 1, 1, ImageMarginH));
                ret.AddUIJson(new TextBoxJson("表示上标，快捷键", DefaultFontSize));
                ret.AddUIJson(new ImageJson(HelpPath + "superscript_2.png", 1, 1, ImageMargin));
                ret.AddUIJson(new TextBoxJson("；", DefaultFontSize));
                ret.AddUIJson(new ImageJson(HelpPath + "superscript_3.png", 1, 1, ImageMargin));
                ret.AddUIJson(new TextBoxJson("表示下标，快捷键", DefaultFontSize));
                ret.AddUIJson(new ImageJson(HelpPath + "superscript_4.png", 1, 1, ImageMargin));

                StackPanel panel = (StackPanel)ret.CreateView();
                panel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                return panel;
            }
            else if (item.ID == 60)  // 进出公式模式
            {
                // The outer panel uses orientation 1 and holds two orientation-0 rows plus a plain
                // text line, giving three lines of explanation.
                PanelJson ret = new PanelJson(1);
                ret.Margin = Margin;
                // 行1 
                PanelJson row1 = new PanelJson(0);
                row1.Margin = Margin;
                row1.AddUIJson(new TextBoxJson("快捷键", DefaultFontSize));
                row1.AddUIJson(new ImageJson(HelpPath + "formula_1.png", 1, 1, ImageMargin));
                row1.AddUIJson(new TextBoxJson("开启公式模式；", DefaultFontSize));
                row1.AddUIJson(new ImageJson(HelpPath + "formula_2.png", 1, 1, ImageMargin));
                row1.AddUIJson(new TextBoxJson("退出公式模式", DefaultFontSize));
                ret.AddUIJson(row1);

                // 行2
                PanelJson row2 = new PanelJson(0);
                row2.Margin = Margin;
                row2.AddUIJson(new TextBoxJson("画布右侧点击开启/关闭按钮", DefaultFontSize));
                row2.AddUIJson(new ImageJson(HelpPath + "formula_3.png", 1, 1, ImageMargin));
                ret.AddUIJson(row2);

                // 行3
                TextBoxJson row3 = new TextBoxJson("菜单—编辑—公式模式—打开/关闭", DefaultFontSize);
                ret.AddUIJson(row3);

                StackPanel panel = (StackPanel)ret.CreateView();
                panel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                return panel;
            }
            return null;
        }
        /// <summary>
        /// Elements are appended flat into the caller's panel rather than grouped, so their order
        /// there follows the calls: title, then panel, then whatever the table adds.
        /// </summary>
        public override void AddToView(StackPanel panel)
        {
            // 添加 item 标题
            panel.Children.Add(Title);

            // 添加 item 详细说明
            if(this.Panel != null)
            {
                panel.Children.Add(Panel);
            }
            
            // 添加表格
            if (Table != null)
            {
                Table.AddToView(panel);
            }
        }

        public override Point UpdatePosition(System.Windows.Media.Visual panel)
        {
            // TransformToAncestor throws InvalidOperationException if panel is not a visual
            // ancestor of Title, so this must run after AddToView has placed the title under it.
            // The title's mapped top-left corner becomes the block's position.
            GeneralTransform gt = Title.TransformToAncestor(panel);
            Position = gt.Transform(new Point(0, 0));
            return Position;
        }

        public override double GetHeight()
        {
            // ActualHeight is zero before layout. The sum covers the title, the optional panel and
            // the table's grid, but not their margins, so it can be smaller than the space the
            // block actually occupies.
            Double h = Title.ActualHeight;
            if ( Panel != null )
            {
                h += Panel.ActualHeight;
            }
            if (Table != null)
            {
                h += Table.Table.ActualHeight;
            }
            return h;
        }

        /// <summary>
        /// Sub items have no children, so only an exact ID match returns this view.
        /// </summary>
        public override LatexHelpBaseView GetView(long ID)
        {
            if(ID == this.Data.ID)
            {
                return this;
            }
            return null;
        }
    }
}
