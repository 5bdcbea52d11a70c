/*
 * Runs the formula help window, which has a tree of groups (treeGroup), a scrolling help panel
 * (viewHelp/panelHelp) and a search box with a result list (panelResult). Selecting a tree node
 * scrolls the panel to that group's position, and scrolling the panel selects the matching tree
 * node. A search highlights keyword matches, jumps to one of them and lists the hits.
 * ScrollView_Selected_From and TreeView_Selected_From record which side started a move, so the
 * other side's handler skips once instead of echoing it back. The search data is created in OnShow
 * after group positions are measured, so searching needs the window to have been shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MindNetForWPF.View;

namespace MindNetForWPF.LatexHelp
{
    public partial class LatexHelpWindow : MMBaseWindow
    {
        protected LatexHelpGroupView GroupView = new LatexHelpGroupView();
        protected readonly bool bDebug = false;
        public LatexHelpWindow()
        {
            InitializeComponent();
            LatexHelpGroup.ShareInstance().CreateView(treeGroup);
            ShowSeatchResult(Visibility.Collapsed);
            seartchText.Visibility = Visibility.Visible;
            seartchText.GotFocus += SearcthText_GotFocus;
            seartchText.LostFocus += SearcthText_LostFocus;
            seartchText.TextChanged += SearcthText_TextChanged;
            seartchText.KeyDown += SearcthText_keyDown;
            seartchText.Focus();
            btnSeartchClear.Visibility = Visibility.Hidden;
            this.MouseMove += new MouseEventHandler(this.mouseMove);
            GroupView.AddToView(panelHelp);
        }

        static protected String SeartchTextBorder_S = "#8ABFF9";
        static protected String SeartchTextBorder_N = "#000000";
        protected readonly string SearctchTextPlaceHolder;
        protected LatexHelpGroupViewData SeartchData;
        /// <summary>
        /// Index of the current hit. Repeating the same search text advances it, and new text
        /// resets it to 0.
        /// </summary>
        protected int SeartchText_Tag_Index = -1;
        /// <summary>
        /// Text of the previous search. SeartchKeyWord compares against it to decide whether to
        /// advance or restart; it is null after a clear.
        /// </summary>
        protected string SeartchText_Last = null;
        
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            var pt = e.GetPosition(this);
            // Only presses in the top 60 units of the window start a drag, so clicks on the
            // content below still reach its controls.
            if(pt.Y<60)   DragMove();
        }

        #region 导航
        // 导航选择函数
        protected string ScrollView_Selected_From = null;
        protected string TreeView_Selected_From = "";
        protected void GotoGroup(long nID, string strFrom)
        {
            var view = GroupView.GetView(nID);
            if (view == null) return;
            var pt = view.Position;
            double nY = pt.Y;
            // Set before scrolling so the ScrollChanged raised by this programmatic scroll is
            // ignored, instead of reselecting a tree node.
            this.ScrollView_Selected_From = strFrom;
            this.viewHelp.ScrollToVerticalOffset(nY);
        }
        protected void SelectTreeView(long nID, string strFrom)
        {
            var item = LatexHelpGroup.ShareInstance().getTreeViewItem(nID);
            if (item == null) return;
            // The marker must be set before IsSelected. Setting IsSelected raises Selected, which
            // runs TreeViewItem_Selected, and the marker makes that handler return without
            // scrolling the panel.
            this.TreeView_Selected_From = strFrom;
            item.IsSelected = true;
            this.TreeView_Selected_From = null;
            item.BringIntoView();
        }
        // 导航响应函数
        private void TreeViewItem_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Marking double clicks handled keeps them from the tree item's own double-click
            // handling; navigation happens on selection instead.
            e.Handled = true;
        }

        private void TreeViewItem_Selected(object sender, RoutedEventArgs e)
        {
            string sTag = "0";
            // Selections made by SelectTreeView carry one of these markers. The panel is already
            // in place, so the handler clears the marker and stops.
            if(TreeView_Selected_From == "OnScrollChanged" || TreeView_Selected_From == "Result" || TreeView_Selected_From == "Seartch") {
                TreeView_Selected_From = null;
                return;
            }
            TreeView targetTreeView = sender as TreeView;
            if (targetTreeView != null)
            {
                string TAG = targetTreeView.SelectedValuePath;
                TreeViewItem tergetTreeViewItem = targetTreeView.SelectedItem as TreeViewItem;
                if (tergetTreeViewItem != null)
                {
                    if (tergetTreeViewItem.Tag is string t)
                    {
                        sTag = t;
                    }
                }
            }
            // A Tag that is missing or not a number leaves nID at 0.
            int nID = 0;
            int.TryParse(sTag, out nID);
            if(bDebug)
                Console.WriteLine("TreeViewItem_Selected({0})", nID);
            GotoGroup(nID, "Selected");
            TreeView_Selected_From = null;
        }
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer sv = (ScrollViewer)sender;
            // Delta is positive when the wheel turns away from the user, so subtracting it scrolls
            // up: one notch of 120 moves the offset from 500 to 380. Marking the event handled
            // stops the viewer's own wheel scrolling from adding to this.
            sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        #endregion
        #region 搜索相关
        protected void SeartchKeyWord(string strFrom)
        {
            // Earlier highlights are removed first so that only the current keyword stays
            // coloured.
            SeartchData.ClearKeyWordColor();
            string strSeartch = seartchText.Text.Trim();
            // An empty query shows the result area with empty content rather than hiding it.
            if (String.IsNullOrEmpty(strSeartch))
            {
                ShowSeatchResult(Visibility.Visible);
                SeartchData.EmptyData(panelResult);
                return;
            }
            // A false result counts as no match and shows the same empty result list as an empty
            // query.
            var bFind = SeartchData.KeyWordColor(strSeartch);
            if (!bFind)
            {
                ShowSeatchResult(Visibility.Visible);
                SeartchData.EmptyData(panelResult);
                return;
            }
            // Searching the same text again steps to the next hit: the first search of a word uses
            // index 0, the second uses 1.
            if (!String.IsNullOrEmpty(SeartchText_Last) && SeartchText_Last == strSeartch)
                SeartchText_Tag_Index++;
            else
            {
                SeartchText_Tag_Index = 0;
                SeartchText_Last = strSeartch;
            }
            long nTag = SeartchData.GetTag(SeartchText_Tag_Index);
            // A negative tag ends the search here, leaving the scroll position, tree selection and
            // result list unchanged.
            if (nTag < 0) return;
            // The panel scrolls first, then the tree selects with the "Seartch" marker, so the
            // tree's Selected handler does not scroll a second time.
            GotoGroup(nTag, strFrom);
            ShowSeatchResult(Visibility.Visible);
            SelectTreeView(nTag, "Seartch");
            
            SeartchData.AddToView(panelResult, ResultBtn_Click);
        }
        protected void ClearKeyWord(string strFrom)
        {
            // Forgetting the last text makes the next search start again from the first hit.
            SeartchText_Last = null;
            SeartchData.ClearKeyWordColor();
            ShowSeatchResult(Visibility.Collapsed);
            btnSeartchClear.Visibility = Visibility.Hidden;
        }

        public static void ShowLatexHelp()
        {
            // Names this window by its assembly-qualified type name: namespace and type, then the
            // assembly.
            ShowWindow("MindNetForWPF.LatexHelp.LatexHelpWindow,MindNetForWPF");
        }
        protected void ShowSeatchResult(Visibility visual)
        {
            viewResult.Visibility = visual;
            panelResult.Visibility = visual;
        }
        private void SearcthText_GotFocus(Object sender, EventArgs e)
        {
            seartchBorder.BorderBrush = ViewUtils.ToBrush(SeartchTextBorder_S);
            seartchTextPlaceHolder.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The placeholder comes back only when the box is empty or whitespace; the border reverts
        /// to the normal colour either way.
        /// </summary>
        private void SearcthText_LostFocus(Object sender, EventArgs e)
        //          搜索框 失去焦点个时间 
        {
            if (String.IsNullOrWhiteSpace(seartchText.Text))
            {
                seartchTextPlaceHolder.Visibility = Visibility.Visible;
            }
            seartchBorder.BorderBrush = ViewUtils.ToBrush(SeartchTextBorder_N);
        }

        private void SearcthText_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (String.IsNullOrEmpty(seartchText.Text))
            {
                seartchTextPlaceHolder.Visibility = Visibility.Visible;
            }
            else
            {
                seartchTextPlaceHolder.Visibility = Visibility.Hidden;
            }
        }
        private void mouseMove(object sender, MouseEventArgs e)
        {
            // The clear button shows only while the pointer is over the search border and the box
            // has text to clear.
            if (IsMouseInElement(e, seartchBorder)&&!String.IsNullOrEmpty(seartchText.Text))
            {
                seartchBorder.BorderBrush = ViewUtils.ToBrush(SeartchTextBorder_S);
                btnSeartchClear.Visibility = Visibility.Visible;
            }
            else
            {
                btnSeartchClear.Visibility = Visibility.Hidden;
            }
        }
        private void SearcthText_keyDown(object sender, KeyEventArgs e)
        {
            // Return runs the same search as the search button, tagged "Enter".
            if(Keyboard.IsKeyDown(Key.Return)) SeartchKeyWord("Enter");
        }
        private void SeartchBtn_Click(object sender, RoutedEventArgs e)
        {
            SeartchKeyWord("Click");
        }
        private void ClearBtn_Click(object sender, RoutedEventArgs e)
        {
            ClearKeyWord("Click");
            // ClearKeyWord resets highlights and search state first. Clearing the text then raises
            // TextChanged, which shows the placeholder again.
            seartchText.Clear();
        }
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ResultBtn_Click(object sender, RoutedEventArgs e)
        {
            Button itemBtn = sender as Button;
            // A result button's Tag must hold a boxed long, because the unboxing cast fails for
            // any other type.
            long nID = (long)itemBtn.Tag;
            GotoGroup((int)nID, "Result");
            SelectTreeView((int)nID, "Result");
            var nIndex = SeartchData.GetTagIndex(nID);
            // Storing the clicked hit's index makes the next Enter on the same text continue from
            // that hit; an index of 0 is not stored.
            if (nIndex > 0)
            {
                SeartchText_Tag_Index = nIndex;
            }
        }
        protected override void OnShow()
        {
            // Positions are measured against viewHelp before the search data is built from
            // GroupView. SeartchData stays null until this runs.
            GroupView.UpdatePosition(this.viewHelp);
            this.SeartchData = new LatexHelpGroupViewData(GroupView);
            if(bDebug) GroupView.DumpPosition("viewHelp");
        }
        private void ScrollView_OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer sv = sender as ScrollViewer;
            // A scroll started by GotoGroup is skipped once and its marker is cleared.
            if (ScrollView_Selected_From != null)
            {
                ScrollView_Selected_From = null;
                return;
            }
            // Any other scroll selects the group at the current offset, using the
            // "OnScrollChanged" marker so the selection does not scroll the panel back.
            var item = GroupView.IsOffsetInView(sv.VerticalOffset);
            if (item != null)
            {
                if (bDebug)
                    Console.WriteLine("ScrollView_OnScrollChanged({0}) - {1}", sv.VerticalOffset, item.ID);
                SelectTreeView((int)item.ID, "OnScrollChanged");
            }            
        }
        #endregion
    }
}
