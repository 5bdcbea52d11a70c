/*
 * Shows the projects and files of one cloud backup as a tree and lets the user restore the project
 * of the selected file. LoadBackupFileList records the current backup and fetches its file and
 * workspace lists on a worker task. It then rebuilds the parent links and hands the root files to
 * the tree; results that arrive after another backup was chosen are dropped. The loading, done and
 * error panels are switched through the Dispatcher, and the retry on the error panel reloads the
 * current backup. Selection and restore requests go out through the delegate fields.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using Business.BusinessModel;
using Business.BusinessModel.Extension;
using Business.ICloud;
using Business.JsonData;
using MindNetForWPF.Data;

namespace MindNetForWPF.View.DataBackup
{
    /// <summary>
    /// BackupFileListView.xaml 的交互逻辑
    /// 一次备份中的项目与文件
    /// </summary>
    public partial class BackupFileListView : UserControl
    {
        #region Event

        public delegate void SelectionChangedEvent(MapModel mapModel);

        public SelectionChangedEvent SelectionChanged;

        public delegate void DataListReRequestEvent();

        public DataListReRequestEvent DataListReRequested;

        public delegate void DataRestoreEvent(string lineId, List<string> identifiers);

        public DataRestoreEvent DataRestore;
        #endregion

        private CloudBackup currentCloudBackup;
        /// <summary>
        /// The request of the latest load, kept so that a newer load can abort it.
        /// </summary>
        private HttpWebRequest httpWebRequest;

        public BackupFileListView()
        {
            InitializeComponent();
            // Retry reloads whatever backup is current; if there is none yet, the load returns at
            // once.
            errorRetryPanel.RetryHandler += () => LoadBackupFileList(currentCloudBackup);
            fileTreeView.SelectedItemChanged += FileTreeView_SelectedItemChanged;
        }

        /// <summary>
        /// 请求备份中的文件列表，之前未完成的请求被取消
        /// </summary>
        public void LoadBackupFileList(CloudBackup cloudBackup)
        {
            if (cloudBackup == null)
            {
                return;
            }
            currentCloudBackup = cloudBackup;
            // Raised on the calling thread, before anything is fetched.
            DataListReRequested?.Invoke();
            UpdateLoadingState(Enum.LoadState.Loading);
            fileTreeView.ItemsSource = null;

            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // An unfinished request from an earlier load is aborted from the new task
                    // before the new request starts.
                    if (httpWebRequest != null)
                    {
                        httpWebRequest.Abort();
                        httpWebRequest = null;
                    }
                    // httpWebRequest is passed by ref, so whatever request the call leaves there
                    // is the one the next load aborts.
                    CloudBackupProjectInfo projectInfo = MindNetCommon.ServerSessionUtil.RequestDataBackupProjectList(
                        Business.User.Instance, ref httpWebRequest, cloudBackup.lineId);
                    // 结果返回前已切换到其他备份
                    if (cloudBackup != currentCloudBackup)
                    {
                        return;
                    }
                    // Success means a state string of exactly "200". A null result or any other
                    // state shows the error panel.
                    if (projectInfo != null && !string.IsNullOrEmpty(projectInfo.state) && projectInfo.state.Equals("200"))
                    {
                        // Missing lists count as empty. RebuildRelationship then links files and
                        // workspaces, and only workspaces that end up with a root file are kept,
                        // giving one root map per project.
                        List<MapModel> filelist = (projectInfo.tfiles ?? new List<ServerMapModel>()).ToModelList();
                        List<WorkSpaceModel> workspacelist = (projectInfo.tworkspaces ?? new List<ServerSpaceModel>()).ToModelList();
                        CloudDataTransMg.RebuildRelationship(workspacelist, filelist);
                        workspacelist = workspacelist.FindAll(p => p.rootFileModel != null);
                        List<MapModel> rootMaps = workspacelist.ConvertAll(p => p.rootFileModel);
                        // Done is set before the list is shown. UpdateLoadingState hides
                        // noContentTips, and UpdateFileList then shows it again for an empty list.
                        UpdateLoadingState(Enum.LoadState.Done);
                        UpdateFileList(rootMaps);
                    }
                    else
                    {
                        UpdateLoadingState(Enum.LoadState.Error);
                    }
                }
                catch (Exception e)
                {
                    // Any exception from the fetch or the conversion is logged and shown as an
                    // error.
                    Infrastucture.Logger.LogException("加载备份文件列表时出错！", e);
                    UpdateLoadingState(Enum.LoadState.Error);
                }
            });
        }

        private void UpdateFileList(List<MapModel> rootMaps)
        {
            // Invoke blocks the worker until the tree has been updated.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The count is the number of root files, one per project.
                titleLabel.Content = $"备份文件({rootMaps.Count})";
                noContentTips.Visibility = rootMaps.Count <= 0 ? Visibility.Visible : Visibility.Hidden;
                fileTreeView.ItemsSource = rootMaps;
            });
        }

        private void UpdateLoadingState(Enum.LoadState loadState)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                noContentTips.Visibility = Visibility.Hidden;
                switch (loadState)
                {
                    case Enum.LoadState.Loading:
                        loadingPanel.Visibility = Visibility.Visible;
                        errorRetryPanel.Visibility = Visibility.Hidden;
                        break;
                    case Enum.LoadState.Done:
                        loadingPanel.Visibility = Visibility.Hidden;
                        errorRetryPanel.Visibility = Visibility.Hidden;
                        break;
                    case Enum.LoadState.Error:
                        // The error state also resets the title count to 0.
                        titleLabel.Content = "备份文件(0)";
                        loadingPanel.Visibility = Visibility.Hidden;
                        errorRetryPanel.Visibility = Visibility.Visible;
                        break;
                }
            });
        }

        private void FileTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            MapModel mapModel = fileTreeView.SelectedItem as MapModel;
            // A cleared selection is not passed on.
            if (mapModel != null)
            {
                SelectionChanged?.Invoke(mapModel);
            }
        }

        /// <summary>
        /// 只恢复选中文件所在的项目
        /// </summary>
        private void RestoreItem_Click(object sender, RoutedEventArgs e)
        {
            MapModel mapModel = fileTreeView.SelectedItem as MapModel;
            if (mapModel == null || currentCloudBackup == null)
            {
                return;
            }
            // Walks up to the top-level file, so restoring any file restores its whole project.
            while (mapModel.ParentFileModel != null)
            {
                mapModel = mapModel.ParentFileModel;
            }
            // Uses the workspace identifier when the root belongs to a workspace, otherwise the
            // file's own Identifier.
            string identifier = mapModel.WorkSpaceModel != null ? mapModel.WorkSpaceModel.identifier : mapModel.Identifier;

            MessageBoxResult result = TipWindow.MessageBoxUtil.ShowQuestion($"您确定要恢复项目“{mapModel.Name}”吗？",
                "恢复后，云端的该项目会被当前备份中的数据覆盖！");
            // Only an OK answer raises DataRestore, with the backup's lineId and this single
            // identifier.
            if (result == MessageBoxResult.OK)
            {
                DataRestore?.Invoke(currentCloudBackup.lineId, new List<string> { identifier });
            }
        }
    }
}
