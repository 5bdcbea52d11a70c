/*
 * Browses recorded sync runs and replays them. Records come from SyncRecordMg, newest first.
 * Selecting a record fills three file lists (local, cloud, synced) on a background thread.
 * Selecting a file in any list deselects the other two and draws that file's mind map in the
 * center panel. Double-clicking a record wraps its local and cloud files in fresh workspaces, runs
 * FileSyncManager.SyncTest on them in the background, and then shows the local side in the synced
 * list. A static flag shared by all instances stops ShowSyncRecord from loading again while a
 * window is open, and closing resets it.
 */
using Business.BusinessModel;
using MindNetForWPF.Data.SyncTest;
using MindNetForWPF.View.Cloud;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MindNetForWPF.Data.SyncVisualization
{
    /// <summary>
    /// SyncVisualizationWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SyncVisualizationWindow : Window
    {
        /// <summary>
        /// Static, so one flag covers every instance: it is true until ShowSyncRecord runs and is
        /// set back to true in OnClosed.
        /// </summary>
        protected static bool isClosed = true;
        public SyncVisualizationWindow()
        {
            InitializeComponent();

            // 关闭侧栏操作
            centerPanel.tabControl.Visibility = Visibility.Collapsed;
            centerPanel.fileListFoldBtn.Visibility = Visibility.Collapsed;
            centerPanel.rightViewFoldBtn.Visibility = Visibility.Collapsed;

            syncRecordListBox.SelectionChanged += SyncRecordListBox_SelectionChanged;
            syncRecordListBox.PreviewMouseDoubleClick += SyncRecordListBox_PreviewMouseDoubleClick;

            syncRecordListBox.MouseRightButtonUp += SyncRecordListBox_MouseRightButtonUp;

            // All three lists share one handler, which tells them apart by the list passed in.
            localListView.SelectionChanged += ListView_SelectionChanged;
            cloudListView.SelectionChanged += ListView_SelectionChanged;
            syncedListView.SelectionChanged += ListView_SelectionChanged;
        }

        private void SyncRecordListBox_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        private ContextMenu createMenu(FileTreeNode node)
        {
            ContextMenu menu = new ContextMenu();
            MenuItem itemdiff = MindNetUtil.CreateMenuItem("删除记录", Item_DeleteRecord_Click);
            menu.Items.Add(itemdiff);
            MenuItem itemdiff1 = MindNetUtil.CreateMenuItem("删除记录", Item_DeleteRecord_Click);
            menu.Items.Add(itemdiff1);
            MenuItem itemdiff2 = MindNetUtil.CreateMenuItem("删除记录", Item_DeleteRecord_Click);
            menu.Items.Add(itemdiff2);
            return menu;
        }

        private void Item_DeleteRecord_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Keeps at most one file selected across the three lists by unselecting the two lists
        /// other than the sender. Any sender that is not the local or cloud list is treated as the
        /// synced list.
        /// </summary>
        private void ListView_SelectionChanged(MapModel mapModel, SyncFilelistView listView)
        {
            if (listView == localListView)
            {
                cloudListView.Unselect();
                syncedListView.Unselect();
            }
            else if (listView == cloudListView)
            {
                localListView.Unselect();
                syncedListView.Unselect();
            }
            else
            {
                localListView.Unselect();
                cloudListView.Unselect();
            }

            // Memory is trimmed on each selection change, before the new file loads.
            MemoryClear();

            // Only a map with a root node is drawn. Otherwise the panel is hidden, the tip is
            // shown and the mind map is emptied, so the previous file doesn't stay on screen.
            if (mapModel != null && mapModel.RootNodeModel != null)
            {
                centerPanel.Visibility = Visibility.Visible;
                tipsTextBlock.Visibility = Visibility.Hidden;
                RenderFile(mapModel);
            }
            else
            {
                centerPanel.Visibility = Visibility.Hidden;
                tipsTextBlock.Visibility = Visibility.Visible;
                centerPanel.mindMap.Clear();
            }

           
        }

        private void RenderFile(MapModel mapModel)
        {
            // Folders have no map to draw, so they are skipped here along with null.
            if (mapModel == null|| mapModel.FileType == Business.Enum.MMMapType.Folder)
            {
                return;
            }

            var skinInfo = SkinManager.GetSkinInfo(mapModel);
            Render();

            // The local async void function lets RenderFile return right away while LoadData
            // completes later; the skin is looked up before the load starts.
            async void Render()
            {
                await centerPanel.mindMap.LoadData(mapModel, skinInfo, DAL.DatabaseType.Tmp, false);
            }
        }

        private void SyncRecordListBox_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            int currentIndex = syncRecordListBox.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected. A valid index points into syncRecords
            // because the list box is bound to that same list.
            if (currentIndex < 0 || currentIndex >= syncRecords.Count)
            {
                return;
            }

            SyncRecordModel currentRecord = syncRecords[currentIndex];
            if (currentRecord != null)
            {
                List<WorkSpaceModel> localWorkspaces = new List<WorkSpaceModel>();
                // Each top-level local file becomes the root of a new workspace that carries the
                // file's WorkSpaceIdentifier, and the file is pointed back at it; the cloud loop
                // below does the same.
                foreach (MapModel map in currentRecord.LocalFiles)
                {
                    WorkSpaceModel space = new WorkSpaceModel();
                    space.identifier = map.WorkSpaceIdentifier;
                    space.rootFileIdentifier = map.Identifier;
                    space.rootFileModel = map;
                    map.WorkSpaceModel = space;
                    localWorkspaces.Add(space);
                }

                List<WorkSpaceModel> cloudWorkspaces = new List<WorkSpaceModel>();
                foreach (MapModel map in currentRecord.CloudFiles)
                {
                    WorkSpaceModel space = new WorkSpaceModel();
                    space.identifier = map.WorkSpaceIdentifier;
                    space.rootFileIdentifier = map.Identifier;
                    space.rootFileModel = map;
                    map.WorkSpaceModel = space;
                    cloudWorkspaces.Add(space);
                }

                // SyncTest runs off the UI thread with conflict handling None. The local workspace
                // list, as SyncTest leaves it, is then shown as the synced result through the
                // window's dispatcher.
                Task.Run(() =>
                {
                    MindNetForWPF.Data.Sync.FileSyncManager.GetInstance().SyncTest(localWorkspaces, cloudWorkspaces, Data.Sync.FileSyncConflictHandleType.None);

                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        syncedListView.LoadWithWorkSpaceModels(localWorkspaces, WorkspaceListRecordType.Synced);
                    }));
                });
            }
        }

        private void SyncRecordListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int currentIndex = syncRecordListBox.SelectedIndex;
            // Same bounds check as the double-click handler; an out-of-range index such as -1
            // loads nothing.
            if (currentIndex < 0 || currentIndex >= syncRecords.Count)
            {
                return;
            }

            SyncRecordModel currentRecord = syncRecords[currentIndex];
            if (currentRecord != null)
            {
                LoadSyncRecord(currentRecord);
            }
        }

        public bool IsClosed
        {
            get { return isClosed; }
        }

        /// <summary>
        /// Resets the shared flag so the next ShowSyncRecord call loads records again.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            isClosed = true;
            MemoryClear();
        }

        #region SyncRecord
        /// <summary>
        /// Backs the record list box. Handlers index it with the box's SelectedIndex, so it must
        /// stay that box's ItemsSource.
        /// </summary>
        private List<SyncRecordModel> syncRecords = new List<SyncRecordModel>();

        /// <summary>
        /// Starts Win32.ClearMemory on the thread pool and returns without waiting for it.
        /// </summary>
        private void MemoryClear()
        {
            Task.Run(() =>
            {
                Win32.ClearMemory();
            });
        }

        public void ShowSyncRecord()
        {
            // Because the flag is static, this returns without loading or showing if any window
            // has been opened and not yet closed.
            if (!isClosed)
            {
                return;
            }

            isClosed = false;

            syncRecords.Clear();

            loading.Visibility = Visibility.Visible;

            syncRecordListBox.Visibility = Visibility.Hidden;
            noContentTips.Visibility = Visibility.Hidden;
            this.refreshBtn.IsEnabled = false;
            // The records arrive in a callback whose UI work goes through the application
            // dispatcher. The window is shown right after the request, with the loading indicator
            // up until the callback runs.
            SyncRecordMg.GetInstance().LoadLocalSyncRecords((List<SyncRecordModel> syncRecordModels) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    this.refreshBtn.IsEnabled = true;
                    loading.Visibility = Visibility.Hidden;
                    if (syncRecordModels.Count <= 0)
                    {
                        noContentTips.Visibility = Visibility.Visible;
                        syncRecordListBox.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        noContentTips.Visibility = Visibility.Hidden;
                        syncRecordListBox.Visibility = Visibility.Visible;
                    }

                    syncRecords.AddRange(syncRecordModels);
                    syncRecords = ReOrderItemSource(syncRecords);
                    syncRecordListBox.ItemsSource = syncRecords;
                    // Selecting the first record raises SelectionChanged, which loads that
                    // record's file lists.
                    syncRecordListBox.SelectedIndex = 0;
                });

            }, true);

            this.Show();
        }

        public void LoadSyncRecord(SyncRecordModel syncRecordModel)
        {
            // The try covers only the clearing and the scheduling; an exception inside the task is
            // not caught here.
            try
            {
                // The three lists are emptied on the calling thread before the new record's lists
                // are built in the background.
                localListView.Clear();
                cloudListView.Clear();
                syncedListView.Clear();

                Task.Run(() =>
                {
                    List<MapModel> localMaps = LoadFileList(syncRecordModel, WorkspaceListRecordType.Local);
                    List<MapModel> cloudMaps = LoadFileList(syncRecordModel, WorkspaceListRecordType.Cloud);
                    List<MapModel> syncedMaps = LoadFileList(syncRecordModel, WorkspaceListRecordType.Synced);

                    // These loads are called from the thread-pool task, after all three lists are
                    // built.
                    localListView.LoadWithMaps(localMaps);
                    cloudListView.LoadWithMaps(cloudMaps);
                    syncedListView.LoadWithMaps(syncedMaps);
                });

            }
            catch (Exception ex)
            {
                
            }
        }

        /// <summary>
        /// Picks the record's list for the given side and pairs conflicting files within that list,
        /// the same way workspace restoring does. It then sorts by Name. Any exception gives an
        /// empty list instead.
        /// </summary>
        private List<MapModel> LoadFileList(SyncRecordModel syncRecord, WorkspaceListRecordType recordType)
        {
            try
            {
                List<MapModel> mapModels = new List<MapModel>();
                switch (recordType)
                {
                    case WorkspaceListRecordType.Local:
                        List<MapModel> localSyncMaps = new List<MapModel>(syncRecord.LocalModifiedFiles);
                        mapModels.AddRange(syncRecord.LocalFiles);
                        break;
                    case WorkspaceListRecordType.Cloud:
                        List<MapModel> cloudSyncMaps = new List<MapModel>(syncRecord.CloudDownloadFiles);
                        List<MapModel> cloudMaps = syncRecord.CloudFiles;
                        mapModels.AddRange(cloudMaps);
                        break;
                    case WorkspaceListRecordType.Synced:
                        mapModels.AddRange(syncRecord.SyncedFiles);
                        break;
                }

                mapModels.ForEach(map =>
                {
                    if (!string.IsNullOrEmpty(map?.ConflictFileId))
                    {
                        // For example, file A with ConflictFileId "B" and file B in the same list
                        // get A.ConflictFile = B and B.ConflictOriginalFile = A. A partner that
                        // sits only in another side's list is not found.
                        MapModel conflictMap = mapModels.FirstOrDefault(m => { return m.Identifier.Equals(map.ConflictFileId); });
                        if (conflictMap != null)
                        {
                            map.ConflictFile = conflictMap;
                            conflictMap.ConflictOriginalFile = map;
                        }
                    }
                });
                // Sorting happens after linking, so it only changes the display order.
                mapModels = mapModels.OrderBy(x => x.Name).ToList();
                return mapModels;
            }
            catch (Exception ex)
            {
                return new List<MapModel>();
            }
        }

        /// <summary>
        /// Runs the same load sequence as ShowSyncRecord, but without the open-window check and
        /// with the old records cleared inside the callback just before the new ones are added.
        /// </summary>
        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            localListView.Clear();
            cloudListView.Clear();
            syncedListView.Clear();

            loading.Visibility = Visibility.Visible;

            syncRecordListBox.Visibility = Visibility.Hidden;
            noContentTips.Visibility = Visibility.Hidden;

            refreshBtn.IsEnabled = false;

            SyncRecordMg.GetInstance().LoadLocalSyncRecords((List<SyncRecordModel> syncRecordModels) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    refreshBtn.IsEnabled = true;
                    loading.Visibility = Visibility.Hidden;
                    if (syncRecordModels.Count <= 0)
                    {
                        noContentTips.Visibility = Visibility.Visible;
                        syncRecordListBox.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        noContentTips.Visibility = Visibility.Hidden;
                        syncRecordListBox.Visibility = Visibility.Visible;
                    }

                    syncRecords.Clear();
                    syncRecords.AddRange(syncRecordModels);
                    syncRecords = ReOrderItemSource(syncRecords);
                    // Clearing ItemsSource first forces the list box to rebind to the new list.
                    syncRecordListBox.ItemsSource = null;
                    syncRecordListBox.ItemsSource = syncRecords;
                    syncRecordListBox.SelectedIndex = 0;
                });
            }, true);
        }

        /// <summary>
        /// Newest SyncStartTime comes first. A new list is returned, so callers reassign
        /// syncRecords and rebind.
        /// </summary>
        private List<SyncRecordModel> ReOrderItemSource(List<SyncRecordModel> records)
        {
            List<SyncRecordModel> list = records.OrderByDescending(p => p.SyncStartTime).ToList();
            return list;
        }
        #endregion
    }
}
