/*
 * Shows cloud files in a tree view and passes user actions to the CloudFileTreeNodeMgr assigned to
 * FileMG. Selection changes recolor nodes, black when unselected and white when selected, and the
 * newly selected file nodes are reported through SelectionChanged. A right click stores the
 * clicked FileTreeNode in _rightClickNode and builds a context menu whose download and recycle
 * handlers act on that stored node. UpdateLoadingState switches the loading panel, the error/retry
 * panel and the header's refresh button. Retry publishes the same RefreshCloudFileList event as
 * the header, and each user action also publishes a statistics TrackedMessage.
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
    /// CloudFileListView.xaml 的交互逻辑
    /// </summary>
    public partial class CloudFileListView : UserControl
    {
        public delegate void FileEventArgs(FileTreeNode fileTreeNode);
        public event SelectionChange SelectionChanged;
        public delegate void SelectionChange(List<FileTreeNode> selectNodes);
        /// <summary>
        /// Node under the pointer at the last right press. It is reset to null on every press, and
        /// the menu handlers return early while it is null.
        /// </summary>
        private FileTreeNode _rightClickNode;

        /// <summary>
        /// Manager that performs downloads and cloud deletions. It is assigned from outside; while
        /// it is null, Unselect skips it and the menu actions do nothing.
        /// </summary>
        public CloudFileTreeNodeMgr FileMG;
        public CloudFileListView()
        {
            InitializeComponent();
            // OnSelecting supplies both the items about to be selected and those about to be
            // unselected. TreeView_OnSelecting uses them for recoloring and for SelectionChanged.
            treeView.OnSelecting += TreeView_OnSelecting;
            this.treeView.MouseRightButtonDown += TreeView_MouseRightButtonDown;
            errorRetryPanel.RetryHandler += ErrorRetryPanel_RetryHandler;
        }

        private void ErrorRetryPanel_RetryHandler()
        {
            // Retry reuses the header's refresh event, so one subscriber handles both the refresh
            // button and a retry after an error.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<RefreshCloudFileList>().Publish(true);
        }

        /// <summary>
        /// Clears the selection. It drops the manager's CurrentMapModel, paints each currently
        /// selected file node black, then selects an empty list.
        /// </summary>
        public void Unselect()
        {
            if(FileMG!=null)
            FileMG.CurrentMapModel = null;
            // SelectedItems is read before the selection is replaced with the empty list, so the
            // loop still sees the old nodes.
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
            // Dispatcher.Invoke runs the switch synchronously on the UI thread, so worker threads
            // may call this method; the caller blocks until the controls are updated.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                switch (loadState)
                {
                    case LoadState.Loading:
                        loadingPanel.Visibility = Visibility.Visible;
                        errorRetryPanel.Visibility = Visibility.Collapsed;
                        // The refresh button is disabled only in the Loading state, and both Done
                        // and Error enable it again.
                        fileListHeader.refreshBtn.IsEnabled = false;
                        break;
                    case LoadState.Done:
                        loadingPanel.Visibility = Visibility.Collapsed;
                        errorRetryPanel.Visibility = Visibility.Collapsed;
                        fileListHeader.refreshBtn.IsEnabled = true;
                        break;
                    case LoadState.Error:
                        loadingPanel.Visibility = Visibility.Collapsed;
                        errorRetryPanel.Visibility = Visibility.Visible;
                        fileListHeader.refreshBtn.IsEnabled = true;
                        break;
                    // Any other LoadState leaves all three controls unchanged.
                    default:
                        break;
                }
            }));
        }

        #endregion 加载状态
        public void UpdateFileCount(int count)
        {
            fileListHeader.UpdateFileCount(count);
        }
        /// <summary>
        /// ItemsToSelect alone fills selectNodes, so SelectionChanged gets only the nodes being
        /// added and not the whole resulting selection. A pure deselection passes an empty list.
        /// Items that are not FileTreeNode are skipped in both loops.
        /// </summary>
        void TreeView_OnSelecting(object sender, System.Windows.Controls.SelectionChangedCancelEventArgs e)
        {
            // The statistics message is sent on every selection change, deselections included.
            var placeMsg = new TrackedMessage("用户事件-右侧列表-预览云端文件列表选中文件", MessageType.PLACE_STATISTICS);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(placeMsg);

            List<FileTreeNode> selectNodes = new List<FileTreeNode>();
            if (e.ItemsToUnSelect != null)
            {
                foreach (var node in e.ItemsToUnSelect)
                {
                    if (node is FileTreeNode)
                    {
                        var fileTreeNode = node as FileTreeNode;
                        // ConsoleColor.Black.ToString() gives the name "Black", while
                        // Colors.White.ToString() gives the hex form "#FFFFFFFF". FontColor
                        // therefore receives both named and hex color strings.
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
            // Cleared first so that a press on empty space or on a non-file item leaves no earlier
            // node for the menu handlers.
            _rightClickNode = null;
            // Hit-tests the pointer position, measured relative to the tree, to find the item
            // container under it.
            var item = treeView.GetTreeViewExItem(e.GetPosition(treeView));
            if (item != null)
            {
                var _model = item.DataContext;
                if (_model is FileTreeNode)
                {
                    var node = _model as FileTreeNode;
                    // Marks the item as the right-click target; a press on empty space calls
                    // clearRightItem instead.
                    item.IsRightClick = true;
                    _rightClickNode = node;
                    treeView.ContextMenu = createMenu(node);
                }
            }
            else
            {
                this.treeView.clearRightItem();
                // createMenu with no node returns null, so empty space shows no context menu.
                treeView.ContextMenu = createMenu();
            }
        }

        /// <summary>
        /// Returns null without a node. Otherwise it returns a menu, at most 600 units tall, with a
        /// download item and a move-to-recycle-bin item, both acting on _rightClickNode rather than
        /// on the node passed in.
        /// </summary>
        private ContextMenu createMenu(FileTreeNode node = null)
        {
            if (node==null)
            {
                return null;
            }
            ContextMenu cm = new ContextMenu();
            cm.MaxHeight = 600;
            MenuItem download_local = MindNetUtil.CreateMenuItem("下载到本地", item_Download2Local_Click);
            cm.Items.Add(download_local);

            MenuItem item_delete = MindNetUtil.CreateMenuItem("移入到回收站", item_RecycleFile_Click);
            cm.Items.Add(item_delete);
            return cm;
        }
        private void item_Download2Local_Click(object sender, EventArgs e)
        {
            var placeMsg = new TrackedMessage("用户事件-右侧列表-下载云端文件列表选中的文件", MessageType.PLACE_STATISTICS);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(placeMsg);
            if (_rightClickNode == null)
            {
                return;
            }

            // Download starts without confirmation; the null-conditional call skips it while no
            // manager is assigned.
            FileMG?.DownloadFile(_rightClickNode);
        }

        private void item_RecycleFile_Click(object sender, EventArgs e)
        {
            var placeMsg = new TrackedMessage("用户事件-右侧列表-将云端文件列表中选中的文件移入云端回收站", MessageType.PLACE_STATISTICS);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(placeMsg);
            if (_rightClickNode == null)
            {
                return;
            }
            // Moving the file to the recycle bin goes ahead only when the answer is OK or Yes; any
            // other result cancels it.
            var result = MessageBoxUtil.ShowQuestion("确定要删除该文件吗?", "删除的文件可以从云端回收站中恢复");

            if (result == MessageBoxResult.OK || result == MessageBoxResult.Yes)
            {
                FileMG?.DeleteCloudFile(_rightClickNode);
            }
        }
        #endregion
    }
}
