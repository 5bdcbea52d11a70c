/*
 * Shows the local recycle bin as a tree backed by RecycleMG and handles restoring and permanently
 * deleting its top-level entries. LoadRecycleData reads all recycle records on a BackgroundWorker
 * and lets RecycleMG build the nodes there. On completion it binds them and updates the header
 * count, or reruns once if another load was requested meanwhile. Right-clicking records the
 * clicked node for the context menu. Restore only reports the node through RestoreFileEvent, while
 * permanent delete asks for confirmation, loads the workspace or map from the Recycle database,
 * removes it in a transaction, then refreshes the list and selects the next file.
 */
using Business.BusinessModel;
using Business.BusinessModel.Repository;
using DAL;
using Infrastucture;
using Infrastucture.EventNames;
using MindNetForWPF.Data;
using MindNetForWPF.View.Other;
using MindNetForWPF.View.TipWindow;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MindNetForWPF.View.LeftListView
{
    /// <summary>
    /// RecycleListView.xaml 的交互逻辑
    /// </summary>
    public partial class RecycleListView : Grid
    {
        public delegate void EndSearchDelegate();
        public delegate void FileEventArgs(RecycleTreeNode node);
        public delegate void SelectionChange(List<RecycleTreeNode> selectNodes);
        /// <summary>
        /// Created with this view in the constructor; holds the Nodes bound to the tree and is
        /// filled on the worker thread.
        /// </summary>
        public RecycleTreeNodeMgr RecycleMG;
        /// <summary>
        /// Created on the first LoadRecycleData call and reused for every later load.
        /// </summary>
        private BackgroundWorker backgroundWorker;

        /// <summary>
        /// Set when a load is requested while the worker is busy, so the completion handler starts
        /// one more run instead of binding the older result. Several requests during one run still
        /// give a single rerun.
        /// </summary>
        private bool reloadPending = false;

        /// <summary>
        /// Node under the last right-click, or null when the click hit empty space; the menu
        /// handlers act only on this node.
        /// </summary>
        private RecycleTreeNode _rightClickNode;

        /// <summary>
        /// Progress window for permanent deletion; reused while it is open and recreated once it
        /// has been closed.
        /// </summary>
        private ImportLoadingWindow loadingWindow = null;
  
        public event EndSearchDelegate EndSearchEvent;

        public event SelectionChange SelectionChanged;

        public event FileEventArgs RestoreFileEvent;

        public RecycleListView()
        {
            InitializeComponent();

            RecycleMG = new RecycleTreeNodeMgr(this);
            loadingPanel.Visibility = Visibility.Collapsed;
            treeView.OnSelecting += TreeView_OnSelecting;
            treeView.MouseRightButtonDown += TreeView_MouseRightButtonDown;
        }
        /// <summary>
        /// 加载数据时放到任务队列中执行
        /// </summary>
        public void LoadRecycleData()
        {
            // The panel stays visible until a load completes without being cancelled.
            loadingPanel.Visibility = Visibility.Visible;
            if (backgroundWorker == null)
            {
                backgroundWorker = new BackgroundWorker();
                backgroundWorker.WorkerSupportsCancellation = true;
                backgroundWorker.DoWork += BackgroundWorker_DoWork;
                backgroundWorker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
            }
            else
            {
                //cancel then run
                backgroundWorker.CancelAsync();
            }
            // When a load is already running, CancelAsync only sets the flag and a new run is
            // started once that run completes.
            if (backgroundWorker.IsBusy == false)
            {
                // RunWorkerAsync clears any pending cancellation, so the flag set by CancelAsync
                // above does not stop this new run.
                backgroundWorker.RunWorkerAsync();
            }
            else
            {
                reloadPending = true;
            }
        }

        /// <summary>
        /// 页面线程最后
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A queued request restarts the worker before the finished result is bound, so only
            // the newest load updates the view.
            if (reloadPending)
            {
                reloadPending = false;
                backgroundWorker.RunWorkerAsync();
                return;
            }
            if (e.Cancelled == false)
            {
                // An empty node list leaves the current ItemsSource in place, while the header
                // count below still drops to 0.
                if (RecycleMG.Nodes != null && RecycleMG.Nodes.Count > 0)
                {
                    treeView.ItemsSource = RecycleMG.Nodes;
                }
                if (RecycleMG.Nodes != null)
                {
                    headView.SetRecycleItemCount(RecycleMG.Nodes.Count);
                }
                loadingPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 线程池中执行数据查询操作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a thread pool thread, so the nodes are built off the UI thread. The tree is
            // bound only in the completion handler, which BackgroundWorker raises on the UI thread
            // that started the run.
            var backgroundWorker = sender as BackgroundWorker;
            // A cancellation requested before this check ends the run as Cancelled, so the
            // completion handler neither binds nor hides the panel unless a rerun is pending.
            if (backgroundWorker.CancellationPending == true)
            {
                e.Cancel = true;
                return;
            }
            RecycleRepository recycleRepository = new RecycleRepository(DatabaseType.Recycle);
            List<RecycleRecord> recycleRecords = recycleRepository.GetAll();
            RecycleMG.LoadRecycleTreeView(recycleRecords, true);
        }

        private void TreeView_OnSelecting(object sender, SelectionChangedCancelEventArgs e)
        {
            // The event carries only items whose selection changes, so the list passed on holds
            // the newly selected nodes, not the whole selection. Deselected nodes get the color
            // string "Black" and selected ones "#FFFFFFFF".
            List<RecycleTreeNode> selectedNodes = new List<RecycleTreeNode>();
            if (e.ItemsToUnSelect != null)
            {
                foreach (object x in e.ItemsToUnSelect)
                {
                    if (x is RecycleTreeNode)
                    {
                        RecycleTreeNode node = x as RecycleTreeNode;
                        node.FontColor = ConsoleColor.Black.ToString();
                    }
                }
            }
            if (e.ItemsToSelect != null)
            {
                foreach (object x in e.ItemsToSelect)
                {
                    if (x is RecycleTreeNode)
                    {
                        RecycleTreeNode node = x as RecycleTreeNode;
                        node.FontColor = Colors.White.ToString();
                        selectedNodes.Add(node);
                    }
                }
            }
            SelectionChanged?.Invoke(selectedNodes);
        }

        private void TreeView_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Cleared first so that a click on empty space leaves the menu handlers with nothing
            // to act on.
            _rightClickNode = null;
            TreeViewExItem clickTreeViewItem = treeView.GetTreeViewExItem(e.GetPosition(treeView));
            if (clickTreeViewItem != null)
            {
                object t = clickTreeViewItem.DataContext;
                if (t is RecycleTreeNode)
                {
                    RecycleTreeNode treeNode = t as RecycleTreeNode;
                    clickTreeViewItem.IsRightClick = true;
                    _rightClickNode = treeNode;
                    // createMenu returns null for child nodes, so only top-level entries get a
                    // menu; an item whose data is not a RecycleTreeNode leaves the menu unchanged.
                    treeView.ContextMenu = createMenu(treeNode);
                }
            }
            else
            {
                treeView.clearRightItem();
                // createMenu(null) returns null, so right-clicking empty space removes the menu.
                treeView.ContextMenu = createMenu(null);
            }
        }

        /// <summary>
        /// 置为未选中
        /// </summary>
        public void Unselect()
        {
            // Resets the color of every selected node, then clears the selection by passing an
            // empty list.
            foreach (object x in treeView.SelectedItems)
            {
                if (x is RecycleTreeNode)
                {
                    RecycleTreeNode node = x as RecycleTreeNode;
                    node.FontColor = ConsoleColor.Black.ToString();
                }
            }
            List<FileTreeNode> list = new List<FileTreeNode>();
            treeView.SelectItems(list);
        }

        /// <summary>
        /// 右键菜单
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private ContextMenu createMenu(RecycleTreeNode node)
        {
            // Null and nodes with a parent get no menu, so only root entries can be restored or
            // deleted for good.
            if (node == null || node.Parent != null)
            {
                return null;
            }
            ContextMenu contextMenu = new ContextMenu();
            contextMenu.MaxHeight = 600;
            MenuItem itemRestore = MindNetUtil.CreateMenuItem("恢复", item_RestoreFile_Click);
            contextMenu.Items.Add(itemRestore);
            MenuItem itemDelete = MindNetUtil.CreateMenuItem("彻底删除", item_DeleteFile_Click);
            contextMenu.Items.Add(itemDelete);
            return contextMenu;
        }

        /// <summary>
        /// 恢复文件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void item_RestoreFile_Click(object sender, EventArgs e)
        {
            if (_rightClickNode == null)
            {
                return;
            }
            RestoreFile(_rightClickNode);
        }

        private void item_DeleteFile_Click(object sender, EventArgs e)
        {
            if (_rightClickNode == null)
            {
                return;
            }
            RecycleItemDelete(_rightClickNode);
        }

        /// <summary>
        /// Only logs the action and raises RestoreFileEvent; the subscriber does the restore
        /// itself.
        /// </summary>
        public void RestoreFile(RecycleTreeNode treeNode)
        {
            string message = string.Format("用户事件-本地回收站文件恢复");
            TrackedMessage trackedMessage = new TrackedMessage(message, MessageType.userEvent, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
            RestoreFileEvent?.Invoke(treeNode);
        }

        public void UpdateRecycleList()
        {
            // The count is read directly from the database so the header changes at once; the
            // reload then rebuilds the tree in the background and sets the count again from its
            // nodes.
            RecycleRepository recycleRepository = new RecycleRepository(DatabaseType.Recycle);
            List<RecycleRecord> recycleRecords = recycleRepository.GetAll();
            headView.SetRecycleItemCount(recycleRecords.Count);
            LoadRecycleData();
        }

        private void RecycleItemDelete(RecycleTreeNode treeNode)
        {
            string message = string.Format("用户事件-本地回收站彻底删除文件");
            TrackedMessage trackedMessage = new TrackedMessage(message, MessageType.userEvent, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);

            // A node without a MapModel throws before any dialog is shown.
            MapModel mapModel = treeNode.MapModel;
            if (mapModel == null)
            {
                throw new Exception();
            }
            MessageBoxResult messageBoxResult = MessageBoxUtil.ShowQuestion("确定要彻底删除该文件吗?", "注意！删除后无法找回");
            // Both OK and Yes count as confirmation; any other result leaves the entry untouched.
            if (messageBoxResult == MessageBoxResult.OK || messageBoxResult== MessageBoxResult.Yes)
            {
                DeleteRecycleData(treeNode);
            }
        }

        private void DeleteRecycleData(RecycleTreeNode treeNode)
        {
            //显示加载提示窗口
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // A progress window that is still open is reused instead of opening a second one.
                if (loadingWindow == null || loadingWindow.IsClosed == true)
                {
                    loadingWindow = new ImportLoadingWindow();
                    loadingWindow.ShowAsynchronously();
                }
                loadingWindow.SetTitle("正在恢复，请稍后...");
            }));

            MapModel mapModel = treeNode.MapModel;
            RecycleRepository recycleRepository = new RecycleRepository(DatabaseType.Recycle);
            try
            {
                // A map that is its workspace's root file stands for the whole workspace, so the
                // workspace is loaded and deleted; any other map is loaded and deleted on its own.
                if (mapModel.WorkSpaceModel != null && mapModel.WorkSpaceModel.rootFileModel == mapModel)
                {
                    LocalDataLoader.LoadWorkspaceAsync(mapModel.WorkSpaceModel, DatabaseType.Recycle, (workspace, success) =>
                    {
                        if (success && workspace != null)
                        {
                            WorkSpaceModel workSpaceModel = mapModel.WorkSpaceModel;
                            //删除图片
                            if (workSpaceModel.rootFileModel != null)
                            {
                                // The root's images are removed from the main SQLite database,
                                // outside the Recycle transaction below.
                                MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
                                //逻辑从回收站删除了，图片资源从主数据库删除
                                mapRepository.DeleteAllImage(workSpaceModel.rootFileModel);
                            }

                            TransactionManager manager = new TransactionManager(DatabaseType.Recycle);
                            // The recycle record, found by the workspace identifier, and the
                            // workspace rows are removed together in one Recycle transaction.
                            manager.ExecuteTransaction(() =>
                            {
                                //彻底删除
                                RecycleRecord recycleRecord = recycleRepository.GetModel(workSpaceModel.identifier);
                                recycleRepository.DeleteByRecursion(recycleRecord);

                                WorkSpaceRepository workSpaceRepository = new WorkSpaceRepository(DatabaseType.Recycle);
                                workSpaceRepository.DeleteByRecursion(workSpaceModel);
                            });

                            Thread.Sleep(50);
                            // Dispatcher.Invoke runs the UI work on the UI thread, whatever thread
                            // the load callback uses. The window closes first; then the node is
                            // removed, the list reloaded and the next file opened.
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                if (loadingWindow != null && loadingWindow.IsClosed == false)
                                {
                                    loadingWindow.Close();
                                }
                            }));
                            this.Dispatcher.Invoke(() =>
                            {
                                RecycleMG.DeleteNode(treeNode);
                                UpdateRecycleList();
                                OpenNextRecycleRecordFile();
                            });
                        }
                        else
                        {
                            // After a failed or empty load the window is closed before the error
                            // is shown, and nothing is deleted.
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                if (loadingWindow != null && loadingWindow.IsClosed == false)
                                {
                                    loadingWindow.Close();
                                }
                            }));
                            MessageBoxUtil.ShowError("彻底删除失败", null);
                        }
                    });
                }
                else
                {
                    LocalDataLoader.LoadMapAsync(mapModel, DatabaseType.Recycle, (map, success) =>
                    {
                        if (success && map != null)
                        {
                            TransactionManager manager = new TransactionManager(DatabaseType.Recycle);
                            // For a single map, the record, its images and the map rows all go in
                            // one transaction; here the images are deleted from the Recycle
                            // database, not the main one.
                            manager.ExecuteTransaction(() =>
                            {
                                //彻底删除
                                RecycleRecord recycleRecord = recycleRepository.GetModel(mapModel.Identifier);
                                recycleRepository.DeleteByRecursion(recycleRecord);

                                MapRepository mapRepository = new MapRepository(DatabaseType.Recycle);
                                mapRepository.DeleteAllImage(mapModel);
                                mapRepository.DeleteByRecursion(mapModel);
                            });

                            Thread.Sleep(50);
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                if (loadingWindow != null && loadingWindow.IsClosed == false)
                                {
                                    loadingWindow.Close();
                                }
                            }));
                            this.Dispatcher.Invoke(() =>
                            {
                                RecycleMG.DeleteNode(treeNode);
                                UpdateRecycleList();
                                OpenNextRecycleRecordFile();
                            });
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                if (loadingWindow != null && loadingWindow.IsClosed == false)
                                {
                                    loadingWindow.Close();
                                }
                            }));
                            MessageBoxUtil.ShowError("彻底删除失败", null);
                        }
                    });
                }
            }
            catch (Exception)
            {
                // Any exception caught here closes the progress window and shows the same error as
                // a failed load.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (loadingWindow != null && loadingWindow.IsClosed == false)
                    {
                        loadingWindow.Close();
                    }
                }));
                MessageBoxUtil.ShowError("彻底删除失败", null);
            }
        }

        /// <summary>
        /// 打开下一个回收站文件
        /// 1.获取下一个map
        /// 2.下一个文件存在，根据下一个mapid，找到绑定的recycleTreeNode,为该node展开全部父节点
        /// 3.选中该节点
        /// 4.最终打开下一个
        /// </summary>
        private void OpenNextRecycleRecordFile()
        {
            string message = string.Format("用户事件-本地回收站预览文件");
            TrackedMessage trackedMessage = new TrackedMessage(message, MessageType.userEvent, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);

            // When RecycleMG has no next map, only the log entry is sent.
            MapModel nextMap = RecycleMG.GetNextRenderMap();
            if (nextMap != null)
            {
                RecycleTreeNode nextTreeNode = RecycleMG.GetTreeNode(nextMap.Identifier);
                RecycleMG.ExpandParent(nextTreeNode);
                RecycleMG.SetSelectNode(nextMap.Identifier);
                List<RecycleTreeNode> selectedNodes = new List<RecycleTreeNode>();
                selectedNodes.Add(nextTreeNode);
                // Raising SelectionChanged with this single node lets subscribers open it as if
                // the user had selected it.
                SelectionChanged?.Invoke(selectedNodes);
            }
        }
    }
}
