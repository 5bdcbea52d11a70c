/*
 * Shows a modal window for comparing local and cloud workspaces during sync. Show merges the two
 * root files into local and cloud map lists, loads them into the matching trees, and opens one
 * shared window as a dialog from a worker thread. Picking a single map file in any list previews
 * it in the embedded center panel. When needed, its content is fetched from the cloud first, and
 * the selection in the other lists is then cleared. Closing the window drops the shared instance,
 * so the next Show builds a fresh one.
 */
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.BusinessModel.Test;
using Business.Enum;
using MindNetForWPF.Data;
using MindNetForWPF.Data.Sync.ConflictHandle;
using MindNetForWPF.View.CenterPanel;
using System.Threading;
using System.Windows;

namespace MindNetForWPF.View.Sync.ConflictHandle
{
    /// <summary>
    /// SyncFileSelectWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SyncFileSelectWindow : Window
    {
        /// <summary>
        /// A closed WPF window cannot be shown again, so the Closed handler nulls this field and
        /// Show then creates a new window.
        /// </summary>
        private static SyncFileSelectWindow syncFileSelectWindow = null;
        private SyncFileTreeNodeMgr localSyncFileTreeNodeMgr { get; set; }
        private SyncFileTreeNodeMgr cloudSyncFileTreeNodeMgr { get; set; }
        private SyncFileTreeNodeMgr mergedSyncFileTreeNodeMgr { get; set; }
        /// <summary>
        /// Starts true so the first Show loads data. While it is false, further Show calls do
        /// nothing.
        /// </summary>
        private bool isClosed = true;
        public SyncFileSelectWindow()
        {
            InitializeComponent();
            // Hides the center panel's tabs, fold buttons and map tool, so the panel serves only
            // to preview maps.
            this.centerPanel.tabControl.Visibility = Visibility.Hidden;
            this.centerPanel.fileListFoldBtn.Visibility = Visibility.Hidden;
            this.centerPanel.rightViewFoldBtn.Visibility = Visibility.Hidden;
            this.centerPanel.mapTool.Visibility = Visibility.Hidden;
            this.Closed += SyncFileSelectWindow_Closed;
            localSyncFileTreeNodeMgr = new SyncFileTreeNodeMgr(this.localListView.treeView);
            cloudSyncFileTreeNodeMgr = new SyncFileTreeNodeMgr(this.cloudListView.treeView);
            mergedSyncFileTreeNodeMgr = new SyncFileTreeNodeMgr(this.mergedListView.treeView);
            // All three lists share one handler, which receives the list that raised the event.
            localListView.SelectionChanged += ListView_SelectionChanged;
            cloudListView.SelectionChanged += ListView_SelectionChanged;
            mergedListView.SelectionChanged += ListView_SelectionChanged;
        }

        private void SyncFileSelectWindow_Closed(object sender, System.EventArgs e)
        {
            syncFileSelectWindow = null;
            isClosed = true;
        }

        /// <summary>
        /// 测试
        /// </summary>
        public static void ShowTest()
        {
            // Builds conflicting sample workspaces and opens them through the normal Show path.
            TestDataGenerate.GenerateConlictsData(out var localWorkspace, out var cloudWorkspace);
            Show(localWorkspace, cloudWorkspace);
        }

        /// <summary>
        /// 显示窗口
        /// </summary>
        /// <param name="cloudWorkspace"></param>
        /// <param name="localWorkspace"></param>
        public static void Show(WorkSpaceModel localWorkspace, WorkSpaceModel cloudWorkspace)
        {
            if (syncFileSelectWindow == null)
            {
                syncFileSelectWindow = new SyncFileSelectWindow();
            }
            if (syncFileSelectWindow.isClosed)
            {
                syncFileSelectWindow.isClosed = false;
                // A null workspace throws here. The trees are refreshed only when the merge yields
                // both lists; otherwise they keep whatever they already held.
                var localRootFile = localWorkspace.rootFileModel;
                var cloudRootFile = cloudWorkspace.rootFileModel;
                SyncFileMergeHelper.MergeFile(localRootFile, cloudRootFile, out var localMapList, out var cloudMapList);
                if (localMapList != null && cloudMapList != null)
                {
                    syncFileSelectWindow.localSyncFileTreeNodeMgr.ClearAllNodes();
                    syncFileSelectWindow.localSyncFileTreeNodeMgr.LoadCloudTreeNode(localMapList);
                    syncFileSelectWindow.cloudSyncFileTreeNodeMgr.ClearAllNodes();
                    syncFileSelectWindow.cloudSyncFileTreeNodeMgr.LoadCloudTreeNode(cloudMapList);
                }
                // Opening the dialog from a new thread keeps the caller from blocking while the
                // modal window stays open.
                var thread = new Thread(ShowInMainThread);
                thread.Start();
            }
        }

        private static void ShowInMainThread()
        {
            // ShowDialog must run on the UI thread. Dispatcher.Invoke blocks this worker thread
            // until the dialog closes.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                syncFileSelectWindow.ShowDialog();
            });
        }

        private void LoadData(WorkSpaceModel localWorkspace, WorkSpaceModel cloudWorkspace)
        {
            var localRootFile = localWorkspace.rootFileModel;
            var cloudRootFile = cloudWorkspace.rootFileModel;
        }

        private void ListView_SelectionChanged(SyncFileSelectListView syncFileSelectListView, System.Collections.Generic.List<SyncFileTreeNode> selectNodes)
        {
            // Only a single selected node of file type is previewed. Folders and multi-selections
            // are ignored.
            if (selectNodes.Count == 1)
            {
                var selectedNode = selectNodes[0];
                if (selectedNode.SyncMapModel.FileType == MMMapType.File)
                {
                    MapModel selectMapmodel = selectedNode.SyncMapModel.MapModel;
                    var skinInfo = SkinManager.GetSkinInfo(selectMapmodel);
                    // A null root node means the map's content is not loaded yet, so it is
                    // requested from the cloud behind a loading indicator. On failure the
                    // indicator is hidden and nothing is shown.
                    if (selectedNode.SyncMapModel.MapModel.RootNodeModel == null)
                    {
                        centerPanel.mindMap.ShowLoadingHud(true);
                        CloudDataTransMg.GetInstance().RequestCloudMapData(selectedNode.SyncMapModel.MapModel, (success, dataRequestResult) =>
                        {
                            //请求导图详細内容
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (success)
                                {
                                    LoadData();
                                }
                                else
                                {
                                    centerPanel.mindMap.ShowLoadingHud(false);
                                }
                            });
                        });
                    }
                    else
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            LoadData();
                        });
                    }

                    // Loads the map with its skin using DatabaseType.Tmp. Only after the load
                    // completes does it clear the selection in the two lists other than the one
                    // that raised the event, comparing the lists by reference.
                    async void LoadData()
                    {
                        await centerPanel.mindMap.LoadData(selectedNode.SyncMapModel.MapModel, skinInfo, DAL.DatabaseType.Tmp, false);
                        if (localListView != syncFileSelectListView)
                        {
                            localListView.Unselect();
                        }
                        if (cloudListView != syncFileSelectListView)
                        {
                            cloudListView.Unselect();
                        }
                        if (mergedListView != syncFileSelectListView)
                        {
                            mergedListView.Unselect();
                        }
                    }

                }
            }
        }

        private void ClearMindMapCanvas()
        {
            Application.Current.Dispatcher.Invoke(new System.Action(() =>
            {
                centerPanel.mindMap.Clear();
            }));
        }
    }
}
