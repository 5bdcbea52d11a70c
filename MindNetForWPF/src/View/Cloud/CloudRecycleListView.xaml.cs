/*
 * Shows cloud recycle-bin files in a tree view and passes restore and permanent-delete requests to
 * the CloudRecycleTreeNodeMgr in FileMG. Selection changes recolor nodes, black when unselected
 * and white when selected, and the newly selected file nodes go out through SelectionChanged. A
 * right click stores the clicked FileTreeNode in _rightClickNode and builds a context menu for
 * top-level nodes only. Both menu actions ask for confirmation before calling the manager.
 * UpdateLoadingState switches only the loading and error/retry panels, and retry publishes
 * RefreshCloudRecycleList.
 */
using Business;
using Infrastucture;
using Infrastucture.EventNames;
using MindNetCommon;
using MindNetForWPF.Data;
using MindNetForWPF.Enum;
using MindNetForWPF.View.LeftListView;
using MindNetForWPF.View.TipWindow;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MindNetForWPF.View.Cloud
{
    /// <summary>
    /// CloudRecycleListView.xaml 的交互逻辑
    /// </summary>
    public partial class CloudRecycleListView : UserControl
    {
        public delegate void SelectionChange(List<FileTreeNode> selectNodes);
        public event SelectionChange SelectionChanged;
        private FileTreeNode _rightClickNode;
        /// <summary>
        /// Assigned from outside. While it is null, Unselect skips it and the confirmed menu
        /// actions do nothing.
        /// </summary>
        public CloudRecycleTreeNodeMgr FileMG;
        public CloudRecycleListView()
        {
            InitializeComponent();
            // OnSelecting supplies both the items being selected and those being unselected, used
            // for recoloring and for SelectionChanged.
            treeView.OnSelecting += TreeView_OnSelecting;
            this.treeView.MouseRightButtonDown += TreeView_MouseRightButtonDown;
            errorRetryPanel.RetryHandler += ErrorRetryPanel_RetryHandler;
        }

        private void ErrorRetryPanel_RetryHandler()
        {
            // Retry asks for a reload of the recycle list through its own event, separate from the
            // cloud file list's refresh.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<RefreshCloudRecycleList>().Publish(true);
        }
        /// <summary>
        /// Clears the manager's CurrentMapModel, paints the current selection black, then selects
        /// an empty list. SelectedItems is read before it is replaced, so the loop sees the old
        /// nodes.
        /// </summary>
        public void Unselect()
        {
            if(FileMG!=null)
            FileMG.CurrentMapModel = null;
            var prevNodes = treeView.SelectedItems;
            foreach (var node in prevNodes)
            {
                if (node is FileTreeNode)
                {
                    var fileTreeNode = node as FileTreeNode;
                    fileTreeNode.FontColor = ConsoleColor.Black.ToString();
                }
            }
            this.treeView.SelectItems(new List<FileTreeNode>());
        }

        #region 加载状态
        public void UpdateLoadingState(LoadState loadState)
        {
            // Runs synchronously on the UI thread, so callers on worker threads block until the
            // panels change. No refresh button is toggled here, unlike in the file list.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                switch (loadState)
                {
                    case LoadState.Loading:
                        loadingPanel.Visibility = Visibility.Visible;
                        errorRetryPanel.Visibility = Visibility.Collapsed;
                        break;
                    case LoadState.Done:
                        loadingPanel.Visibility = Visibility.Collapsed;
                        errorRetryPanel.Visibility = Visibility.Collapsed;
                        break;
                    case LoadState.Error:
                        loadingPanel.Visibility = Visibility.Collapsed;
                        errorRetryPanel.Visibility = Visibility.Visible;
                        break;
                    // Any other LoadState leaves both panels unchanged.
                    default:
                        break;
                }
            }));
        }

        #endregion 加载状态
        /// <summary>
        /// Only ItemsToSelect fills selectNodes, so listeners receive just the nodes being added; a
        /// pure deselection sends an empty list. Items that are not FileTreeNode are skipped in
        /// both loops.
        /// </summary>
        void TreeView_OnSelecting(object sender, System.Windows.Controls.SelectionChangedCancelEventArgs e)
        {
            // The statistics message goes out on every selection change, deselections included.
            var placeMsg = new TrackedMessage("用户事件-右侧列表-预览云端回收站列表文件", MessageType.PLACE_STATISTICS);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(placeMsg);

            List<FileTreeNode> selectNodes = new List<FileTreeNode>();
            if (e.ItemsToUnSelect != null)
            {
                foreach (var node in e.ItemsToUnSelect)
                {
                    if (node is FileTreeNode)
                    {
                        var fileTreeNode = node as FileTreeNode;
                        // "Black" comes from ConsoleColor's name, while the white below is the hex
                        // string "#FFFFFFFF" from Colors.White.
                        fileTreeNode.FontColor = ConsoleColor.Black.ToString();
                    }
                }
            }
            if (e.ItemsToSelect != null)
            {
                foreach (var node in e.ItemsToSelect)
                {
                    if (node is FileTreeNode)
                    {
                        var fileTreeNode = node as FileTreeNode;
                        fileTreeNode.FontColor = Colors.White.ToString();
                        selectNodes.Add(fileTreeNode);
                    }
                }
            }

            //选中了某个文件
            SelectionChanged?.Invoke(selectNodes);
        }
        #region 右击菜单栏
        /// <summary>
        /// 右击 File 的事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void TreeView_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Cleared first so a press on empty space or a non-file item leaves no earlier node
            // for the menu handlers.
            _rightClickNode = null;
            // Finds the item container under the pointer, using coordinates relative to the tree.
            var item = treeView.GetTreeViewExItem(e.GetPosition(treeView));
            if (item != null)
            {
                var _model = item.DataContext;
                if (_model is FileTreeNode)
                {
                    var node = _model as FileTreeNode;
                    // Flags the item as the right-click target; the else branch calls
                    // clearRightItem instead.
                    item.IsRightClick = true;
                    _rightClickNode = node;
                    treeView.ContextMenu = createMenu(node);
                }
            }
            else
            {
                this.treeView.clearRightItem();
                // With no node, createMenu returns null, so empty space shows no menu.
                treeView.ContextMenu = createMenu();
            }
        }

        /// <summary>
        /// Returns null for a missing node or for a child node. A node without a Parent gets a menu
        /// with restore and permanent-delete items, capped at 600 units tall.
        /// </summary>
        private ContextMenu createMenu(FileTreeNode node = null)
        {
            if (node == null)
            {
                return null;
            }

            //子节点不显示菜单
            if (node!=null && node.Parent != null)
            {
                return null;
            }
            ContextMenu cm = new ContextMenu();
            cm.MaxHeight = 600;
            MenuItem download_local = MindNetUtil.CreateMenuItem("恢复数据", item_RestoreRecycleData_Click);
            cm.Items.Add(download_local);

            MenuItem item_delete = MindNetUtil.CreateMenuItem("彻底删除", item_DeleteRecycleData_Click);
            cm.Items.Add(item_delete);
            return cm;
        }

        private void item_RestoreRecycleData_Click(object sender, EventArgs e)
        {
            var placeMsg = new TrackedMessage("用户事件-右侧列表-恢复选中的云端回收站文件", MessageType.PLACE_STATISTICS);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(placeMsg);
            if (_rightClickNode == null)
            {
                return;
            }
            // Restore proceeds only when the answer is OK or Yes; any other result cancels it.
            var result = MessageBoxUtil.ShowQuestion("是否要恢复选中的数据?", "恢复后可以再次从云端数据中查看");

            if (result == MessageBoxResult.OK || result == MessageBoxResult.Yes)
            {
                FileMG?.RestoreRecycleFile(_rightClickNode);
            }
        }

        private void item_DeleteRecycleData_Click(object sender, EventArgs e)
        {
            var placeMsg = new TrackedMessage("用户事件-右侧列表-彻底删除选中的云端回收站文件", MessageType.PLACE_STATISTICS);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(placeMsg);
            if (_rightClickNode == null)
            {
                return;
            }
            // The warning says the deletion can't be undone; as with restore, only OK or Yes
            // continues.
            var result = MessageBoxUtil.ShowQuestion("是否要彻底删除选中的数据?", "删除后再也不能恢复该数据!");

            if (result == MessageBoxResult.OK || result == MessageBoxResult.Yes)
            {
                FileMG?.DeleteRecycleFile(_rightClickNode);
            }
        }

        #endregion
    }
}
