/*
 * Starts the WPF desktop application as a single instance. On startup it claims a named wait
 * handle. If another instance already holds it, it forwards any file argument to that instance
 * with a WM_COPYDATA message and exits. Otherwise it installs global exception handlers, then
 * either shows the privacy-and-terms window or goes straight to the splash screen and loadData.
 * loadData may migrate guest files, loads workspaces, registers text drawers and opens the main
 * window or the project-creation window. On exit and on unhandled exceptions it saves pending
 * image uploads and image caches and publishes messages through the shared event aggregator.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Runtime.InteropServices;
using System.IO;
using Business;
using Microsoft.Practices.Prism.Events;
using Business.BusinessModel;
using Business.BusinessModel.Repository;
using Infrastucture.EventNames;
using MindNetCommon;
using MindNetForWPF.Data;
using MindNetForWPF.Data.Sync;
using MindNetForWPF.SplashScreen;
using System.Diagnostics;
using MindNetForWPF.View.Help;
using Infrastucture;
using FormulaTextEditor.Render;
using FormulaTextEditor.Drawer;
using Common;
using System.Reflection;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using WPFMindControls.Data;
using System.Security.Principal;
using System.Runtime.ConstrainedExecution;
using ZGIO.Business.Manager;
namespace MindNetForWPF
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        private static string targetExeName = System.Reflection.Assembly.GetExecutingAssembly().Location;
        /// <summary>
        /// Entry assembly's simple name; it names the cross-process wait handle and is matched
        /// against process names to find the running instance.
        /// </summary>
        private static string productName = Path.GetFileName(Assembly.GetEntryAssembly().GetName().Name);
        private PrivacyAndTermsWindow privacyAndTermsWindow;
        private SplashWindow applicationSplashScreen = null;
        /// <summary>
        /// Named auto-reset event created at startup; only the process that first creates it under
        /// productName goes on running.
        /// </summary>
        public EventWaitHandle ProgramStarted { get; set; }
        private MainWindow fluentMainWindow = null;
        private List<WorkSpaceModel> workSpaceModels;
        /// <summary>
        /// Full path of an existing file passed as the single command-line argument; it stays empty
        /// when there is none and is handed to the main window when that window launches.
        /// </summary>
        private string filePath = "";

        public App()
        {
            // Runs in the constructor, on the thread that creates the App, before any startup
            // work.
            Utils.RecordMainThreadId();
#pragma warning disable CS0612 // 类型或成员已过时
            Startup += (sender, e) =>
            {
                bool createdNew;
                // createdNew is false when another process already created an event with this
                // name, which marks this launch as a second instance.
                ProgramStarted = new EventWaitHandle(false, EventResetMode.AutoReset, productName, out createdNew);

                // Only exactly one argument naming an existing file is taken; two arguments, or a
                // path that does not exist, leave filePath empty.
                if (e.Args.Length == 1)
                {
                    FileInfo fi = new FileInfo(e.Args[0]);
                    if (fi.Exists)
                    {
                        this.filePath = fi.FullName;
                    }
                }

                // A second instance hands its file to the first one and then terminates at once;
                // Environment.Exit keeps the rest of this handler and the startup windows from
                // running.
                if (!createdNew)
                {
                    if (!string.IsNullOrEmpty(this.filePath))
                    {
                        StartProcessWithFile(this.filePath);
                    }
                    this.filePath = "";
                    Current.Shutdown();
                    Environment.Exit(0);
                }

                // Handlers are attached only after the single-instance check, so a forwarding
                // process exits without them.
                DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
                System.Threading.Tasks.TaskScheduler.UnobservedTaskException += new EventHandler<UnobservedTaskExceptionEventArgs>(TaskScheduler_UnobservedTaskException);
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

                // The terms window is skipped when AppType is 0 or the user already agreed;
                // Convert.ToInt32 returns 0 for a missing setting, so a missing setting also skips
                // it.
                bool state = ConfigHelper.GetPrivacyAndTermsState();
                int appType = System.Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["AppType"]);
                if (appType == 0 || state == true)
                {
                    showSplashView();
                    loadData();
                }
                else
                {
                    ShowPrivacyAndTermsWindow();
                }
                // Tracking starts whichever window was shown, right after loadData or the terms
                // window has been set up.
                ZGIO.Business.Manager.TrackManager.Instance.Init();
                ZGIO.Business.Manager.TrackManager.Instance.SendUserInfo();
            };

            Exit += (sender, e) =>
            {
                // On normal exit, pending uploads and image caches are persisted before the
                // close-tracking event is published.
                ImageUploader.GetInstance().SaveAllImageUploadTask2Local();
                ImageCacheMg.GetInstance().SaveAllImageCaches2Local ();
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<ZGIO.Business.EventNames.CloseTrackEvent>().Publish(true);
            };
#pragma warning restore CS0612 // 类型或成员已过时

        }

        /// <summary>
        /// Finds the first process whose name equals productName, packs path into a COPYDATASTRUCT
        /// and sends it with message 0x4A (WM_COPYDATA) to that process's main window; any
        /// exception on the way shows an import-failure message box.
        /// </summary>
        private static void StartProcessWithFile(string path)
        {
            Process firstProc = (from p in Process.GetProcesses()
                                 where p.ProcessName == productName
                                 select p).FirstOrDefault();
            try
            {
#pragma warning disable CS0612 // 类型或成员已过时
                COPYDATASTRUCT cds;
                cds.dwData = (IntPtr)100;
                cds.lpData = path;
                // cbData is set to twice the character count; for example, a 20-character path
                // gives 40.
                cds.cbData = path.Length * 2;

                IntPtr hwnd = firstProc.MainWindowHandle;
                // A zero main-window handle falls back to the top-level window titled MindNet.
                if (hwnd.ToInt32() == 0)
                {
                    //第二种方法 发送消息
                    hwnd = FindWindow(null, "MindNet");
                    int pid = -1;
                    GetWindowThreadProcessId(hwnd, out pid);
                }

                // SendMessage returns only after the target window has processed the message; its
                // result is not checked.
                int result2 = SendMessage(hwnd, 0x4A, IntPtr.Zero, ref cds);
#pragma warning restore CS0612 // 类型或成员已过时
            }
            catch (Exception)
            {
                MessageBox.Show("导入失败");
            }
        }
        /// <summary>
        /// Managed layout of the Win32 COPYDATASTRUCT passed by reference to SendMessage; lpData is
        /// marshalled as an ANSI string pointer.
        /// </summary>
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public Int32 cbData;   //Int32 只占4个字节
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }
#pragma warning disable CS0612 // 类型或成员已过时
        [DllImport("User32.dll", EntryPoint = "SendMessage")]
#pragma warning restore CS0612 // 类型或成员已过时
        private static extern int SendMessage(IntPtr wnd, int msg, IntPtr wP, ref COPYDATASTRUCT IParam);

        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        public static extern int GetWindowThreadProcessId(IntPtr hwnd, out int ID);

        /// <summary>
        /// Reuses the MainWindow that loadData already created when there is one, and assigns the
        /// loaded workspaces and the startup file before showing it.
        /// </summary>
        private void LaunchMainWindow()
        {
            if (this.fluentMainWindow == null){
                this.fluentMainWindow = new MainWindow();
            } 
            this.fluentMainWindow.WorkSpaceModels = this.workSpaceModels;
            this.fluentMainWindow.FilePath = this.filePath;
            this.fluentMainWindow.Show();
        }
        private void showSplashView()
        {
            applicationSplashScreen = new SplashWindow();
            applicationSplashScreen.Show();
        }
        /// <summary>
        /// Agreeing stores the choice and shows the splash before it closes the terms window, so a
        /// window stays open throughout, and then loads data; declining stores false and exits the
        /// process.
        /// </summary>
        private void ShowPrivacyAndTermsWindow()
        {
            privacyAndTermsWindow = new PrivacyAndTermsWindow();
            privacyAndTermsWindow.ResultEvent = new PrivacyAndTermsWindow.ResultCallback(
                delegate (bool agree)
                {
                    if (agree == true)
                    {
                        ConfigHelper.UpdatePrivacyAndTermsState(true);
                        showSplashView();
                        privacyAndTermsWindow.Close();
                        loadData();
                    }
                    else
                    {
                        ConfigHelper.UpdatePrivacyAndTermsState(false);
                        Current.Shutdown();
                        Environment.Exit(0);
                    }
                }
                );
            privacyAndTermsWindow.Show();
        }
        /// <summary>
        /// Runs Util.UserLog on a thread-pool thread; returns true when it completes, and false
        /// after publishing an error message when it throws.
        /// </summary>
        private async Task<bool> GetFileToAutoLogin()
        {
            try
            {
                await Task.Run(() => { Util.UserLog(); });
                return true;
            }
            catch (Exception e)
            {
                TrackedMessage args = new TrackedMessage("使用Token自动登录时出错！", MessageType.Error, (e), false);
                EventAggregatorRepository.GetInstance()
                    .eventAggregator.GetEvent<SendMessageEvent>().Publish(args);
                return false;
            }
        }
        /// <summary>
        /// Also called again after a project is created or a data sync completes, so it can run
        /// more than once per session.
        /// </summary>
        private void loadData()
        {
            User userInfo = Util.GetUserInfo();

            // Migration runs only when the recorded LastLogVersion is below 320 for the external
            // build or below 220 for the internal build; with a null user the lifted comparison is
            // false and migration is skipped.
            if ((MindNetUtil.CurrentAppType() == MindNetUtil.AppType.External 
                && userInfo?.LastLogVersion < 320) || 
                MindNetUtil.CurrentAppType() == MindNetUtil.AppType.Internal && userInfo?.LastLogVersion < 220) 
            {
                //Guest目录不存在 则迁移
                bool copyResult = true;
                // Guest files are copied only for a signed-in non-guest account whose folder under
                // the root does not exist yet; an existing folder counts as success.
                if (!string.IsNullOrEmpty(UserAccount.Account) && UserAccount.Account != "guest")
                {
                    string newPath = Utils.GetRootFolder() + UserAccount.Account + "\\";
                    if (!System.IO.Directory.Exists(newPath))
                    {
                        copyResult = Util.GuestFileCopyTo(newPath);
                    }
                }
                if (copyResult) 
                {

                    // The first three version parts are joined without dots, so 3.2.0 becomes 320,
                    // which compares directly with the thresholds above.
                    string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3).Replace(".", "");
                    int versionInt = int.Parse(version);
                    // The new version is stored only after a successful copy, so a failed
                    // migration meets the same condition on the next launch.
                    if (versionInt != User.Instance.LastLogVersion)
                    {
                        User.Instance.LastLogVersion = versionInt;
                        ConfigHelper.UpdateUserLog();
                    }
                }
                
                
            }
            Stopwatch sw = new Stopwatch();
            sw.Start();
   
            DataAccount.UpdateAccount();

            WorkSpaceRepository workRepository = new WorkSpaceRepository(DAL.DatabaseType.SQLite);
            // Window work inside the callback goes through Dispatcher.Invoke, so it runs on the UI
            // thread whichever thread calls back.
            DataInstanceManager.GetInstance().InitDataFromDataBase(delegate (List<WorkSpaceModel> spaceModels)
            {
                ImageCacheMg.GetInstance().InitImageCachesForCurrentAccount(spaceModels);

                // Marks local data as loaded for the sync manager before any window is shown.
                FileSyncManager.GetInstance().LocalDataLoaded = true;
                this.workSpaceModels = spaceModels;

                sw.Stop();
                TimeSpan ts2 = sw.Elapsed;
                // Text drawers are registered before any window opens.
                LoadTextDrawer(spaceModels);
                // One or more workspaces opens the main window; none opens the project-creation
                // window instead.
                if (this.workSpaceModels.Count > 0)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        Show();
                    }));
                }
                else
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        ShowProjectCreateForm();
                    }));
                }
            });

#pragma warning disable CS0612 // 类型或成员已过时
            // Creates MainWindow after the load call returns so LaunchMainWindow can reuse it; if
            // the callback has already created one, this check keeps a single instance.
            if (this.fluentMainWindow == null)
            {
#pragma warning disable CS0612 // 类型或成员已过时
                this.fluentMainWindow = new MainWindow();
#pragma warning restore CS0612 // 类型或成员已过时
            }
        }
        /// <summary>
        /// Choosing a style creates a workspace inside a data transaction, then reloads data on
        /// success or shows an error and reopens this window on failure; a completed data sync also
        /// reloads data. The splash screen closes once the window is shown.
        /// </summary>
        public void ShowProjectCreateForm()
        {
            MindNetForWPF.View.Other.CreateProjectWindow createProjectWin = new MindNetForWPF.View.Other.CreateProjectWindow();
            createProjectWin.ShowWithComplete(
              new MindNetForWPF.View.Other.CreateProjectWindow.ProjectStyleSelected(
                  (Business.Enum.PageLayoutType layoutType, Business.Enum.MMLineType lineType, int skinIndex) =>
                  {
                      //创建
                      WorkSpaceRepository workSpaceRepository = new WorkSpaceRepository(DAL.DatabaseType.SQLite);
                      WorkSpaceModel spaceModel = null;
                      // spaceModel is captured by both lambdas, so the completion callback sees
                      // what the transaction action assigned.
                      DataInstanceManager.DataTransactionChangeAction(
                          new Action(() =>
                          {
                              spaceModel = workSpaceRepository.CreateWorkSpaceModel(skinIndex, layoutType, lineType);
                          }),
                          new DataInstanceManager.CallBack((finished) =>
                          {
                              if (spaceModel != null)
                              {
                                  loadData();
                              }
                              else
                              {
                                  MessageBox.Show("创建项目失败,请重试!");
                                  ShowProjectCreateForm();
                              }
                          }), false
                          );

                  }
                  ),
            new View.Other.HomeUserPanel.DataSyncComplete(() => { loadData(); })
            );
            //加载完成
            if (applicationSplashScreen != null)
            {
                this.applicationSplashScreen.Close();
                this.applicationSplashScreen = null;
            }

        }
        /// <summary>
        /// Walks every node of every map in every workspace and registers a drawer for the font
        /// name and style of each non-formula node and of each of its text attributes; the default
        /// font family with style 0 is then registered and, when a drawer comes back, it becomes
        /// the default drawer.
        /// </summary>
        private void LoadTextDrawer(List<WorkSpaceModel> workSpaceModels)
        {
            foreach (var workSpace in workSpaceModels)
            {
                foreach (var map in workSpace.MapModels)
                {
                    foreach (var node in map.NodeModels)
                    {
                        if (node.NodeType != Business.Enum.MMNodeType.Formula)
                        {
                            NodeRender.GetInstance().AddTextDrawerByFontIfNot(node.FontName, node.FontStyle);
                            // The null-conditional with Count > 0 skips both null and empty
                            // attribute lists.
                            if (node.TextAttributeModels?.Count > 0)
                            {
                                foreach (var model in node.TextAttributeModels)
                                {
                                    var drawer1 = NodeRender.GetInstance().AddTextDrawerByFontIfNot(model.FName, (int)model.FStyle);
                                }
                            }
                        }
                    }
                }
            }
            var drawer = NodeRender.GetInstance().AddTextDrawerByFontIfNot(FormulaTextEditor.Data.FontUtil.DefaultFontFamily.Source, 0);

            if (drawer != null)
            {
                NodeRender.GetInstance().DefaultDrawer = drawer;
            }

        }
        /// <summary>
        /// Orders loaded workspaces by the saved project id list: duplicate ids keep their first
        /// position, ids with no loaded workspace are skipped, and workspaces missing from the list
        /// follow in loaded order. For example, saved [B, A, B, X] with loaded [A, B, C] gives [B,
        /// A, C].
        /// </summary>
        public List<WorkSpaceModel> GetSortedSpaceModels()
        {
            List<string> sortedProjectList = Business.ConfigHelper.GetSortedProjectIdList();
            List<string> sortedIdList = new List<string>();
            foreach (var id in sortedProjectList)
            {
                if (!sortedIdList.Contains(id))
                {
                    sortedIdList.Add(id);
                }
            }
            List<WorkSpaceModel> sortedWorkSpaceModels = new List<WorkSpaceModel>();
            foreach (var sortedId in sortedIdList)
            {
                var space = this.workSpaceModels.Find(p => p.identifier.Equals(sortedId));
                if (space != null)
                {
                    sortedWorkSpaceModels.Add(space);
                }
            }
            List<WorkSpaceModel> unSortedWorkSpaceModels = new List<WorkSpaceModel>();
            foreach (var item in this.workSpaceModels)
            {
                var find = sortedWorkSpaceModels.Find(p => p.identifier.Equals(item.identifier));
                if (find == null)
                {
                    unSortedWorkSpaceModels.Add(item);
                }
            }
            sortedWorkSpaceModels.AddRange(unSortedWorkSpaceModels);
            return sortedWorkSpaceModels;
        }
        /// <summary>
        /// Opens the main window before closing the splash, so a window is open at every moment.
        /// </summary>
        private void Show()
        {
            LaunchMainWindow();
            if (applicationSplashScreen != null)
            {
                this.applicationSplashScreen.Close();
                this.applicationSplashScreen = null;
            }
        }
        #region 未捕获异常处理
        /// <summary>
        /// Handled is set first, so the dispatcher keeps running even if the saving below throws;
        /// in that case a fatal-error message is published instead of the normal one.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                // Process unhandled exception
                // 处理未捕获的异常
                e.Handled = true;
                ImageUploader.GetInstance().SaveAllImageUploadTask2Local();
                ImageCacheMg.GetInstance().SaveAllImageCaches2Local();
                TrackedMessage args = new TrackedMessage("捕获未处理异常！", MessageType.Error, (e.Exception));
                EventAggregatorRepository.GetInstance()
                    .eventAggregator.GetEvent<SendMessageEvent>().Publish(args);

                //应用程序继续运行 关键看Handle
            }
            catch (Exception ex)
            {
                //处理最终异常 如果再异常 
                TrackedMessage args = new TrackedMessage("程序发生致命错误，将终止！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance()
                    .eventAggregator.GetEvent<SendMessageEvent>().Publish(args);
            }

        }
        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {

            ImageUploader.GetInstance().SaveAllImageUploadTask2Local();
            ImageCacheMg.GetInstance().SaveAllImageCaches2Local();
            TrackedMessage args = new TrackedMessage("捕获线程内未处理异常", MessageType.Error, e.Exception);
            EventAggregatorRepository.GetInstance()
                .eventAggregator.GetEvent<SendMessageEvent>().Publish(args);
            // Marks the task exception as observed once it has been logged.
            e.SetObserved();
        }
        /// <summary>
        /// Runs for exceptions on any thread. Image data is saved first, and the message gains a
        /// termination notice when IsTerminating is true; a non-Exception object is appended as it
        /// is.
        /// </summary>
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ImageUploader.GetInstance().SaveAllImageUploadTask2Local();
            ImageCacheMg.GetInstance().SaveAllImageCaches2Local();

            System.Text.StringBuilder sbExpMsg = new System.Text.StringBuilder();
            if (e.IsTerminating)
            {
                sbExpMsg.Append("程序发生致命错误，将终止，请联系运营商！\n");
            }
            sbExpMsg.Append("捕获未处理异常：");
            if (e.ExceptionObject is Exception)
            {
                sbExpMsg.Append(((Exception)e.ExceptionObject).Message);
            }
            else
            {
                sbExpMsg.Append(e.ExceptionObject);
            }
            TrackedMessage args = new TrackedMessage(sbExpMsg.ToString(), MessageType.Error, null);
            EventAggregatorRepository.GetInstance()
                .eventAggregator.GetEvent<SendMessageEvent>().Publish(args);
        }
        #endregion
    }
}
