/*
 * Hosts the home screen's account area, where six child panels (login, register, set password,
 * modify password, forgot password, user info) share one slot and every navigation handler makes
 * exactly one of them visible. Child-panel events and the aggregator's login notification drive
 * the switching. A login that finds a token or online state also starts a cloud download. That
 * download fetches the workspace and map lists, pulls map data with progress callbacks, then saves
 * workspaces, maps and nodes in three chained transactions, reporting status through userInfoPanel
 * and toggling its account buttons. The SyncEnabled flag stops a second download from starting
 * until logout or retry re-arms it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Business;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using DAL;
using MindNetCommon;
using MindNetCommon.FormAndCtrls;
using MindNetForWPF.Data;
using MindNetForWPF.Data.Sync;
using MindNetForWPF.View.UserModule;
using Microsoft.Practices.Prism.Events;
using System.Threading.Tasks;
using System.Collections.Generic;
using Infrastucture;

namespace MindNetForWPF.View.Other
{
    /// <summary>
    /// 首页用户面板。
    /// </summary>
    public partial class HomeUserPanel : UserControl
    {
        /// <summary>
        /// Gate for DownloadDataFromCloud. It is cleared when a download starts and set back to
        /// true only on the logged-out branch of GetUserInformation or by the retry handler, so a
        /// finished or failed sync stays latched until one of those runs.
        /// </summary>
        private bool SyncEnabled = true; 

        /// <summary>
        /// 数据同步完成通知的委托。
        /// </summary>
        public delegate void DataSyncComplete();


        /// <summary>
        /// 控件状态变化通知的委托。
        /// </summary>
        public delegate void ControlStateChanged(bool enabled);

        /// <summary>
        /// 数据同步完成事件。
        /// </summary>
        public event DataSyncComplete DataSyncCompleteEvent;

        /// <summary>
        /// 控件状态变化事件。
        /// </summary>
        public event ControlStateChanged ControlStateChangedEvent;

        /// <summary>
        /// 构造方法。
        /// </summary>
        public HomeUserPanel()
        {
            InitializeComponent();
            
            // 获取版本号
            string versionString = GetEdition();
            versionBlock.Text = string.Format("版本 {0}", versionString);

            // Start in the logged-out layout; GetUserInformation replaces it once a login
            // notification arrives.
            loginPanel.Visibility = Visibility.Visible;
            registerPanel.Visibility = Visibility.Collapsed;
            setPwdPanel.Visibility = Visibility.Collapsed;
            modifyPwdPanel.Visibility = Visibility.Collapsed;
            userInfoPanel.Visibility = Visibility.Collapsed;
            forgetPwdPanel.Visibility = Visibility.Collapsed;

            // The child panels are created by InitializeComponent above, so their events can only
            // be wired after it.
            ObserveEvents();

            // Util.UserLog runs on a thread-pool task, so the constructor does not wait for it,
            // and any exception it throws stays inside that task.
            Task.Run(()=> {
                Util.UserLog();
            });

        }

        private string GetEdition()
        {
            // Reads the version of the assembly that contains this code.
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            System.Version version = assembly.GetName().Version;
            string versionString = version.ToString(3);
            return versionString;
        }

        private void ObserveEvents()
        {
            // Each child panel reports a user action through its own delegate type, and the
            // handlers below answer by switching which panel is visible.
            this.loginPanel.OnLoginCompleteEvent += new HomeLoginPanel.LoginCompleteEvent(this.LoginPanel_OnLoginCompleteEvent);
            this.loginPanel.OnForgetPwdEvent += new HomeLoginPanel.ForgetPwdEvent(this.LoginPanel_OnForgetPwdEvent);
            this.loginPanel.OnRegisterEvent += new HomeLoginPanel.RegisterEvent(this.LoginPanel_OnRegisterEvent);

            this.registerPanel.OnLoginEvent += new HomeRegisterPanel.LoginEvent(this.RegisterPanel_OnLoginEvent);  
            this.registerPanel.OnSetPwdEvent += new HomeRegisterPanel.SetPwdEvent(this.RegisterPanel_OnSetPwdEvent);

            this.setPwdPanel.OnSetPwdComplete += new HomeSetPwdPanel.SetPwdComplete(this.SetPwdPanel_OnSetPwdComplete);
            this.modifyPwdPanel.OnModifyPwdEvent += new HomeModifyPwdPanel.ModifyPwdEvent(this.ModifyPwdPanel_OnModifyPwdEvent);
            
            this.forgetPwdPanel.OnSetPwdEvent += new HomeForgetPwdPanel.SetPwdEvent(this.ForgetPwdPanel_OnSetPwdEvent);

            this.userInfoPanel.OnModifyPwdEvent += new HomeUserInfoPanel.ModifyPwdEvent(this.UserInfoPanel_OnModifyPwdEvent);
            this.userInfoPanel.OnRetryDownloadEvent += new HomeUserInfoPanel.RetryDownloadEvent(this.UserInfoPanel_OnRetryDownloadEvent);
            // Login changes made elsewhere arrive through the shared Prism event aggregator; the
            // published bool is ignored, and GetUserInformation reads User.Instance instead.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Subscribe(GetUserInformation);
        }       

        /// <summary>
        /// 获取用户信息。
        /// </summary>
        private void GetUserInformation(bool state)
        {
            // Either a token or isOnline counts as logged in; for example, an empty token with
            // isOnline true still shows the user info panel and starts a download.
            if (!string.IsNullOrEmpty(User.Instance.token) || User.Instance.isOnline)
            {
                loginPanel.Visibility = Visibility.Collapsed;
                registerPanel.Visibility = Visibility.Collapsed;
                setPwdPanel.Visibility = Visibility.Collapsed;
                modifyPwdPanel.Visibility = Visibility.Collapsed;
                userInfoPanel.Visibility = Visibility.Visible;
                forgetPwdPanel.Visibility = Visibility.Collapsed;

                // Refresh the account display before the download, which writes its status text
                // into the same panel.
                userInfoPanel.UpdateUserInfo();
                DownloadDataFromCloud();
            }
            else 
            {
                // Re-arm the download gate on logout so the next login notification can sync
                // again.
                SyncEnabled = true;
                loginPanel.Visibility = Visibility.Visible;
                registerPanel.Visibility = Visibility.Collapsed;
                setPwdPanel.Visibility = Visibility.Collapsed;
                modifyPwdPanel.Visibility = Visibility.Collapsed;
                userInfoPanel.Visibility = Visibility.Collapsed;
                forgetPwdPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 修改密码点击事件。
        /// </summary>
        private void UserInfoPanel_OnModifyPwdEvent()
        {
            loginPanel.Visibility = Visibility.Collapsed;
            registerPanel.Visibility = Visibility.Collapsed;
            setPwdPanel.Visibility = Visibility.Collapsed;
            modifyPwdPanel.Visibility = Visibility.Visible;
            userInfoPanel.Visibility = Visibility.Collapsed;
            forgetPwdPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 忘记密码面板点击了设置密码按钮的事件。
        /// </summary>
        private void ForgetPwdPanel_OnSetPwdEvent()
        {
            loginPanel.Visibility = Visibility.Collapsed;
            registerPanel.Visibility = Visibility.Collapsed;
            // The forgot-password path hands setPwdPanel the value 1, while
            // RegisterPanel_OnSetPwdEvent passes 0; the value is set before the panel becomes
            // visible.
            setPwdPanel.UpdateUserInfo(1);
            setPwdPanel.Visibility = Visibility.Visible;
            modifyPwdPanel.Visibility = Visibility.Collapsed;
            userInfoPanel.Visibility = Visibility.Collapsed;
            forgetPwdPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 修改密码面板点击了未登录的修改密码
        /// </summary>
        private void ModifyPwdPanel_OnModifyPwdEvent()
        {
            loginPanel.Visibility = Visibility.Collapsed;
            registerPanel.Visibility = Visibility.Collapsed;
            setPwdPanel.Visibility = Visibility.Collapsed;
            modifyPwdPanel.Visibility = Visibility.Collapsed;
            userInfoPanel.Visibility = Visibility.Visible;
            forgetPwdPanel.Visibility = Visibility.Collapsed;

            // Returning to the info panel reloads its contents, the same refresh done after login
            // and after setting a password.
            userInfoPanel.UpdateUserInfo();
        }

        /// <summary>
        /// 注册面板点击了设置密码的事件。
        /// </summary>
        private void RegisterPanel_OnSetPwdEvent()
        {
            loginPanel.Visibility = Visibility.Collapsed;
            registerPanel.Visibility = Visibility.Collapsed;
            // 0 here versus 1 from the forgot-password path, given to setPwdPanel before it is
            // shown.
            setPwdPanel.UpdateUserInfo(0);
            setPwdPanel.Visibility = Visibility.Visible;
            modifyPwdPanel.Visibility = Visibility.Collapsed;
            userInfoPanel.Visibility = Visibility.Collapsed;
            forgetPwdPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 注册面板登录按钮点击事件。
        /// </summary>
        private void RegisterPanel_OnLoginEvent()
        {
            loginPanel.Visibility = Visibility.Visible;
            registerPanel.Visibility = Visibility.Collapsed;
            setPwdPanel.Visibility = Visibility.Collapsed;
            modifyPwdPanel.Visibility = Visibility.Collapsed;
            userInfoPanel.Visibility = Visibility.Collapsed;
            forgetPwdPanel.Visibility = Visibility.Collapsed;
        }

        #region 登录面板点击了注册按钮的事件。
        /// <summary>
        /// 登录面板点击了注册按钮的事件。
        /// </summary>
        private void LoginPanel_OnRegisterEvent()
        {
            loginPanel.Visibility = Visibility.Collapsed;
            registerPanel.Visibility = Visibility.Visible;
            setPwdPanel.Visibility = Visibility.Collapsed;
            modifyPwdPanel.Visibility = Visibility.Collapsed;
            userInfoPanel.Visibility = Visibility.Collapsed;
            forgetPwdPanel.Visibility = Visibility.Collapsed;
        }
        #endregion

        /// <summary>
        /// 忘记密码点击事件。
        /// </summary>
        private void LoginPanel_OnForgetPwdEvent()
        {
            loginPanel.Visibility = Visibility.Collapsed;
            registerPanel.Visibility = Visibility.Collapsed;
            setPwdPanel.Visibility = Visibility.Collapsed;
            modifyPwdPanel.Visibility = Visibility.Collapsed;
            userInfoPanel.Visibility = Visibility.Collapsed;
            forgetPwdPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// 登录完成事件。
        /// </summary>
        private void LoginPanel_OnLoginCompleteEvent()
        {
            loginPanel.Visibility = Visibility.Collapsed;
            registerPanel.Visibility = Visibility.Collapsed;
            setPwdPanel.Visibility = Visibility.Collapsed;
            modifyPwdPanel.Visibility = Visibility.Collapsed;
            userInfoPanel.Visibility = Visibility.Visible;
            forgetPwdPanel.Visibility = Visibility.Collapsed;

            // No download starts in this handler; DownloadDataFromCloud is reached only from
            // GetUserInformation and the retry handler.
            userInfoPanel.UpdateUserInfo();
        }

        /// <summary>
        /// 注册面板中点击设置密码按钮后，设置好密码后触发的事件。
        /// </summary>
        private void SetPwdPanel_OnSetPwdComplete()
        {
            loginPanel.Visibility = Visibility.Collapsed;
            registerPanel.Visibility = Visibility.Collapsed;
            setPwdPanel.Visibility = Visibility.Collapsed;
            modifyPwdPanel.Visibility = Visibility.Collapsed;
            userInfoPanel.Visibility = Visibility.Visible;
            forgetPwdPanel.Visibility = Visibility.Collapsed;
            userInfoPanel.UpdateUserInfo();
        }

        /// <summary>
        /// 更新控件状态。
        /// </summary>
        private void UpdateControlState(bool enabled)
        {
            // While a sync runs, these three account buttons are disabled so the user cannot log
            // out, switch account or change password mid-download; the same flag is then forwarded
            // to ControlStateChangedEvent listeners.
            this.userInfoPanel.logoutBtn.IsEnabled = enabled;
            this.userInfoPanel.switchAccountBtn.IsEnabled = enabled;
            this.userInfoPanel.modifyPassBtn.IsEnabled = enabled;

            if (ControlStateChangedEvent != null)
            {
                ControlStateChangedEvent(enabled);
            }
        }

        /// <summary>
        /// 从云端获取数据
        /// </summary>
        private void DownloadDataFromCloud()
        {
            // Re-entry guard: a call made while SyncEnabled is false returns at once without
            // touching the status display.
            if (!this.SyncEnabled)
                return;

            this.SyncEnabled = false;
            this.UpdateControlState(false);

            // Reset the panel to a fresh requesting state, hiding any retry button left by an
            // earlier failure.
            this.userInfoPanel.retryBtn.Visibility = Visibility.Collapsed;
            this.userInfoPanel.UpdateDescription("正在请求云端数据，请稍候...", Utils.ConvertColorFromRGBHexString("#77C179"));
            this.userInfoPanel.UpdateProgress(0, false);

            List<WorkSpaceModel> cloudWorkspaces;
            List<MapModel> cloudMaps;
            DataRequestResult dataRequestResult0;
            // Blocks until the workspace list, map list and result are filled; State carries the
            // response code as a string.
            FileSyncManager.GetInstance().RequestCloudFileList(out cloudWorkspaces, out cloudMaps, out dataRequestResult0);
            string result = dataRequestResult0.State;

            // The order of the checks matters, because Count is read only once State is "200".
            // Valid means a 200 response with at least one workspace.
            bool isValid = !string.IsNullOrEmpty(result) && result.Equals("200") && cloudWorkspaces.Count > 0;
            if (isValid)
            {
                // Workspaces without a root file are dropped. If that empties the list, e.g. three
                // workspaces all with null rootFileModel, isValid turns false; since State is
                // "200", control reaches the final "no cloud data" branch, not the failure branch.
                cloudWorkspaces = cloudWorkspaces.FindAll(p => p.rootFileModel != null);
                if (cloudWorkspaces.Count == 0)
                {
                    isValid = false;
                }
            }

            if (isValid)
            {
                this.userInfoPanel.UpdateDescription("正在同步云端数据，请稍候...", Utils.ConvertColorFromRGBHexString("#77C179"));
                this.userInfoPanel.UpdateProgress(0, true);

                // Pulls map data for cloudMaps. The first callback receives overall success and
                // the second receives progress values; UI work in both goes through the
                // dispatcher.
                CloudDataTransMg.GetInstance().RequestCloudMapData(cloudMaps, (bool success, DataRequestResult dataRequestResult1) =>
                {
                    if (success)
                    {
                        // The account update and the success message both happen before any local
                        // save, so the message reflects the download rather than the database
                        // writes.
                        DataAccount.UpdateAccount();
                        

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            MMMessageBox.Show("数据同步成功！");
                        });

                        // Node models from every downloaded map are gathered first so the third
                        // stage saves them in one call; e.g. two maps with 10 and 4 nodes give a
                        // list of 14.
                        List<NodeModel> nodeModels = new List<NodeModel>();
                        foreach (MapModel mapModel in cloudMaps)
                        {
                            List<NodeModel> models = mapModel.GetNodeModels().ToList();
                            nodeModels.AddRange(models);
                        }
                        // One SQLite repository per stage; each stage's RollBack touches only its
                        // own repository.
                        WorkSpaceRepository workSpaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
                        MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
                        NodeRepository nodeRepository = new NodeRepository(DatabaseType.SQLite);

                        // The saves are chained: maps are written only in the completion callback
                        // of a successful workspace save, and nodes only after maps. A failure
                        // stops the chain at that stage and calls RollBack on no earlier
                        // repository.
                        DataInstanceManager.DataTransactionChangeAction(() =>
                        {
                            workSpaceRepository.SaveToDatabase(cloudWorkspaces, null);
                        }, (bool success1) =>
                        {
                            if (!success1)
                            {
                                // On any save failure the retry button is shown and the
                                // account buttons are re-enabled.
                                workSpaceRepository.RollBack();

                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    this.userInfoPanel.UpdateDescription("下载失败，请重试！", Utils.ConvertColorFromRGBHexString("#FE6756"));
                                    this.userInfoPanel.UpdateProgress(0, false);
                                    this.userInfoPanel.retryBtn.Visibility = Visibility.Visible;
                                    this.UpdateControlState(true);
                                });

                                return;
                            }
                            else
                            {
                                DataInstanceManager.DataTransactionChangeAction(() =>
                                {
                                    mapRepository.SaveToDatabase(cloudMaps, null);
                                }, (bool success2) =>
                                {
                                    if (!success2)
                                    {
                                        mapRepository.RollBack();

                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            this.userInfoPanel.UpdateDescription("下载失败，请重试！", Utils.ConvertColorFromRGBHexString("#FE6756"));
                                            this.userInfoPanel.UpdateProgress(0, false);
                                            this.userInfoPanel.retryBtn.Visibility = Visibility.Visible;
                                            this.UpdateControlState(true);
                                        });

                                        return;
                                    }
                                    else
                                    {
                                        DataInstanceManager.DataTransactionChangeAction(() =>
                                        {
                                            nodeRepository.SaveToDatabase(nodeModels, null);
                                        }, (bool success3) =>
                                        {
                                            if (!success3)
                                            {
                                                nodeRepository.RollBack();

                                                Application.Current.Dispatcher.Invoke(() =>
                                                {
                                                    this.userInfoPanel.UpdateDescription("下载失败，请重试！", Utils.ConvertColorFromRGBHexString("#FE6756"));
                                                    this.userInfoPanel.UpdateProgress(0, false);
                                                    this.userInfoPanel.retryBtn.Visibility = Visibility.Visible;
                                                    this.UpdateControlState(true);
                                                });

                                                return;
                                            }

                                            // All three stages succeeded, so show completion at
                                            // 100 and unlock the account buttons. SyncEnabled
                                            // stays false, so later login notifications do not
                                            // download again until logout or retry.
                                            Application.Current.Dispatcher.Invoke(() =>
                                            {
                                                this.userInfoPanel.UpdateDescription("数据同步完成！", Utils.ConvertColorFromRGBHexString("#77C179"));
                                                this.userInfoPanel.UpdateProgress(100, true);
                                                this.userInfoPanel.retryBtn.Visibility = Visibility.Collapsed;
                                                this.UpdateControlState(true);
                                            });

                                            // Subscribers are called on this callback's thread
                                            // after the dispatcher update returns, not through the
                                            // dispatcher.
                                            if (DataSyncCompleteEvent != null)
                                            {
                                                DataSyncCompleteEvent();
                                            }
                                        }, false);
                                    }
                                }, false);
                            }
                        }, false);
                    }
                    else
                    {
                        // The map download failed before any repository save began, so only the
                        // failure text and the retry button are shown.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            this.userInfoPanel.UpdateDescription("下载失败，请重试！", Utils.ConvertColorFromRGBHexString("#FE6756"));
                            this.userInfoPanel.UpdateProgress(0, false);
                            this.userInfoPanel.retryBtn.Visibility = Visibility.Visible;
                            this.UpdateControlState(true);
                        });
                    }

                }, (double progress) =>
                {
                    
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // At 100 or more the download is finished and the text switches to
                        // "processing" while the success callback runs its saves; below 100 the
                        // syncing text remains.
                        if (progress >= 100)
                        {
                            this.userInfoPanel.UpdateDescription("数据处理中，请稍候...", Utils.ConvertColorFromRGBHexString("#77C179"));
                        }
                        else 
                        {
                            this.userInfoPanel.UpdateDescription("正在同步云端数据，请稍候...", Utils.ConvertColorFromRGBHexString("#77C179"));
                        }                        
                        this.userInfoPanel.UpdateProgress(progress, true);
                    });
                }, true);
            }
            else if (!string.IsNullOrEmpty(result) && !result.Equals("200"))
            {
                // A non-empty State other than "200" is a request failure and gets the retry
                // button.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    this.userInfoPanel.UpdateDescription("下载失败，请重试！", Utils.ConvertColorFromRGBHexString("#FE6756"));
                    this.userInfoPanel.UpdateProgress(0, false);
                    this.userInfoPanel.retryBtn.Visibility = Visibility.Visible;
                    this.UpdateControlState(true);
                });
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Reached for an empty or null State, or for a 200 response with no usable
                    // workspaces; the retry button stays hidden and only the buttons are
                    // re-enabled.
                    this.userInfoPanel.UpdateDescription("没有云端数据可同步", Utils.ConvertColorFromRGBHexString("#FE6756"));
                    this.userInfoPanel.UpdateProgress(0, false);
                    this.UpdateControlState(true);
                });
            }
        }

        /// <summary>
        /// 重试下载事件。
        /// </summary>
        private void UserInfoPanel_OnRetryDownloadEvent()
        {
            // Re-arm the gate first; otherwise DownloadDataFromCloud would return at once, because
            // the previous run left SyncEnabled false.
            this.SyncEnabled = true;
            this.DownloadDataFromCloud();
        }

        private void PalyBtn_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks this click handler until the video window closes.
            VideoPlayerWindow palyWin = new VideoPlayerWindow();
            palyWin.ShowDialog();
        }
    }
}
