/*
 * Defines a three-level view tree for the LaTeX help page: a group view owning main item views,
 * each owning sub item views, mirroring the model loaded by LatexHelpGroup. AddToView flattens the
 * whole tree into one StackPanel, and UpdatePosition then records each node's position.
 * IsOffsetInView and GetView walk the tree depth first to map a vertical offset or an ID back to a
 * node. Position starts at (-1, -1) and means something only after UpdatePosition has run on a
 * laid-out panel.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

using System.Windows.Ink;
using PList;


namespace MindNetForWPF.LatexHelp
{
    /// <summary>
    /// Image 中控件的基类
    /// </summary>
    public abstract class LatexHelpBaseView
    {
        /// <summary>
        /// Stays -1 until a subclass copies the model item's ID; GetView in the main and sub views
        /// compares against Data.ID instead.
        /// </summary>
        public long ID = -1;
        public Point Position = new Point(-1, -1);   // 识别自身位置
        
        public LatexHelpBaseView()
        {
        }

        public virtual void AddToView(StackPanel panel)
        {

        }

        public abstract Point UpdatePosition(System.Windows.Media.Visual panel);

        public abstract double GetHeight();
        public virtual void DumpPosition(string strTitle)
        {
            Console.WriteLine("{0}:[{1},{2}],Height:{3}", strTitle, (int)Position.X, (int)Position.Y, GetHeight());
        }

        // 判断外部偏移是否在视野内
        public virtual LatexHelpBaseView IsOffsetInView(double offset)
        {
            // The band is open at both ends: with Position.Y 100 and height 40, offsets from 101
            // to 139 match, while 100 and 140 do not.
            double y1 = Position.Y;
            double y2 = y1 + GetHeight();
            if(offset > y1 && offset < y2)
            {
                return this;
            }
            return null;
        }

        // 根据 ID 得到 LatexHelpBaseView 的 view
        public abstract LatexHelpBaseView GetView(long ID);
    }

    public class LatexHelpMainItemView : LatexHelpBaseView
    {
        public SelectableTextBlock Title;
        public List<LatexHelpSubItemView> Children = new List<LatexHelpSubItemView>();
        public readonly LatexHelpMainItem Data;

        public LatexHelpMainItemView(LatexHelpMainItem mainItem)
        {

            this.Data = mainItem;
            this.ID = mainItem.ID;
            Title = ViewUtils.CreateTextBlock( mainItem.Title ,
                                               18,
                                               null,
                                               true,
                                               true,  // bold
                                               "Transparent", 
                                               1,
                                               null );
            Title.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            Title.Margin = ViewUtils.ToMargin("0,0,0,20");
            LatexHelpSubItemView subItem = null;
            foreach(LatexHelpSubItem item in mainItem.SubItems)
            {
                subItem = new LatexHelpSubItemView(item);
                Children.Add(subItem);
            }
        }

        public override void AddToView(StackPanel panel)
        {
            // Only the title belongs to this view. Sub items add their own elements right after
            // it, so the panel holds the main title, then each sub item's pieces in model order.
            panel.Children.Add(Title);
            foreach(LatexHelpSubItemView item in Children)
            {
                item.AddToView(panel);
            }
        }

        public override Point UpdatePosition(System.Windows.Media.Visual panel)
        {
            // 获取 Position
            GeneralTransform gt = Title.TransformToAncestor(panel);
            Position = gt.Transform(new Point(0, 0));

            foreach(LatexHelpSubItemView item in Children)
            {
                item.UpdatePosition(panel);
            }
            return Position;
        }

        public override void DumpPosition(string strTitle)
        {
            base.DumpPosition(strTitle);
            foreach(LatexHelpSubItemView item in Children)
            {
                item.DumpPosition("\t" + item.Data.Title);
            }
        }

        public override double GetHeight()
        {
            double h = Title.Height;
            foreach(LatexHelpSubItemView item in Children)
            {
                h += item.GetHeight();
            }
            return h;
        }

        /// <summary>
        /// Depth-first lookup: returns this view for its own ID, otherwise the first sub item view
        /// whose ID matches, or null.
        /// </summary>
        public override LatexHelpBaseView GetView(long ID)
        {
            if(ID == this.Data.ID)
            {
                return this;
            }
            else
            {
                // 遍历子节点
                LatexHelpBaseView ret = null;
                foreach(LatexHelpSubItemView item in Children)
                {
                    ret = item.GetView(ID);
                    if(ret != null)
                    {
                        return ret;
                    }
                }
            }
            return null;
        }

        public override LatexHelpBaseView IsOffsetInView(double offset)
        {
            // 查找标题
            double y1 = Position.Y;
            // Only the title's band counts for the main view itself; an offset inside a sub item's
            // block returns that sub item view, not this one.
            double y2 = y1 + this.Title.ActualHeight;
            if(offset > y1 && offset < y2)
            {
                return this;
            }

            // 查找子视图
            foreach(LatexHelpSubItemView item in Children)
            {
                if(item.IsOffsetInView(offset) != null)
                {
                    return item;
                }
            }
            return null;
        }
    }

    public class LatexHelpGroupView : LatexHelpBaseView
    {
        public List<LatexHelpMainItemView> Children = new List<LatexHelpMainItemView>();
        public static readonly double MarginTop = 18;
        public static readonly double MarginBottom = 10;

        public LatexHelpGroupView()
        {
            // create arrays
            List<LatexHelpMainItem> ar = LatexHelpGroup.ShareInstance().getItems();
            LatexHelpMainItemView mainItem = null;
            foreach(LatexHelpMainItem item in ar)
            {
                mainItem = new LatexHelpMainItemView(item);
                Children.Add(mainItem);
            }
        }

        public override void AddToView(StackPanel panel)
        {
            // The margin is applied to the target panel itself, giving 24 left, 18 top, 28 right
            // and 10 bottom around all content.
            string strMagrin = string.Format("24, {0}, 28, {1}", MarginTop, MarginBottom);
            panel.Margin = ViewUtils.ToMargin(strMagrin);
            foreach(LatexHelpMainItemView item in Children)
            {
                item.AddToView(panel);
            }
        }

        public override Point UpdatePosition(System.Windows.Media.Visual panel)
        {
            // The group's own position is in screen coordinates via PointToScreen, which throws
            // InvalidOperationException unless panel is connected to a presentation source; the
            // children stay relative to panel.
            Position = panel.PointToScreen(new Point(0, 0));
            foreach (LatexHelpMainItemView item in Children)
            {
                item.UpdatePosition(panel);
            }
            return Position;
        }

        public override void DumpPosition(string strTitle)
        {
            base.DumpPosition(strTitle);
            foreach (LatexHelpMainItemView item in Children)
            {
                item.DumpPosition(item.Data.Title);
            }
        }

        /// <summary>
        /// Sums the main items' heights; the group margins are not included.
        /// </summary>
        public override double GetHeight()
        {
            double height = 0;
            foreach (LatexHelpMainItemView item in Children)
            {
                height += item.GetHeight();
            }
            return height;
        }

        public override LatexHelpBaseView GetView(long ID)
        {
            LatexHelpBaseView ret = null;
            // 遍历子节点
            foreach (LatexHelpMainItemView item in Children)
            {
                 ret = item.GetView(ID);
                 if (ret != null)
                 {
                     return ret;
                 }
            }
            return null;
        }

        /// <summary>
        /// Main items are tried in order, and the first view whose band contains the offset wins.
        /// </summary>
        public override LatexHelpBaseView IsOffsetInView(double offset)
        {
            LatexHelpBaseView ret = null;
            // 遍历子节点
            foreach (LatexHelpMainItemView item in Children)
            {
                ret = item.IsOffsetInView(offset);
                if(ret != null)
                {
                    return ret;
                }
            }
            // 判断是否再第一个 Title 以上，如果在则滚动到第一个
            LatexHelpMainItemView First = Children[0];
            double firstOffset = First.Position.Y + First.Title.ActualHeight;
            if(offset < firstOffset)
            {
                return First;
            }

            return null;
        }
    }
}
