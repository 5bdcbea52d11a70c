/*
 * Resolves sync conflicts in a dialog. Once the window loads, a background task waits for any
 * running auto sync to finish, disables auto sync and asks the sync manager for conflicting files.
 * The callback returns to the UI thread and either lists the conflicts or shows a status message
 * for the returned code. HandleResult, set there, decides whether Confirm hands the conflicts and
 * the chosen handle type to AutoSyncFileList, whose results are relayed through this window's
 * events. Closing the window by any path re-enables auto sync.
 */
using MindNetForWPF.Data.Sync;
using Business.BusinessModel;
using MindNetForWPF.View.UserModule;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MindNetForWPF.Data.Conflict;

// ReSharper disable once CheckNamespace
namespace MindNetForWPF.View.Cloud
{
    /// <summary>
    /// ConflictSyncWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ConflictSyncWindow
    {
        public ConflictSyncWindow()
        {
            InitializeComponent();
            ViewModel = new ConflictHandleViewModel();
            DataContext = ViewModel;

            // Both handlers are attached here, so the conflict request starts only once the window
            // is shown, and auto sync is re-enabled however the window is closed.
            Loaded += ConflictSyncWindow_Loaded;
            Closed += ConflictSyncWindow_Closed;
        }

        /// <summary>
        /// The request callback fills ConflictFileModels and sets HandleResult, and
        /// ConfirmBtn_Click reads them back together with ConflictHandleType.
        /// </summary>
        public ConflictHandleViewModel ViewModel { get; set; }

        /// <summary>
        /// These relay the success and failure results of the conflict sync started in
        /// ConfirmBtn_Click.
        /// </summary>
        public event FileSyncManager.SyncSucceedCallback SyncSucceed;
        public event FileSyncManager.SyncFailedCallback SyncFailed;


        /// <summary>
        /// The background wait loop in ConflictSyncWindow_Loaded reads this so that closing the
        /// window early stops the conflict request from being made.
        /// </summary>
        public bool IsClose { get; private set; }

        private void ConflictSyncWindow_Closed(object sender, EventArgs e)
        {
            IsClose = true;
            // This undoes the AutoSyncDisable set in RequestConflictFile, and it runs on every
            // close, including the cancel, close and confirm buttons.
            FileSyncManager.GetInstance().AutoSyncDisable = false;
        }

        private void ConflictSyncWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ViewModel.ShowWaitingCancel = Visibility.Visible;
            // ReSharper disable once AssignNullToNotNullAttribute
            Task.Run(() =>
            {
                // The loop spins with no delay until the auto sync in progress finishes or the
                // window is closed, so the conflict request waits for that sync.
                do
                {
                } while (FileSyncManager.GetInstance().IsAutoSyncing && !IsClose);

                // If the window was closed while waiting, nothing is requested, and auto sync
                // stays enabled from the Closed handler.
                if (!IsClose)
                {
                    RequestConflictFile();
                }
            });
        }

