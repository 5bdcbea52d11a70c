/*
 * Search results form a three-level tree that mirrors the help views: a group holds main items and
 * a main item holds sub-items. KeyWordColor has to run first. It rebuilds each level's Children,
 * highlights matching text on the live views and keeps only the branches that matched, returning
 * whether anything did. The other calls read that stored state: ClearKeyWordColor removes the
 * highlights and GetTags flattens the matched IDs in tree order. AddToView fills a panel with one
 * button per match, whose Tag is the ID and whose Click is the caller's handler.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MindNetForWPF.LatexHelp
{
    public class LatexHelpGroupViewData : SeartchData
    {
        public readonly LatexHelpGroupView View;
        public List<LatexHelpMainItemSearchData> Children = new List<LatexHelpMainItemSearchData>();

        public LatexHelpGroupViewData(LatexHelpGroupView View)
        {
            this.View = View;
        }

        public override bool KeyWordColor(string strKeyWord)
        {
            // The previous search's entries are dropped here. ClearKeyWordColor reaches only the
            // entries kept in Children, so it has to run before the next search replaces them, or
            // the older highlights stay on screen.
            Children.Clear();
            LatexHelpMainItemSearchData searchData = null;
            foreach (var view in View.Children)
            {
                searchData = new LatexHelpMainItemSearchData(view);
                if (searchData.KeyWordColor(strKeyWord))
                {
                    Children.Add(searchData);
                }
            }
            // True when at least one main item in the group had a match.
            if (Children.Count > 0)
            {
                return true;
            }
            return false;
        }

        public override void ClearKeyWordColor()
        {
            foreach(var child in Children)
            {
                child.ClearKeyWordColor();
            }
        }

        /// <summary>
        /// IDs come in tree order: for each main item, its own ID first if its title matched, then
        /// its sub-items' IDs.
        /// </summary>
        public override List<long> GetTags()
        {
            var listResult = new List<long>();
            foreach (var child in Children)
            {
                listResult.AddRange(child.GetTags());
            }
            return listResult;
        }
        /// <summary>
        /// Returns -1 for an index outside the list. Each call rebuilds the whole list through
        /// GetTags.
        /// </summary>
        public long GetTag(int index)
        {
            var listTags = GetTags();
            if (index < 0 || index >= listTags.Count)
            {
                return -1;
            }
            return listTags[index];
        }
        /// <summary>
        /// Linear scan that returns the first position holding nTag, or -1 when absent. Together
        /// with GetTag it lets a caller step through results by position.
        /// </summary>
        public int GetTagIndex(long nTag)
        {
            var listTags = GetTags();
            for (var i = 0; i < listTags.Count; i++)
            {
                if (listTags[i] == nTag)
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Replaces everything in the panel with the result buttons, in the same order as GetTags.
        /// </summary>
        public override void AddToView(StackPanel panel, RoutedEventHandler Click)
        {
            ClearData(panel);
            foreach (var child in Children)
            {
                child.AddToView(panel, Click);
            }
        }
        public void ClearData(StackPanel panel)
        {
            panel.Children.Clear();
        }
        /// <summary>
        /// Used for the no-result case. It replaces the panel contents with a single text view in
        /// the shared gray colour and font size.
        /// </summary>
        public void EmptyData(StackPanel panel)
        {
            panel.Children.Clear();
            var text = new TextBoxJson("无搜索结果", TextFontSize, TextColor, true, false, "Transparent", 0, "0,0,0,0");
            text.Margin = "0,10,0,10";
            panel.Children.Add(text.CreateView());
        }
    }

    public class LatexHelpMainItemSearchData : SeartchData
    {
        public readonly LatexHelpMainItemView View;
        public SelectableTextBlock Title;
        public List<LatexHelpSubItemSearchData> Children = new List<LatexHelpSubItemSearchData>();

        public LatexHelpMainItemSearchData(LatexHelpMainItemView View)
        {
            this.View = View;
        }
        public override bool KeyWordColor(string strKeyWord)
        {
            Children.Clear();
            // Title is reset so a match from an earlier keyword cannot remain. It is set again
            // only when this main item's own title text matches.
            Title = null;
            if (View.Title.KeyWordColor(strKeyWord, LatexHelpSubItemView.TextKeyColor, LatexHelpSubItemView.TextKeyUnderlineColor))
            {
                Title = View.Title;
            }
            LatexHelpSubItemSearchData searchData = null;
            // Sub-items are searched even when the title already matched, so every match in the
            // branch gets highlighted.
            foreach (var view in View.Children)
            {
                searchData = new LatexHelpSubItemSearchData(view);
                if (searchData.KeyWordColor(strKeyWord))
                {
                    Children.Add(searchData);
                }
            }
            if (Title != null)
            {
                return true;
            }
            if (Children.Count > 0)
            {
                return true;
            }
            return false;
        }
        public override void ClearKeyWordColor()
        {
            if (Title != null)
            {
                Title.ClearKeyWordColor();
            }
            foreach (var child in Children)
            {
                child.ClearKeyWordColor();
            }
        }

        public override List<long> GetTags()
        {
            var listResult = new List<long>();
            if (Title != null)
            {
                // A matched title adds the main item's data ID ahead of its sub-items' IDs.
                listResult.Add(View.Data.ID);
            }
            foreach (var child in Children)
            {
                listResult.AddRange(child.GetTags());
            }
            return listResult;
        }
        public override void AddToView(StackPanel panel, RoutedEventHandler Click)
        {
            // The main item's own button is added only when its title matched. Its matched
            // sub-items follow in either case.
            if (Title != null)
            {
                var btnText = CreateButton(View.Data.Title, View.Data.ID, Click);
                panel.Children.Add(btnText);
            }
            foreach (var child in Children)
            {
                child.AddToView(panel, Click);
            }
        }
    }

    /// <summary>
    /// Base of the search tree. Each node highlights during KeyWordColor and remembers what it
    /// highlighted, so the other members can act on that later.
    /// </summary>
    public abstract class SeartchData
    {
        public static readonly string TextColor = "#7f7f7f";
        public static readonly int TextFontSize = 13;

        public abstract bool KeyWordColor(string strKeyWord);
        public abstract void ClearKeyWordColor();

        public abstract List<long> GetTags();


        public abstract void AddToView(StackPanel panel, RoutedEventHandler Click);

        /// <summary>
        /// Appends a full-width semicolon to the title so consecutive buttons read as a list. The
        /// ID is stored in Tag for the click handler to read.
        /// </summary>
        protected Button CreateButton(string strTitle, long nID, RoutedEventHandler Click)
        {
            var btnText = ViewUtils.CreateButton(strTitle + " ；", TextFontSize, TextColor);
            btnText.Tag = nID;
            btnText.Click += Click;
            return btnText;
        }
    }

    public class LatexHelpSubItemSearchData : SeartchData
    {
        public readonly LatexHelpSubItemView View;
        public List<SelectableTextBlock> TextBlocks = new List<SelectableTextBlock>();
        public List<LetexGridItem> LetexItems = new List<LetexGridItem>();

        public LatexHelpSubItemSearchData(LatexHelpSubItemView View)
        {
            this.View = View;
        }

        public override bool KeyWordColor(string strKeyWord)
        {
            // Both lists are reset, then text blocks are gathered from the title panel and the
            // body panel, including blocks inside nested StackPanels.
            TextBlocks.Clear();
            LetexItems.Clear();
            var listView = new List<System.Windows.UIElement>();
            if (View.Title != null)
            {
                View.Title.GetChildByClassName("SelectableTextBlock", listView);
            }
            if (View.Panel != null)
            {
                View.Panel.GetChildByClassName("SelectableTextBlock", listView);
            }

            SelectableTextBlock view = null;
            foreach (var item in listView)
            {
                view = item as SelectableTextBlock;
                if (view != null)
                {
                    if (view.KeyWordColor(strKeyWord, LatexHelpSubItemView.TextKeyColor, LatexHelpSubItemView.TextKeyUnderlineColor))
                    {
                        TextBlocks.Add(view);
                    }
                }
            }

            if (View.Table != null)
            {
                // LetexItems is replaced by the list the table returns rather than added to.
                LetexItems = View.Table.KeyWordColor(strKeyWord);
            }
            if (TextBlocks.Count > 0)
            {
                return true;
            }
            if (LetexItems.Count > 0)
            {
                return true;
            }
            return false;
        }
        public override void ClearKeyWordColor()
        {
            foreach(var text in TextBlocks)
            {
                text.ClearKeyWordColor();
            }
            foreach(var item in LetexItems)
            {
                item.ClearKeyWordColor();
            }
        }

        /// <summary>
        /// A sub-item yields at most one ID, however many of its text blocks or cells matched.
        /// </summary>
        public override List<long> GetTags()
        {
            var listResult = new List<long>();
            if (TextBlocks.Count > 0)
            {
                listResult.Add(View.Data.ID);
            }
            else if (LetexItems.Count > 0)
            {
                listResult.Add(View.Data.ID);
            }
            return listResult;
        }

        /// <summary>
        /// The parent keeps only matched sub-items, so this runs only for a match and always adds
        /// exactly one button.
        /// </summary>
        public override void AddToView(StackPanel panel, RoutedEventHandler Click)
        {
            var btnText = CreateButton(View.Data.Title, View.Data.ID, Click);
            panel.Children.Add(btnText);
        }
    }
}
