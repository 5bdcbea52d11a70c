/*
 * Turns search-bar input into a StartSearch event, shows the results it is handed back, and
 * reports which result was picked. StartSearch carries no arguments, so its handler reads
 * CurrentKeyword. The handler then calls SetSearchItem with the results, which also hides the
 * loading indicator.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MindNetForWPF.Data;

namespace MindNetForWPF.View.RightView
{
    /// <summary>
    /// SearchContentPage.xaml 的交互逻辑
    /// </summary>
    public partial class SearchContentPage : Grid
    {
        public delegate void DeleWork();
        public event DeleWork StartSearch;
        public delegate void OneArgsDeleWork(SearchNode searchNode);
        public event OneArgsDeleWork SearchItemSelected;

        /// <summary>
        /// The last keyword searched, starting empty; submitting the same keyword again is skipped.
        /// </summary>
        public string CurrentKeyword;
        public SearchContentPage()
        {
            this.InitializeComponent();
            CurrentKeyword = "";
            searchListView.OnSelecting += SearchListView_OnSelecting;
            loading.Visibility = System.Windows.Visibility.Hidden;
            SearchBar.TextChanged+= SearchBarStyle_TextChanged;
        }


        void SearchBarStyle_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only clearing the text triggers a search here, with an empty keyword; other typing
            // waits for SearchStarted. Clearing also resets the keyword, so searching the same
            // word again afterwards is not skipped.
            if (string.IsNullOrEmpty(SearchBar.Text))
            {
                loading.Visibility = System.Windows.Visibility.Visible;
                CurrentKeyword = "";
                if (StartSearch != null)
                {
                    StartSearch();
                }
            }
        }

        private void SearchListView_OnSelecting(object sender, System.Windows.Controls.SelectionChangedCancelEventArgs e)
        {
            List<SearchNode> nodes = new List<SearchNode>();
            if (e.ItemsToSelect != null)
            {
                // Only the first SearchNode among the items being selected is reported; items of
                // any other type are ignored.
                foreach (object item in e.ItemsToSelect)
                {
                    if (item is SearchNode)
                    {
                        SearchNode node = item as SearchNode;
                        if (SearchItemSelected != null)
                            SearchItemSelected(node);
                        break;
                    }
                }
            }
        }

        public void SetSearchItem(List<SearchNode> searchItems)
        {
            //配置搜索完成状态
            loading.Visibility = System.Windows.Visibility.Hidden;
            
            // A null or empty list shows the no-content tip instead of the hidden results.
            if (searchItems != null && searchItems.Count > 0)
            {
                noContentTips.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                noContentTips.Visibility = System.Windows.Visibility.Visible;
            }
            searchListView.ItemsSource = searchItems;
        }

        private void SearchBarStyle_SearchStarted(object sender, HandyControl.Data.FunctionEventArgs<string> e)
        {
            // An empty submitted keyword shows the no-content tip, raises no StartSearch and
            // leaves CurrentKeyword unchanged.
            if(string.IsNullOrEmpty(e.Info))
            {
                noContentTips.Visibility = System.Windows.Visibility.Visible;
                loading.Visibility = System.Windows.Visibility.Hidden;
                return;
            }
            // For example, submitting "a" twice raises StartSearch only once; the loading
            // indicator stays visible until SetSearchItem is called.
            if (!CurrentKeyword.Equals(e.Info))
            {
                loading.Visibility = System.Windows.Visibility.Visible;
                CurrentKeyword = e.Info;
                if (StartSearch != null)
                {
                    StartSearch();
                }
            }
        }
    }
}