        /// <summary>
        /// This runs on the background task. Auto sync is disabled before the request and stays
        /// disabled until the Closed handler re-enables it.
        /// </summary>
        private void RequestConflictFile()
        {
            //disable sync before request conflict
            FileSyncManager.GetInstance().AutoSyncDisable = true;
            FileSyncManager.GetInstance().RequestConfictFiles(
                (conflictMaps, taskStatusCode) =>
                {
                    // The callback comes from a request made on the background task, so all
                    // updates to controls and the view model go through the dispatcher.
                    Dispatcher.Invoke(() =>
                    {
                        // A null map is treated like an empty one and falls through to the
                        // status-message branch.
                        var conflictFileList = conflictMaps?.Values.ToList();

                        ViewModel.ShowWaitingCancel = Visibility.Collapsed;
                        //检索到冲突
                        if (conflictFileList != null && conflictFileList.Count > 0)
                        {
                            ViewModel.ConflictFileModels.AddRange(conflictFileList);
                            mListbox.ItemsSource = ViewModel.ConflictFileModels;

                            ViewModel.ShowConflictList = Visibility.Visible;
                            ViewModel.ShowChoiceGrid = Visibility.Visible;
                            cancleBtn.Visibility = Visibility.Visible;
                            cancleBtn.Content = "取消";

                            // This marks that there are conflicts to resolve; ConfirmBtn_Click
                            // starts the conflict sync only when HandleResult is Success.
                            ViewModel.HandleResult = ConflictHandleResult.Success;

                            if (conflictFileList.Count > 1)
                            {
                                TitleLabel.Text = "检测到本地出现多个冲突文件";
                                ContentLabel.Visibility = Visibility.Visible;
                                // The button and prompt text follow the chosen handle type. With
                                // None, the confirm button keeps whatever content it already had.
                                switch (ViewModel.ConflictHandleType)
                                {
                                    case FileSyncConflictHandleType.None:
                                        break;
                                    case FileSyncConflictHandleType.UseLocal:
                                        ConfirmBtn.Content = "全部上传";
                                        ContentLabel.Text = "是否全部上传";
                                        break;
                                    case FileSyncConflictHandleType.UseCloud:
                                        ConfirmBtn.Content = "全部下载";
                                        ContentLabel.Text = "是否全部下载";
                                        break;
                                }
                            }
                            else
                            {
                                TitleLabel.Text = "即将上传如下冲突文件";
                                switch (ViewModel.ConflictHandleType)
                                {
                                    case FileSyncConflictHandleType.None:
                                        break;
                                    case FileSyncConflictHandleType.UseLocal:
                                        ConfirmBtn.Content = "确认上传";
                                        break;
                                    case FileSyncConflictHandleType.UseCloud:
                                        ConfirmBtn.Content = "确认下载";
                                        break;
                                }
                            }
                        }
                        else
                        {
                            ViewModel.ShowChoiceGrid = Visibility.Visible;
                            cancleBtn.Visibility = Visibility.Collapsed;
                            ConfirmBtn.Content = "退出";
                            // With no conflicts, confirm only closes the window, and the title
                            // explains why based on the status code.
                            ViewModel.HandleResult = ConflictHandleResult.Fail;

                            switch (taskStatusCode)
                            {
                                case TaskStatusCode.Success:
                                    TitleLabel.Text = "冲突处理完毕";
                                    // Only a successful check with no conflicts clears the
                                    // manager's conflict flag; the error codes leave it as it was.
                                    FileSyncManager.GetInstance().IsConflictExist = false;
                                    break;
                                case TaskStatusCode.Disable:
                                    TitleLabel.Text = "同步操作已被禁止，请稍后重试";
                                    break;
                                case TaskStatusCode.InvalidToken:
                                    TitleLabel.Text = "登录信息已过期，请重新登录";
                                    break;
                                case TaskStatusCode.Offline:
                                case TaskStatusCode.Conflict:
                                case TaskStatusCode.FailRequestData:
                                case TaskStatusCode.FailRequestDel:
                                case TaskStatusCode.NoLocalData:
                                case TaskStatusCode.NoCloudData:
                                case TaskStatusCode.FailBuildList:
                                case TaskStatusCode.Exception:
                                case TaskStatusCode.DataSaveFail:
                                case TaskStatusCode.DataSyncFail:
                                case TaskStatusCode.NetworkProblem:
                                case TaskStatusCode.DataUploadFail:
                                case TaskStatusCode.TimeOut:
                                case TaskStatusCode.Cancel:
                                    // The enum name of the code is appended so the specific
                                    // failure is shown to the user.
                                    TitleLabel.Text = "同步发生异常，请稍后重试(" + taskStatusCode + ")";
                                    break;
                            }
                        }
                    });
                });
        }

        private void cancleBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }


        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void FuncBtn1_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ConfirmBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only a Success result from the request callback has conflicts to resolve; otherwise
            // the button just closes the window.
            if (ViewModel.HandleResult == ConflictHandleResult.Success)
            {
                // This passes the listed conflicts and the chosen handle type to the sync. The
                // manager's conflict flag is cleared before the sync starts.
                var fileSyncInfo = new FileSyncInfo(true)
                {
                    ConflictMaps = ViewModel.ConflictFileModels,
                    ConflictHandleType = ViewModel.ConflictHandleType
                };
                FileSyncManager.GetInstance().IsConflictExist = false;
                FileSyncManager.GetInstance().AutoSyncFileList(succeedResult => { SyncSucceed?.Invoke(succeedResult); },
                    failedResult => { SyncFailed?.Invoke(failedResult); }, fileSyncInfo);
            }

            // Close runs after AutoSyncFileList has been called, so the Closed handler re-enables
            // auto sync only after the conflict sync has started.
            Close();
        }
    }
}
