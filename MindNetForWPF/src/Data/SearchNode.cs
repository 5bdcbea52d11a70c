/*
 * Builds the nodes of a search-result tree: a map or folder entry, or a matching node with its
 * display text and keyword highlight range. Nodes link through AddChild, which fills Children and
 * sets Parent together. The IsNormal and IsFlowChart flags pick which template shows, and they
 * raise PropertyChanged so bindings update. The node-hit constructor shortens long text so the
 * keyword stays visible, and records where the keyword sits in the shown name.
 */
using FormulaTextEditor.Render;
using System;
using System.Drawing;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace MindNetForWPF.Data
{
    /// <summary>
    /// Searchノード
    /// </summary>
    public class SearchNode : TreeNodeBase, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// An empty name, the default, tells WPF bindings that all properties changed.
        /// </summary>
        protected void OnPropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null) { PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName)); }
        }

        /// <summary>
        /// 子Searchノードリスト
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<SearchNode> Children
        {
            get;
            set;
        }

        /// <summary>
        /// 親Searchノード
        /// </summary>
        public SearchNode Parent
        {
            get;
            set;
        }

        /// <summary>
        /// Only the node-hit constructor sets this, so map and folder nodes return null from Range.
        /// </summary>
        private Behaviors.ISelectionRange _Range;

        private Visibility isNormal = Visibility.Collapsed;
        public Visibility IsNormal
        {
            get { return isNormal; }
            set
            {
                // The comparison means setting the same value again raises no notification.
                if (isNormal != value)
                {
                    isNormal = value;
                    OnPropertyChanged("IsNormal");
                }
            }
        }

        private Visibility isFlowChart = Visibility.Collapsed;
        public Visibility IsFlowChart
        {
            get { return isFlowChart; }
            set
            {
                if (isFlowChart != value)
                {
                    isFlowChart = value;
                    OnPropertyChanged("IsFlowChart");
                }
            }
        }

        public object Tag
        {
            get;
            set;
        }

        public Behaviors.ISelectionRange Range
        {
            get { return _Range; }
        }

        public string FullName
        {
            get;
            set;
        }

        public SearchNode(Business.BusinessModel.MapModel mapModel)
        {
            this.Children = new System.Collections.ObjectModel.ObservableCollection<SearchNode>();

            this.Tag = mapModel;
            this.IsExpanded = true;
            this.AllowDrag = false;
            this.AllowInsert = false;
            this.AllowDrop = false;
            // Folders keep both flags at their Collapsed defaults, so neither the normal nor the
            // flow-chart template shows for them.
            if (mapModel.FileType == Business.Enum.MMMapType.Folder)
            {
                this.IconPath = "/MindNetForWPF;component/Resource/Img/list_folder_icon@2x.png";
            }
            else if (mapModel.FileType == Business.Enum.MMMapType.File)
            {
                this.IconPath = "/MindNetForWPF;component/Resource/Img/list_map_icon@2x.png";
                if (mapModel.ItemType == Business.Enum.MMItemType.FlowChart)
                {
                    this.IsNormal = Visibility.Collapsed;
                    this.IsFlowChart = Visibility.Visible;
                }
                else
                {
                    this.IsNormal = Visibility.Visible;
                    this.IsFlowChart = Visibility.Collapsed;
                }
            }
            this.Name = mapModel.Name;
            this.FullName = mapModel.Name;
        }

        /// <summary>
        /// Use this rather than Children.Add, which would leave the child's Parent unset.
        /// </summary>
        public void AddChild(SearchNode child)
        {
            this.Children.Add(child);
            child.Parent = this;
        }

        public SearchNode(Business.BusinessModel.NodeModel nodeModel, string searchContent, string keyword)
        {
            this.Children = new System.Collections.ObjectModel.ObservableCollection<SearchNode>();

            this.Tag = nodeModel;
            this.IsExpanded = true;
            this.AllowDrag = false;
            this.AllowInsert = false;
            this.AllowDrop = false;
            this.IconPath = "/MindNetForWPF;component/Resource/Img/list_map_icon@2x.png";
            if (nodeModel.MapModel.ItemType == Business.Enum.MMItemType.FlowChart)
            {
                this.IsNormal = Visibility.Collapsed;
                this.IsFlowChart = Visibility.Visible;
            }
            else
            {
                this.IsNormal = Visibility.Visible;
                this.IsFlowChart = Visibility.Collapsed;
            }

            string content = searchContent;
            int index = content.IndexOf(keyword);
            // Shortening only applies when the keyword is found past the start; -1 (absent) and 0
            // (already at the start) skip it.
            if (index > 0)
            {
                Typeface typeface = NodeRender.GetInstance().DefaultDrawer.Typeface;
                string reduced = content.Substring(0, index);
                FormattedText formatted = new FormattedText(content, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, typeface, 12, System.Windows.Media.Brushes.White);
                // The cast truncates and adding 1 rounds up, so a width of 399.3 becomes 400.
                double width = (int)(formatted.Width) + 1;
                double height = (int)(formatted.Height) + 1;
                // Text that fits in 400 by 60 at size 12 is shown whole.
                if (width > 400 || height > 60)
                {
                    formatted = new FormattedText(reduced, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, typeface, 12, System.Windows.Media.Brushes.White);
                    width = (int)(formatted.Width) + 1;
                    height = (int)(formatted.Height) + 1;
                    // If the text before the keyword is itself wider than 100 or taller than 20,
                    // it is cut off. For example, a long prefix before "abc" gives "...abc" plus
                    // the rest of the text.
                    if (width > 100 || height > 20)
                    {
                        this.Name = "..." + content.Substring(index);
                    }
                }
            }

            // When no shortening assigned Name and it is empty, the full search text is shown.
            if (string.IsNullOrEmpty(this.Name))
            {
                this.Name = searchContent;
            }

            // The keyword is found again in the shown name, because shortening moves it. In
            // "...abc def" with keyword "abc", index is 3 and end is 6.
            index = this.Name.IndexOf(keyword);
            int end = index + keyword.Length;
            this._Range = new SelectionRange(index, end);
            // FullName keeps the unshortened text even when Name begins with "...".
            this.FullName = searchContent;
        }
    }
}
