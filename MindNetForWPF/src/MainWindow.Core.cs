using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Net;
using System.Media;
using WPFMindControls.Node;
using System.IO;
using MindNetForWPF.View.UserModule;
using Business.BusinessModel;
using Business.BusinessModel.Repository;
using WPFMindControls.Map;
using Infrastucture;
using System.Reflection;
using Business;
using System.Xml.Serialization;
using Business.JsonData;
using MindNetCommon;
using System.Diagnostics;
using System.Threading.Tasks;
using MindNetForWPF.Data;
using MindNetForWPF.Data.Sync;
using MindNetForWPF.Sessions;
using Microsoft.Practices.Prism.Events;
using MindNetForWPF.View.TipWindow;
using MindNetForWPF.View.Print;
using MindNetForWPF.View.Formula;
using MindNetForWPF.View.RightView;
using Infrastucture.EventNames;
using static WPFControls.FormulaSelectControl;
using MindNetForWPF.View.LeftListView;
using MindNetForWPF.View.Other;
using Business.BusinessModel.Model;
using MindNetForWPF.View.Cloud;
using MindNetForWPF.View;
using System.Configuration;
using Window = HandyControl.Controls.Window;
using MindNetForWPF.View.DataBackup;
using WPFMindControls;

namespace MindNetForWPF
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Backing store for WorkSpaceModels. It is separate from the lower-case workSpaceModels
        /// field: ReloadUserData fills that field first and copies it here only when the account
        /// turns out to have data.
        /// </summary>
        private List<WorkSpaceModel> _workSpaceModels;
        /// <summary>
        /// The workspace list that the upload selector offers and that ReloadUserData hands to the
        /// file lists. In the merge path its previous value is read as the data to move into the
        /// newly loaded account.
        /// </summary>
        public List<WorkSpaceModel> WorkSpaceModels
        {
            get
            {
                return this._workSpaceModels;
            }
            set
            {
                this._workSpaceModels = value;
            }
        }

        /// <summary>
        /// Native SetFocus, used by Win32SetFocus to give keyboard focus to this window's own HWND.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern IntPtr SetFocus(IntPtr hWnd);
        /// <summary>
        /// Next window in the clipboard viewer chain. MainWindow_Loaded stores what
        /// SetClipboardViewer returns, and MainWindowProc replaces it or forwards to it when the
        /// chain changes.
        /// </summary>
        private System.IntPtr hWndNextViewer;

        /*热键相关的代码*/
        #region
        //声明Win32的相关函数
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int SendMessage(IntPtr hwnd, int wMsg, IntPtr wParam, IntPtr lParam); 

        #endregion

        /*文件导入相关的代码*/
        #region
        /// <summary>
        /// 进程间传输数据
        /// </summary>
        public struct COPYDATASTRUCT
        {
            /// <summary>
            /// 第二个进程发送消息的数据
            /// </summary>
            public IntPtr dwData;
            /// <summary>
            /// 第二个进程发WM_COPYDATA消息数据的大小(串的长度)
            /// </summary>
            public int cbData;
            //struct内若有Ptr及Sting,会出现解析错误.
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }
        /// <summary>
        /// Path of a file to import once the window has loaded. importFile imports it only if the
        /// file exists and then sets it to null, so the import happens at most once.
        /// </summary>
        public string FilePath { get; set; }

        #endregion

        #region 系统消息
        /// <summary>
        /// Win32 message identifiers compared with msg in MainWindowProc; WM_LBUTTONDOWN,
        /// WM_KEYDOWN and WM_DRAWCLIPBOARD are the ones it switches on.
        /// </summary>
        public const Int32 WM_KEYDOWN = 0x100;
        public const Int32 WM_SYSKEYDOWN = 0x104;
        public const Int32 WM_KEYUP = 0x101;
        public const Int32 WM_SYSKEYUP = 0x105;
        public const Int32 WM_MOUSEMOVE = 0x0200;
        public const Int32 WM_MOUSEHOVER = 0x02A1;
        public const Int32 WM_MOUSELEAVE = 0x02A3;
        public const Int32 WM_LBUTTONDOWN = 0x0201;
        public const Int32 WM_LBUTTONUP = 0x0202;
        public const Int32 WM_LBUTTONDBLCLK = 0x0203;
        public const Int32 WM_RBUTTONDOWN = 0x0204;
        public const Int32 WM_RBUTTONUP = 0x0205;
        public const Int32 WM_RBUTTONDBLCLK = 0x0206;
        public const Int32 WM_NCMOUSEMOVE = 0xA0;
        public const Int32 WM_NCLBUTTONDOWN = 0xA1;
        public const Int32 WM_NCLBUTTONUP = 0xA2;
        
        public const Int32 WM_MOUSEWHEEL = 0x020A;
        public const int WM_PAINT = 0x000F;

        public const int WM_TIMER = 0x0113;
        /// <summary>
        /// 剪贴板内容变化
        /// </summary>
        const int WM_DRAWCLIPBOARD = 0x0308;

        /// <summary>
        /// 可以发送点击右上角的关闭按钮的消息。即发送WM_SYSCOMMAND,SC_CLOSE参数
        /// </summary>
        const int WM_SYSCOMMAND = 0x0112;

        /// <summary>
        /// 表示关闭屏幕
        /// </summary>
        const int SC_CLOSE = 0xF060;
        /// <summary>
        /// 表示最小化窗体
        /// </summary>
        const int SC_MINIMIZE = 0xF020;
        /// <summary>
        /// 表示最大化窗体
        /// </summary>
        const int SC_MAXIMIZE = 0xF030;

        #endregion

        /// <summary>
        /// Gives focus to this window at three levels: the native HWND, the WPF logical focus scope
        /// and keyboard focus. Keyboard input such as MainWindow_KeyDown then reaches the window
        /// again after a map change or after the formula view lets go of focus.
        /// </summary>
        public void Win32SetFocus()
        {
            // WindowInteropHelper.Handle stays zero until the window's native source exists, so
            // this call only has an effect after the window has been shown.
            var helper = new WindowInteropHelper(this);
            IntPtr mainWindow = helper.Handle;
            SetFocus(mainWindow);
            FocusManager.SetFocusedElement(this, this);
            Keyboard.Focus(this);
        }


        /// <summary>
        /// Set to true by MainWindow_KeyDown when Alt arrives as a system key with no node or line
        /// edit active.
        /// </summary>
        bool AltKeyPressed = false;

        #region 保存/加载设置
        /// <summary>
        /// 用户设置
        /// </summary>
        private UserPreferences Preferences;
        /// <summary>
        /// Restores the window size and state from a new UserPreferences object. It runs in the
        /// constructor before the window is first shown, so the window opens at the stored size.
        /// </summary>
        public void LoadWindowSzie()
        {
            Preferences = new UserPreferences();
            // Clamps the stored size to at least 800 by 500. A stored width of 640, or 0 on a
            // first run, becomes 800; a stored width of 1200 stays 1200.
            this.Width = Math.Max(Preferences.WindowWidth, 800);
            this.Height = Math.Max(Preferences.WindowHeight, 500);
            this.WindowState = Preferences.WindowState;
        }

        /// <summary>
        /// Saves position, size and state back into the preferences and persists them;
        /// MainWindow_Closing calls it. It does nothing when LoadWindowSzie never created the
        /// preferences object.
        /// </summary>
        public void SaveWindowSzie()
        {
            if (this.Preferences == null) return;
            this.Preferences.WindowLeft = this.Left;
            this.Preferences.WindowTop = this.Top;
            Preferences.WindowWidth = this.Width;
            Preferences.WindowHeight = this.Height;
            Preferences.WindowState = this.WindowState;
            this.Preferences.Save();
        }
        #endregion
        #region User Help Document
        /// <summary>
        /// One shared help window for the F1 key, the Help menu and the toolbar help button. Each
        /// of them creates a new one when it is null or has been closed.
        /// </summary>
        private MindNetForWPF.View.Help.UserHelpWindow userHelpWindow;
        #endregion

        #region 主界面
        /// <summary>
        /// The order here matters. InitializeComponent must run first because every named control
        /// used below comes from the XAML. Handlers are attached before SubscribeEvent, and
        /// StartAttachedTasksAsync starts last.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            LoadWindowSzie();
            this.Activate();

            // When the shown map changes, MainContentView_MapChanged reapplies the stored
            // formula-suggestion state for the new map and refocuses the window.
            MainContentView.MapChanged += new MindNetForWPF.View.MainContentView.DeleWork(MainContentView_MapChanged);

            this.KeyDown += new KeyEventHandler(MainWindow_KeyDown);
            this.Closing += new CancelEventHandler(MainWindow_Closing);
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);

            //新建文件夹
            this.toolBar.NewFolderCommand += new MindNetForWPF.View.TopMenu.TopToolBar.DeleWork(ToolBar_NewFolderCommand);
            //新建文件
            this.toolBar.NewMapCommand += new MindNetForWPF.View.TopMenu.TopToolBar.DeleWork(ToolBar_NewMapCommand);
            //新建流程图
            this.toolBar.NewFlowchartCommand += new MindNetForWPF.View.TopMenu.TopToolBar.DeleWork(ToolBar_NewFlowchartCommand);
            //撤销
            this.toolBar.UndoCommand += new MindNetForWPF.View.TopMenu.TopToolBar.DeleWork(ToolBar_UndoCommand);
            //重做
            this.toolBar.RedoCommand += new MindNetForWPF.View.TopMenu.TopToolBar.DeleWork(ToolBar_RedoCommand);
            //打印
            this.toolBar.PrintCommand += new MindNetForWPF.View.TopMenu.TopToolBar.DeleWork(ToolBar_PrintCommand);
            //导出pdf
            this.toolBar.ExportPDFCommand += new MindNetForWPF.View.TopMenu.TopToolBar.DeleWork(ToolBar_ExprtPDFCommand);
            //截图
            this.toolBar.ScreenShotCommand += new MindNetForWPF.View.TopMenu.TopToolBar.DeleWork(ToolBar_ScreenShotCommand);
            // Feedback, share, survey and help toolbar buttons; each handler publishes a tracking
            // message before it acts.
            this.toolBar.FeedCommand += new MindNetForWPF.View.TopMenu.TopToolBar.DeleWork(ToolBar_FeedCommand);
            this.toolBar.ShareCommand += new MindNetForWPF.View.TopMenu.TopToolBar.DeleWork(ToolBar_ShareCommand);
            this.toolBar.SurveyCommand += new MindNetForWPF.View.TopMenu.TopToolBar.DeleWork(ToolBar_SurveyCommand);
            this.toolBar.HelpCommand += new MindNetForWPF.View.TopMenu.TopToolBar.DeleWork(ToolBar_HelpCommand);
            // Top-menu events for dragging the borderless window and for opening the sync-record,
            // sync-test and data-backup windows.
            TopMenu.OnDragMoveEvent += new MindNetForWPF.View.TopMenu.TopMenuBar.DragMoveEvent(TopMenu_OnDragMoveEvent);
            TopMenu.OnSyncRecordEvent += new MindNetForWPF.View.TopMenu.TopMenuBar.NoArgsEvent(TopMenu_OnSyncRecordEvent);
            TopMenu.OnSyncTestEvent += new MindNetForWPF.View.TopMenu.TopMenuBar.NoArgsEvent(TopMenu_OnSyncTestEvent);
            TopMenu.OnDataBackupEvent += new MindNetForWPF.View.TopMenu.TopMenuBar.NoArgsEvent(TopMenu_OnDataBackupEvent);
            // The mind map raises this whenever its undo history may have changed, and
            // MindMap_RefreshUndoBtnState then enables or disables the undo and redo toolbar
            // buttons.
            MainContentView.centerPanel.mindMap.RefreshUndoBtnState += new MindMap.NoArgsMapEventHandle(MindMap_RefreshUndoBtnState);
            //右侧视图折叠状态改变的处理事件
            MainContentView.RightViewFolded += new MindNetForWPF.View.MainContentView.DeleWork(MainContentView_RightViewFolded);
            // These two subscriptions keep the right tab bar and the right panel's folded state in
            // step. Folding the panel clears the tab selection, and choosing tab None folds the
            // panel.
            RightTabBar.DisplayTypeChanged += new MindNetForWPF.View.RightView.RightTabBar.DisplayTypeChange(RightTabBar_DisplayTypeChanged);

            // The mind map asks for memory to be released; the handler does this on a pool thread
            // so the UI thread is not blocked.
            MainContentView.centerPanel.mindMap.MemoryClear += new MindMap.NoArgsMapEventHandle(MindMap_MemoryClear);

            // The center panel asks for hot-key registration through this event, which forwards to
            // RegCtrl1HotKey.
            MainContentView.centerPanel.RegHotkeyEvent += new MindNetForWPF.View.CenterPanel.CenterPanel.DeleWork(CenterPanel_RegHotkeyEvent);

            // Gives the mind map a reference to its owning window.
            MainContentView.centerPanel.mindMap.sourceWindow = this;

            // The sync button in the file-list header runs the same login-then-sync path as the
            // toolbar command.
            MainContentView.leftSplitView.fileListView.fileListHeader.AutosyncCommand += ToolBar_AutosyncCommand;
            // Only the External app type listens for cloud file-list loads, which then reload the
            // local file list and the recycle list.
            if (MindNetForWPF.Data.MindNetUtil.CurrentAppType() == MindNetForWPF.Data.MindNetUtil.AppType.External)
            {
                MainContentView.RightContentView.CloudSplitView.cloudFileListView.FileMG.FileLoadEvent += FileMG_FileLoadEvent;
            }
            // 数据同步相关监听器
            UploadStatesPanel.IsVisibleChanged += new DependencyPropertyChangedEventHandler(UploadStatesPanel_IsVisibleChanged);
            // All four status panels share one rule: the save-state label is collapsed while any
            // of the upload, export or image-upload panels is visible.
            DataSyncStatesPanel.IsVisibleChanged += new DependencyPropertyChangedEventHandler(DataSyncStatesPanel_IsVisibleChanged);
            ImageUploadStatesPanel.IsVisibleChanged += new DependencyPropertyChangedEventHandler(ImageUploadStatesPanel_IsVisibleChanged);
            ExportStatusBar.IsVisibleChanged += new DependencyPropertyChangedEventHandler(ExportStatusBar_IsVisibleChanged);

            // FormulaAssociateWindow is a single shared instance. Its close request, its
            // question-box delegate and its hot-key registration request are all routed back to
            // this window.
            FormulaAssociateWindow.GetInstance().AssociateView.AssociateFormClose += new HideAssociateForm(CloseAssociateForm);
            FormulaAssociateWindow.GetInstance().AssociateView.CustomMessageBox += new DelegateMessageBox(MessageBoxUtil.ShowQuestion);
            FormulaAssociateWindow.GetInstance().RegHotKey += RegHotKey;

            // Hooks the File, Edit, View, Window and Help menus and binds the teacher panel's
            // data.
            SetupTopMenuEvents();
            shareBtn.DataContext = MindNetForWPF.Data.TeacherDataMgr.DefaultTeacherData();
            // The argument is true when the user is not online, so the teacher entry starts in its
            // offline state until a later login updates it.
            TeacherMgr.InitalTeacherEntry(!User.Instance.isOnline);

            // Subscribes to aggregator events before any login result is published. LoginNotify
            // from StartAttachedTasksAsync therefore reaches GetUserInformation.
            this.SubscribeEvent();

            // Not awaited. The method runs synchronously up to its first await, then the
            // constructor returns and the rest continues later on the UI thread's synchronization
            // context.
            StartAttachedTasksAsync();
        }

        /// <summary>
        /// Workspaces that DataInstanceManager loaded for the current account. GetSortedSpaceModels
        /// reads this field, so ReloadUserData assigns it before sorting.
        /// </summary>
        List<WorkSpaceModel> workSpaceModels;
        /// <summary>
        /// Sync-record and sync-test windows are kept so that repeat clicks reuse them; a closed
        /// one is replaced by a new window.
        /// </summary>
        MindNetForWPF.Data.SyncVisualization.SyncVisualizationWindow syncRecordWindow;
        MindNetForWPF.Data.SyncTest.SyncTestWindow syncTestWindow;

        /// <summary>
        /// Handles cloud file loads for the External app type. The reload flag becomes true when no
        /// map is open or when changeMaps has any entry. For example, with map "A" open and an
        /// empty changeMaps, reload stays false and only the lists refresh.
        /// </summary>
        private void FileMG_FileLoadEvent(List<Business.BusinessModel.WorkSpaceModel> workSpaceModels,List<MapModel> changeMaps)
        {
            // The ?. yields null when no map is open; IsNullOrEmpty then counts that as a reason
            // to reload.
            string currentMapId = MainContentView.leftSplitView.fileListView.FileMG.CurrentMapModel?.Identifier;
            bool reload = false;
            if (string.IsNullOrEmpty(currentMapId) || (changeMaps != null && changeMaps.Count > 0))
            {
                reload = true;
            }
            else
            {
                if (changeMaps != null && changeMaps.Count > 0)
                {
                    var changedMapModel = changeMaps.FirstOrDefault(p => p.Identifier.Equals(currentMapId));
                    if (changedMapModel != null)
                    {
                        reload = true;
                    }
                }
            }
            // Loads the received workspaces into the left panel and passes the computed reload
            // flag along.
            MainContentView.leftSplitView.LoadData(workSpaceModels, reload);
            // Also refreshes the recycle count and list, because a cloud load can change what is
            // in the recycle store.
            this.ReloadLocalRecycleList(true);
        }

        /// <summary>
        /// Recomputes the label from the upload, export and image-upload panels. With
        /// UploadStatesPanel visible the label collapses; with all three hidden it shows.
        /// </summary>
        private void DataSyncStatesPanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            saveStatesLabel.Visibility = (UploadStatesPanel.IsVisible || ExportStatusBar.IsVisible || ImageUploadStatesPanel.IsVisible) ? Visibility.Collapsed : Visibility.Visible;

        }
        /// <summary>
        /// Same rule as the other status-panel handlers: the label is visible only while none of
        /// the three panels is visible.
        /// </summary>
        private void ImageUploadStatesPanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            saveStatesLabel.Visibility = (UploadStatesPanel.IsVisible || ExportStatusBar.IsVisible || ImageUploadStatesPanel.IsVisible) ? Visibility.Collapsed : Visibility.Visible;

        }
        /// <summary>
        /// Same rule, triggered by the export status bar's visibility change.
        /// </summary>
        private void ExportStatusBar_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            saveStatesLabel.Visibility = (UploadStatesPanel.IsVisible || ExportStatusBar.IsVisible || ImageUploadStatesPanel.IsVisible) ? Visibility.Collapsed : Visibility.Visible;

        }

        /// <summary>
        /// Same rule, triggered by the upload panel's visibility change.
        /// </summary>
        private void UploadStatesPanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            saveStatesLabel.Visibility = (UploadStatesPanel.IsVisible || ExportStatusBar.IsVisible || ImageUploadStatesPanel.IsVisible) ? Visibility.Collapsed : Visibility.Visible;

        }

        /// <summary>
        /// Called by the suggestion view when it asks to close; this only hides the shared form.
        /// </summary>
        private void CloseAssociateForm() {
            FormulaAssociateWindow.GetInstance().HideForm();
        }

        /// <summary>
        /// Reapplies the suggestion state whenever another map is shown. With no map it does
        /// nothing.
        /// </summary>
        private void MainContentView_MapChanged(bool folded)
        {
            MindMap map = MainContentView.centerPanel.mindMap;
            if (map.MapModel == null)
            {
                return;
            }
            bool open = true;
            // Student builds keep the suggestion state per map, and other builds keep one global
            // value. Either value is applied directly to the dropdown.
            if (map.IsStudentVersion)
            {
                open = Business.ConfigHelper.GetAssociateState(map.MapModel);
            }
            else
            {
                open = Business.ConfigHelper.GetAssociateState();
            }
            ChangeAssociateState(open);
            // The map switch may have moved focus into a child control, so keyboard focus goes
            // back to the window for shortcuts.
            this.Win32SetFocus();
        }

        /// <summary>
        /// Win32.ClearMemory runs on a pool thread so that releasing memory does not block the UI
        /// thread.
        /// </summary>
        private void MindMap_MemoryClear()
        {
            Task.Run(() => { Win32.ClearMemory(); });
        }

        private void CenterPanel_RegHotkeyEvent()
        {
            this.RegCtrl1HotKey();
        }

        /// <summary>
        /// A left click commits an in-progress node edit by calling EndEditNode with true. Clicks
        /// with no edit open do nothing.
        /// </summary>
        private void MainWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MindMap map = MainContentView.centerPanel.mindMap;
            if (map.CurrentEditNode != null && map.CurrentEditNode.IsEditing)
            {
                map.EndEditNode(true);
            }
        }

        /// <summary>
        /// Keeps the tab bar in step with the right panel. Folding clears any selected tab;
        /// unfolding with no tab selected chooses the Font tab. Other combinations leave the tab
        /// bar alone, so handlers that already match cause no extra change.
        /// </summary>
        void MainContentView_RightViewFolded(bool folded)
        {
            if (folded && RightTabBar.currentDisplayType != MindNetForWPF.Enum.RightContentPageDisplayType.None)
            {
                RightTabBar.SetDisplayType(MindNetForWPF.Enum.RightContentPageDisplayType.None);
                // configBtnState refreshes the tab buttons' look after the display type changes.
                RightTabBar.configBtnState();
            }
            else if (!folded && RightTabBar.currentDisplayType == MindNetForWPF.Enum.RightContentPageDisplayType.None)
            {
                RightTabBar.SetDisplayType(MindNetForWPF.Enum.RightContentPageDisplayType.Font);
                RightTabBar.configBtnState();
            }
        }

        /// <summary>
        /// Hooks the five top-menu categories. The teacher panel also gets default teacher data,
        /// the same object type the share button receives in the constructor.
        /// </summary>
        private void SetupTopMenuEvents()
        {
            TopMenu.FileEvent += new MindNetForWPF.View.TopMenu.TopMenuBar.FileMenuEvent(TopMenu_FileEvent);
            TopMenu.EditEevnt += new MindNetForWPF.View.TopMenu.TopMenuBar.EditMenuEvent(TopMenu_EditEevnt);
            TopMenu.ViewEvent += new MindNetForWPF.View.TopMenu.TopMenuBar.ViewMenuEvent(TopMenu_ViewEvent);
            TopMenu.WindowEvent += new MindNetForWPF.View.TopMenu.TopMenuBar.WindowMenuEvent(TopMenu_WindowEvent);
            TopMenu.HelpEvent += new MindNetForWPF.View.TopMenu.TopMenuBar.HelpMenuEvent(TopMenu_HelpEvent);

            TeacherData _teacherData = TeacherDataMgr.DefaultTeacherData();
            TopMenu.teacherTopPanel.DataContext = _teacherData;
        }

        /// <summary>
        /// Help menu handler. F1 and F2 in MainWindowProc also call it, so the key and the menu
        /// item behave alike. Every branch publishes a tracking message first.
        /// </summary>
        private void TopMenu_HelpEvent(MindNetForWPF.View.TopMenu.TopMenuBar.HelpMenuType helpMenuType)
        {
            switch (helpMenuType)
            {
                case MindNetForWPF.View.TopMenu.TopMenuBar.HelpMenuType.Help:
                    TrackedMessage help = new TrackedMessage("用户事件-帮助-打开帮助页面");
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(help);
                    // Reuses the open help window. A closed window cannot be shown again, so a new
                    // one is created after it is closed.
                    if (userHelpWindow == null|| userHelpWindow.IsClosed)
                    {
                        userHelpWindow = new MindNetForWPF.View.Help.UserHelpWindow();
                    }
                    userHelpWindow.ShowUserHelp();
                    break;
                case MindNetForWPF.View.TopMenu.TopMenuBar.HelpMenuType.Log:
                    TrackedMessage log = new TrackedMessage("用户事件-帮助-打开应用日志");
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(log);
                    // Explorer's /select switch opens the parent folder with the log directory
                    // highlighted.
                    string fileName = "C:\\MindNetLogs";
                    ProcessStartInfo startInfo = new ProcessStartInfo("Explorer.exe");
                    startInfo.Arguments = "/select," + fileName;
                    Process.Start(startInfo);
                    break;
                case MindNetForWPF.View.TopMenu.TopMenuBar.HelpMenuType.HelpLatex:
                    TrackedMessage latexHelp = new TrackedMessage("用户事件-帮助-打开公式指南");
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(latexHelp);
                    MindNetForWPF.LatexHelp.LatexHelpWindow.ShowLatexHelp();
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Window menu handler. Auto toggles: Maximized becomes Normal, and Normal or Minimized
        /// becomes Maximized.
        /// </summary>
        private void TopMenu_WindowEvent(MindNetForWPF.View.TopMenu.TopMenuBar.WindowMenuType windowMenuType)
        {
            switch (windowMenuType)
            {
                case MindNetForWPF.View.TopMenu.TopMenuBar.WindowMenuType.Maxmum:
                    TrackedMessage windowMax = new TrackedMessage("用户事件-窗口-最大化窗口");
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(windowMax);
                    this.WindowState = System.Windows.WindowState.Maximized;
                    break;
                case MindNetForWPF.View.TopMenu.TopMenuBar.WindowMenuType.Minmum:
                    TrackedMessage windowMin = new TrackedMessage("用户事件-窗口-最小化窗口");
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(windowMin);
                    this.WindowState = System.Windows.WindowState.Minimized;
                    break;
                case MindNetForWPF.View.TopMenu.TopMenuBar.WindowMenuType.Auto:
                    if (this.WindowState != System.Windows.WindowState.Maximized)
                        this.WindowState = System.Windows.WindowState.Maximized;
                    else
                        this.WindowState = System.Windows.WindowState.Normal;
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Menu zoom goes through MainContentView, while the Ctrl+minus and Ctrl+plus shortcuts
        /// call the center panel directly.
        /// </summary>
        private void TopMenu_ViewEvent(MindNetForWPF.View.TopMenu.TopMenuBar.ViewMenuType viewMenuType)
        {
            switch (viewMenuType)
            {
                case MindNetForWPF.View.TopMenu.TopMenuBar.ViewMenuType.ZoomOut:
                    TrackedMessage viewZoomOut = new TrackedMessage("用户事件-视图-缩小画布");
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(viewZoomOut);
                    MainContentView.ZoomOut();
                    break;
                case MindNetForWPF.View.TopMenu.TopMenuBar.ViewMenuType.ZoomIn:
                    TrackedMessage viewZoomIn = new TrackedMessage("用户事件-视图-放大画布");
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(viewZoomIn);
                    MainContentView.ZoomIn();
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Edit menu handler. It returns when there is no map; otherwise each case calls the same
        /// helper the keyboard shortcuts use, so menu and shortcut behave identically.
        /// </summary>
        private void TopMenu_EditEevnt(MindNetForWPF.View.TopMenu.TopMenuBar.EditMenuType editMenuType)
        {
            List<MindBaseNode> mName = new List<MindBaseNode>();

            MindMap map = MainContentView.centerPanel.mindMap;
            if (map == null)
            {
                return;
            }
            bool read_only = map.DatabaseType != DAL.DatabaseType.SQLite;
            if (map != null)
            {
                mName = map.CurrentSelectedNodes;
            }
            switch (editMenuType)
            {
                case MindNetForWPF.View.TopMenu.TopMenuBar.EditMenuType.Copy:
                    TrackedMessage copy = new TrackedMessage("用户事件-顶部菜单-编辑-复制");
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(copy);
                    this.copy();
                    break;
                case MindNetForWPF.View.TopMenu.TopMenuBar.EditMenuType.Clip:
                    TrackedMessage cut = new TrackedMessage("用户事件-顶部菜单-编辑-剪切");
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(cut);
                    this.cut();
                    break;
                case MindNetForWPF.View.TopMenu.TopMenuBar.EditMenuType.Paste:
                    TrackedMessage paste = new TrackedMessage("用户事件-顶部菜单-编辑-粘贴");
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(paste);
                    this.paste();
                    break;
                case MindNetForWPF.View.TopMenu.TopMenuBar.EditMenuType.Delete:
                    TrackedMessage delete = new TrackedMessage("用户事件-顶部菜单-编辑-删除");
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(delete);
                    this.delete();
                    break;
                case MindNetForWPF.View.TopMenu.TopMenuBar.EditMenuType.Find:
                    TrackedMessage find = new TrackedMessage("用户事件-顶部菜单-编辑-查找");
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(find);
                    this.find();
                    break;
                case MindNetForWPF.View.TopMenu.TopMenuBar.EditMenuType.FormulaOpen:
                    TrackedMessage formula1 = new TrackedMessage("用户事件-顶部菜单-编辑-打开公式模式");
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(formula1);
                    // Turning formula mode on or off publishes FormulaModeChangeEvent.
                    // UpdateFormulaState then opens or closes the suggestion dropdown to match.
                    ChangeFormulaMode(true);
                    break;
                case MindNetForWPF.View.TopMenu.TopMenuBar.EditMenuType.FormulaClose:
                    TrackedMessage formula2 = new TrackedMessage("用户事件-顶部菜单-编辑-关闭公式模式");
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(formula2);
                    ChangeFormulaMode(false);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 关闭当前对应的思路的公式下拉框
        /// </summary>
        void CloseAssociateMap() {
            // Closes the suggestion dropdown and stores that closed state against the current map.
            // With no map open it does nothing.
            MindMap map = MainContentView.centerPanel.mindMap;
            if (map.MapModel != null)
            {
                MapModel mapModel = map.MapModel;
                ChangeAssociateState(false);
                ConfigHelper.UpdateAssociateState(mapModel, false);
            }
        }
        /// <summary>
        /// 关闭智能提示下拉框
        /// </summary>
        void CloseAssociate() {
            // Closes the dropdown and stores the closed state in the global setting instead of the
            // per-map one.
            ChangeAssociateState(false);
            ConfigHelper.UpdateAssociateState(false);
        }
        /// <summary>
        /// The single place that toggles the shared suggestion window. Storing the state is left to
        /// the callers.
        /// </summary>
        void ChangeAssociateState(bool open) {
            FormulaAssociateWindow.GetInstance().SetAssociateState(open);
        }
        /// <summary>
        /// 打开智能提示下拉框
        /// </summary>
        void OpenAssociate()
        {
            // Opens the dropdown and stores the open state. Student builds try the per-map store
            // first and return if it reports true; otherwise, and for all other builds, the global
            // setting is updated.
            MindMap map = MainContentView.centerPanel.mindMap;  
            ChangeAssociateState(true);
            if (map.IsStudentVersion)
            {
                if (ConfigHelper.UpdateAssociateState(map.MapModel, true))
                    return;
            }
            ConfigHelper.UpdateAssociateState(true);
        }

        /// <summary>
        /// 菜单和工具栏交互
        /// </summary>
        /// <param name="fileMenuType"></param>
        private void TopMenu_FileEvent(MindNetForWPF.View.TopMenu.TopMenuBar.FileMenuType fileMenuType)
        {
            // File menu handler. Both map layouts create a MindMap item; the flowchart entry uses
            // the vertical layout with the FlowChart item type.
            switch (fileMenuType)
            {
                case MindNetForWPF.View.TopMenu.TopMenuBar.FileMenuType.VerticalMap:
                    TrackedMessage file = new TrackedMessage("用户事件-文件-新建纵向幂宝图");
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(file);
                    MainContentView.leftSplitView.fileListView.NewFile(Business.Enum.PageLayoutType.Vertical, Business.Enum.MMItemType.MindMap);
                    break;
                case MindNetForWPF.View.TopMenu.TopMenuBar.FileMenuType.HorizontalMap:
                    TrackedMessage file1 = new TrackedMessage("用户事件-文件-新建横向幂宝图");
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(file1);
                    MainContentView.leftSplitView.fileListView.NewFile(Business.Enum.PageLayoutType.Horizontal, Business.Enum.MMItemType.MindMap);
                    break;
                case MindNetForWPF.View.TopMenu.TopMenuBar.FileMenuType.FlowChart:
                    TrackedMessage file2 = new TrackedMessage("用户事件-文件-新建流程图");
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(file2);
                    MainContentView.leftSplitView.fileListView.NewFile(Business.Enum.PageLayoutType.Vertical, Business.Enum.MMItemType.FlowChart);
                    break;
                case MindNetForWPF.View.TopMenu.TopMenuBar.FileMenuType.Folder:
                    TrackedMessage file3 = new TrackedMessage("用户事件-文件-新建文件夹");
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(file3);
                    MainContentView.leftSplitView.fileListView.NewFolder();
                    break;
                case MindNetForWPF.View.TopMenu.TopMenuBar.FileMenuType.Download:
                    TrackedMessage file4 = new TrackedMessage("用户事件-文件-从云端下载");
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(file4);
                    // DownloadProjects makes blocking server calls, so it runs on a pool thread
                    // and shows its windows through the dispatcher.
                    Task.Run(() => { DownloadProjects(); });
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs off the UI thread. When a token exists, it fetches the project list and shows a
        /// selection window. When no token exists, or the server says the login has expired, it
        /// shows the login panel and retries after a successful login.
        /// </summary>
        private void DownloadProjects() {
            // The login panel is created on the UI thread. Its callback calls DownloadProjects
            // again only when a token now exists, so cancelling the login ends the retry.
            void UserLogin() {
                this.Dispatcher.Invoke(() => { 
                    UserLoginWindow loginWindow = new UserLoginWindow();
                    loginWindow.ShowLoginPanel(() =>
                    {
                        User user = User.Instance;
                        if (user != null && !string.IsNullOrEmpty(user.token))
                            DownloadProjects();
                    });
                });
            }

            if (User.Instance != null && !string.IsNullOrEmpty(User.Instance.token))
            {
                string state = "";
                // Blocking request that reports the HTTP-like status through the ref string while
                // returning the list.
                List<ProjectListItem> projectLists = ServerSessionUtil.RequestProjectList(ref state);
                if (state == "200")
                {
                    if (projectLists != null) {
                        // The selection window has to be created on the UI thread, so it is built
                        // inside Dispatcher.Invoke.
                        this.Dispatcher.Invoke(new Action(() => {
                            CloudFileSelectWindow cloudFileSelectWindow = new CloudFileSelectWindow();
                            // The chosen projects go to OnSelectDownloadModelsComplete, which
                            // starts the actual download.
                            cloudFileSelectWindow.OnSelectDownloadModels += OnSelectDownloadModelsComplete;
                            cloudFileSelectWindow.ShowDownloadAsync(projectLists);
                        }));
                    }
                    else
                    {
                        // A "200" result with a null list means the server holds no projects for
                        // this account.
                        MindNetForWPF.View.TipWindow.MessageBox.Show("服务器上无数据");
                    }
                }
                else
                {
                    // These three codes all mean the session expired: a message, a new login
                    // prompt and a LoginNotify(false) follow.
                    if (state.Equals("204") || state.Equals("205") || state.Equals("206"))
                    {
                        MindNetForWPF.View.TipWindow.MessageBox.Show("登录信息已过期，请重新登录后在试");
                        UserLogin();
                        // Published on the UI thread so that subscribers such as
                        // GetUserInformation can update buttons directly.
                        this.Dispatcher.Invoke(() => { EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Publish(false); });
                    }
                    else if (state.Equals("500"))
                    {
                        MindNetForWPF.View.TipWindow.MessageBox.Show("网络异常，请检查网络");

                    }
                    else
                    {
                        MindNetForWPF.View.TipWindow.MessageBox.Show("系统异常");
                    }
                }
            }
            else
            {
                UserLogin();
            }

        }

        /// <summary>
        /// Captures User.Instance at selection time and downloads on a pool thread so the selection
        /// window can close at once.
        /// </summary>
        private void OnSelectDownloadModelsComplete(List<MindNetCommon.ProjectListItem> projectListItems)
        {
            User user = User.Instance;
            Task.Run(() => { DownloadDataFromServer(user, projectListItems); });
        }

        /// <summary>
        /// Shows a progress window, then lets RequestProjectData call back repeatedly with
        /// progress, a reload flag and a status. Each callback updates the bar; the window closes
        /// on completion, on an error status or on an empty status.
        /// </summary>
        void DownloadDataFromServer(User user, List<MindNetCommon.ProjectListItem> downLoadProjects)
        {
            MindNetForWPF.View.Other.ProgressWindow progressView = null;
            try {
                // Invoke is synchronous, so progressView is assigned before the request starts and
                // the callbacks can use it.
                this.Dispatcher.Invoke(new Action(() => {
                    progressView = new MindNetForWPF.View.Other.ProgressWindow();
                    progressView.SetTitle("下载中,请稍候...");
                    progressView.Show();
                }));

                // The callback may run many times; only a "200" callback at 100 percent finishes
                // the download.
                ServerSessionUtil.RequestProjectData(downLoadProjects, Business.Enum.ClientType.Pc, (progress, shouldReload, state) => {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        progressView?.SetValue(progress);
                    }));

                    if (!string.IsNullOrEmpty(state))
                    {
                        if (state.Equals("200"))
                        {
                            // Intermediate "200" callbacks below 100 percent only move the
                            // progress bar.
                            if (progress < 100)
                                return;
                            // The reload flag decides whether local lists need refreshing after
                            // the data has been written.
                            if (shouldReload)
                            {
                                this.Dispatcher.Invoke(new Action(() => {
                                    // 下载回来，转化为SpaceModel和MapModel写本地
                                    progressView?.SetTitle("下载完成，正在加载数据");
                                    // ReloadLocalFileListAndRecycleList queues its own background
                                    // task, so the window closes before the lists have actually
                                    // been refreshed.
                                    this.ReloadLocalFileListAndRecycleList(true);
                                    progressView.Close();
                                }));
                            }
                            else
                            {
                                this.Dispatcher.Invoke(() => {
                                    progressView.Close();
                                });
                            }
                            
                        }
                        else
                        {
                            // Same status handling as in DownloadProjects, but the progress window
                            // is closed as well.
                            if (state.Equals("204") || state.Equals("205") || state.Equals("206"))
                            {
                                MindNetForWPF.View.TipWindow.MessageBox.Show("登录信息已过期，请重新登录后在试");
                                this.Dispatcher.Invoke(() => {
                                    progressView?.Close();
                                });
                                this.Dispatcher.Invoke(() => { EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Publish(false); });
                            }
                            else if (state.Equals("500"))
                            {
                                MindNetForWPF.View.TipWindow.MessageBox.Show("网络异常，请检查网络");
                                this.Dispatcher.Invoke(() => {
                                    progressView?.Close();
                                });
                            }
                            else
                            {
                                MindNetForWPF.View.TipWindow.MessageBox.Show("系统异常");
                                this.Dispatcher.Invoke(() => {
                                    progressView.Close();
                                });
                            }
                        }
                    }
                    else
                    {
                        // An empty status closes the window without any message.
                        this.Dispatcher.Invoke(() => {
                            progressView.Close();
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                // Any exception from setting up or running the request is logged and the progress
                // window is closed.
                TrackedMessage message = new TrackedMessage(@"从云端下载项目信息时出错！", MessageType.Error, ex, false);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                    .Publish(message);
                this.Dispatcher.Invoke(new Action(() =>
                {
                    progressView?.SetTitle("下载失败!");
                    progressView?.Close();
                }));

            }

        }

        /// <summary>
        /// Reads every workspace from the SQLite store and returns them in the user's saved order.
        /// It runs inside background tasks.
        /// </summary>
        private List<WorkSpaceModel> GetSortedWorkspaceModels()
        {
            WorkSpaceRepository spaceModelRepository = new WorkSpaceRepository(DAL.DatabaseType.SQLite);
            var workSpaceModels = spaceModelRepository.GetAllWorkspaceModel();
            var spaceModels = GetSortedWorkspaceModels(workSpaceModels);
            return spaceModels;
        }

        /// <summary>
        /// Orders workspaces by the saved id list and appends the rest in their original order.
        /// Saved ids [B, A, B, X] and models [A, C, B] give the clean list [B, A, X], the sorted
        /// part [B, A] and the leftover [C], so the result is [B, A, C].
        /// </summary>
        public List<WorkSpaceModel> GetSortedWorkspaceModels(List<WorkSpaceModel> workSpaceModels)
        {
            List<string> sortedWorkspaceIds = ConfigHelper.GetSortedProjectIdList();
            List<string> cleanSorteddWorkspaceIds = new List<string>();
            // Removes repeated ids while keeping the first occurrence, so a workspace appears once
            // even if the saved list repeats it.
            foreach (string sortedId in sortedWorkspaceIds)
            {
                if (!cleanSorteddWorkspaceIds.Contains(sortedId))
                {
                    cleanSorteddWorkspaceIds.Add(sortedId);
                }
            }

            List<WorkSpaceModel> sortedWorkspaceModels = new List<WorkSpaceModel>();
            foreach (string sortedId in cleanSorteddWorkspaceIds)
            {
                // Saved ids with no matching workspace, like X in the example, are simply skipped.
                WorkSpaceModel workSpaceModel = workSpaceModels.Find(p => p.identifier.Equals(sortedId));
                if (workSpaceModel != null)
                {
                    sortedWorkspaceModels.Add(workSpaceModel);
                }
            }
            List<WorkSpaceModel> unsortedWorkSpaceModels = new List<WorkSpaceModel>();
            // Workspaces the saved order does not mention keep their repository order at the end.
            foreach (var item in workSpaceModels)
            {
                WorkSpaceModel workSpaceModel = sortedWorkspaceModels.Find(p => p.identifier.Equals(item.identifier));
                if (workSpaceModel == null)
                {
                    unsortedWorkSpaceModels.Add(item);
                }
            }

            sortedWorkspaceModels.AddRange(unsortedWorkSpaceModels);

            return sortedWorkspaceModels;
        }

        /// <summary>
        /// Reads the recycle records on a pool thread, then updates the count and the recycle list
        /// on the UI thread through Application.Current's dispatcher.
        /// </summary>
        public void ReloadLocalRecycleList(bool refresh = true) {
            Task.Run(() =>
            {
                RecycleRepository recycleRepository = new RecycleRepository(DAL.DatabaseType.Recycle);
                List<RecycleRecord> recycleRecords = recycleRepository.GetAll();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    this.MainContentView.leftSplitView.recycleListView.headView.SetRecycleItemCount(recycleRecords.Count);
                    this.MainContentView.leftSplitView.recycleListView.LoadRecycleData();
                });

            });
        }

        /// <summary>
        /// Reads the sorted workspaces and the recycle records on a pool thread, then reloads the
        /// file list and the recycle list together on the UI thread.
        /// </summary>
        public void ReloadLocalFileListAndRecycleList(bool refresh = true) {
            Task.Run(() =>
            {
                // 进行恢复之后把数据加载出来
                var sortedSpaceModels = GetSortedWorkspaceModels();
                RecycleRepository recycleRepository = new RecycleRepository(DAL.DatabaseType.Recycle);
                List<RecycleRecord> recycleRecords = recycleRepository.GetAll();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Passes false as the reload flag, the same flag that FileMG_FileLoadEvent
                    // sets only when the open map is affected.
                    this.MainContentView.leftSplitView.LoadData(sortedSpaceModels, false);
                    this.MainContentView.leftSplitView.recycleListView.headView.SetRecycleItemCount(recycleRecords.Count);
                    this.MainContentView.leftSplitView.recycleListView.LoadRecycleData();
                });

            });
        }

        /// <summary>
        /// Upload flow for the chosen workspaces. A null or empty selection returns before any
        /// status event is published. Otherwise it uploads, then uploads again the image nodes of
        /// every map in the chosen workspaces, and publishes success or error events.
        /// </summary>
        private void OnUploadFilesSlected(List<WorkSpaceModel> uploadItems)
        {
            if (uploadItems == null || !uploadItems.Any())
            {
                return;
            }
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<UploadingFileStatusEvent>().Publish(true);

            // The lambda captures state, and passing it by ref lets the upload write its status
            // into that captured variable.
            string state = "";

            Task.Run(() =>  {
                try
                {
                    Business.ICloud.ServerHelp server = new Business.ICloud.ServerHelp();
                    // Blocks until the project upload finishes and sets state; the progress
                    // callback does nothing.
                    server.UploadSelectProjectData(uploadItems, ref state, (process) => { }) ;

                    if (state == "200")
                    {
                        //上传成功之后，查询所有的作品的图片，重新上传一次
                        MapRepository mapRepository = new MapRepository(DAL.DatabaseType.SQLite);
                        // Nodes are read from the SQLite store map by map so that their image
                        // nodes can be collected.
                        NodeRepository nodeRepository = new NodeRepository(DAL.DatabaseType.SQLite);
                        List<NodeModel> allImageNodes = new List<NodeModel>();
                        foreach (var item in uploadItems)
                        {
                            if (item != null)
                            {
                                MapModel rootFileModel = item.rootFileModel;
                                if (rootFileModel != null)
                                {
                                    // Collects the maps reached from each workspace's root map;
                                    // workspaces or root maps that are null are skipped.
                                    List<MapModel> maps = rootFileModel.GetAllMapModel();
                                    foreach (var map in maps)
                                    {
                                        List<NodeModel> _nodeModels = nodeRepository.GetNodeModelsByMap(map);
                                        // Only ImageNode nodes are kept, because only images need
                                        // the second upload.
                                        _nodeModels = _nodeModels.FindAll(p => p.NodeType == Business.Enum.MMNodeType.ImageNode);
                                        allImageNodes.AddRange(_nodeModels);
                                    }
                                }
                            }
                        }
                        // Skips the image uploader when the chosen workspaces contain no image
                        // nodes.
                        if (allImageNodes.Count > 0)
                        {
                            ImageUploader.GetInstance().UploadImages2Cloud(allImageNodes, false);
                        }

                        // Two events mark success: one for the status bar and one for listeners of
                        // a finished file upload.
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<UploadFileSuccessStatusEvent>().Publish(true);
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<FileUploadSuccessEvent>().Publish(true);
                    }
                    else
                    {
                        // The error event is published before the message so the status bar leaves
                        // its uploading state first.
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<UploadFileErrorStatusEvent>().Publish(true);
                        if (state.Equals("204") || state.Equals("205") || state.Equals("206"))
                        {
                            MindNetForWPF.View.TipWindow.MessageBox.Show("登录信息已过期，请重新登录后在试");
                            this.Dispatcher.Invoke(() => { EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Publish(false); });
                        }
                        else if (state.Equals("500"))
                        {
                            MindNetForWPF.View.TipWindow.MessageBox.Show("网络异常，请检查网络");

                        }
                        else
                        {
                            MindNetForWPF.View.TipWindow.MessageBox.Show("系统异常");
                        }
                    }
                }
                catch (Exception ex)
                {
                    TrackedMessage message = new TrackedMessage(this.GetType().FullName, MessageType.Error, ex, false);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                        .Publish(message);
                    state = "500";
                }
            });
        }

        /// <summary>
        /// Handles UploadFileEvent. Without a token it shows the login panel on the UI thread and
        /// calls itself again after a successful login. With a token it opens the upload selector
        /// over WorkSpaceModels.
        /// </summary>
        void UploadFileEvent(bool state)
        {
            TrackedMessage message = new TrackedMessage("用户事件-左侧文件列表Header-文件上传");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

            User user = User.Instance;
            if (user == null || string.IsNullOrEmpty(User.Instance.token))
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    UserLoginWindow ulw = new UserLoginWindow();
                    ulw.ShowLoginPanel(() =>
                    {
                        User _user = User.Instance;
                        if (_user != null && !string.IsNullOrEmpty(_user.token))
                        {
                            // The state argument is only passed along to this retry.
                            this.UploadFileEvent(state);
                        }
                    });
                });
                return;
            }
            // 拉起选择界面窗口

            CloudFileSelectWindow cloudFileSelectWindow = new CloudFileSelectWindow();
            cloudFileSelectWindow.OnSelectUploadModels += OnUploadFilesSlected;
            // The selected workspaces go to OnUploadFilesSlected, which runs the upload on a pool
            // thread.
            cloudFileSelectWindow.ShowUploadAsync(WorkSpaceModels);

        }

        /// <summary>
        /// After any map download the whole local file list and recycle list reload; the downloaded
        /// map itself is not inspected.
        /// </summary>
        private void FileDownloadSuccessEvent(MapModel obj)
        {
            this.ReloadLocalFileListAndRecycleList(true);
        }

        /// <summary>
        /// Prism subscriptions with default options, so each handler runs on the publisher's
        /// thread. That is why the handlers marshal UI work through the dispatcher.
        /// </summary>
        private void SubscribeEvent()
        {
            #region 监听发送消息事件
            // Every login or logout notification refreshes the buttons and the school information.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Subscribe(this.GetUserInformation);
            // An account switch reloads all local data once the sync and data tasks are finished.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<AccountSwitchedNotify>().Subscribe(this.ReloadDataForAccountSwitch);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<AutoSyncNotify>().Subscribe(this.AutoSync);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<UploadFileEvent>().Subscribe(this.UploadFileEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<FileDownloadSucessEvent>().Subscribe(this.FileDownloadSuccessEvent);
            // Both refresh events are handled by background reloads, so publishers from any thread
            // can trigger them.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<RefreshLocalAndRecycleList>().Subscribe(this.ReloadLocalFileListAndRecycleList);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<RefreshLocalRecycleList>().Subscribe(this.ReloadLocalRecycleList);

            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<DataSyncingFileStatusEvent>().Subscribe(this.OnDataSyncingFileStatusEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<DataSyncSuccessStatusEvent>().Subscribe(this.OnDataSyncSuccessStatusEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<DataSyncFailedStatusEvent>().Subscribe(this.OnDataSyncFailedStatusEvent);
            #endregion
        }
        private void OnDataSyncingFileStatusEvent(int state)
        {
            this.Dispatcher.Invoke(new Action(() => {
            }));
        }
        /// <summary>
        /// Re-enables the header sync button when a sync succeeds.
        /// </summary>
        private void OnDataSyncSuccessStatusEvent(int state)
        {
            MainContentView.leftSplitView.fileListView.fileListHeader.syncBtn.IsEnabled = true;
        }
        /// <summary>
        /// Re-enables the header sync button when a sync fails as well, so a failure does not leave
        /// it disabled.
        /// </summary>
        private void OnDataSyncFailedStatusEvent(int state)
        {
            MainContentView.leftSplitView.fileListView.fileListHeader.syncBtn.IsEnabled = true;
        }

        /// <summary>
        /// Startup work that runs partly after the constructor returns. App type 0 starts a
        /// repeating auto-connect task; other types hide the user button and log in at once. Both
        /// then resume pending image uploads and URI fetching when a token exists or the user is
        /// online.
        /// </summary>
        private async Task StartAttachedTasksAsync()
        {

            // 监听智能推荐的AccessToken是否被刷新
            ImageURIFetcher.GetInstance().SubScribLoginState();

            // A missing AppType setting converts to 0, because System.Convert.ToInt32 of null returns 0.
            int appType = System.Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["AppType"]);
            // App type 0, which also covers a missing setting, relies on the repeating
            // LoopAutoConnectExe for login instead of logging in here.
            if (appType == 0)
            {
                int autoConnectInterval = System.Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["AutoConnectInterval"]);
                // Runs LoopAutoConnectExe repeatedly under the given task name, using the
                // configured AutoConnectInterval.
                Common.LoopTaskManager.GetInstance.AutoLoopTask(LoopAutoConnectExe, 0, autoConnectInterval, @"LoopAutoConnectExe");
            }
            else
            {
                // Other app types have no user button; the right tab bar's margin is set for that
                // layout.
                userBtn.Visibility = Visibility.Collapsed;
                RightTabBar.Margin = new Thickness(0, 0, 16, 0);
                // An existing token counts as logged in, so LoginNotify(true) goes out without a
                // new login attempt.
                if (User.Instance != null && !string.IsNullOrEmpty(User.Instance.token))
                {
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Publish(true);
                }
                else
                {
                    // Loads stored login data on a pool thread; afterwards only isOnline decides
                    // whether the user counts as logged in.
                    await GetFileToAutoLogin();

                    bool state = false;
                    // 获取本地的token之后，检查账户信息 
                    if (User.Instance != null)
                    {
                        if (User.Instance.isOnline) {
                            state = true;
                        }
                    }
                    // The teacher entry switches to its offline form when the stored login did not
                    // bring the user online.
                    TeacherMgr.InitalTeacherEntry(!state);

                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Publish(state);
                }
            }
            // Reached on every path after the login attempt; GetUserInformation applies the same
            // test on each LoginNotify.
            if (!string.IsNullOrEmpty(User.Instance.token) || User.Instance.isOnline)
            {
                // 继续上传已经录入缓存的数据
                ImageUploader.GetInstance().ContinueUploadImagesRecorded();
                // 自动拉取图片URI;
                ImageURIFetcher.GetInstance().AutoFetchImageURI();
            }
        }
        /// <summary>
        /// 账号切换后重新加载数据
        /// 步骤1:加载本地数据
        /// 步骤2:加载用户数据
        /// </summary>
        /// <param name="needCheckAccount"></param>
        public void ReloadDataForAccountSwitch(bool needCheckAccount)
        {
            WorkSpaceRepository spaceRepository = new WorkSpaceRepository(DAL.DatabaseType.SQLite);
            RecycleRepository recycleRepository = new RecycleRepository(DAL.DatabaseType.Recycle);
            // Shows the file-list loading indicator and clears the map synchronously, so no stale
            // map stays visible while the reload waits.
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.MainContentView.leftSplitView.fileListView.loading.Visibility = Visibility.Visible;
                this.MainContentView.centerPanel.mindMap.Clear();
            }));

            // App type is read now and passed on, because ReloadUserData chooses the reload flag
            // from it.
            int appType = System.Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["AppType"]);

            // 数据任务完成后再加载用户数据
            ORMDataManager.DataTaskCompleteEventHandler dataTaskComplete = null;
            // Removes itself from the event before reloading, so one completion triggers only one
            // reload.
            dataTaskComplete = () =>
            {
                ORMDataManager.GetInstance().DataTaskCompleteEvent -= dataTaskComplete;
                this.ReloadUserData(appType, needCheckAccount);
            };
            // 自动同步结束后再等待数据任务
            SyncBaseManager.SyncTaskCompleteEvent autoSyncTaskComplete = null;
            // Runs after auto-sync ends. It reloads immediately when ORM data tasks are already
            // done, otherwise it waits for DataTaskCompleteEvent. The -= before += keeps a single
            // subscription even if this runs twice.
            autoSyncTaskComplete = () =>
            {
                FileSyncManager.GetInstance().AutoSyncTaskComplete -= autoSyncTaskComplete;
                if (ORMDataManager.GetInstance().IsDataTaskComplete())
                {
                    dataTaskComplete();
                    return;
                }
                ORMDataManager.GetInstance().DataTaskCompleteEvent -= dataTaskComplete;
                ORMDataManager.GetInstance().DataTaskCompleteEvent += dataTaskComplete;
            };

            // Only the External app type waits for a running auto-sync to finish. Other types go
            // straight to the data-task check.
            if (MindNetForWPF.Data.MindNetUtil.CurrentAppType() == MindNetForWPF.Data.MindNetUtil.AppType.External)
            {
                // Removing before adding means repeated account switches do not stack handlers on
                // AutoSyncTaskComplete.
                FileSyncManager.GetInstance().AutoSyncTaskComplete -= autoSyncTaskComplete;
                if (FileSyncManager.GetInstance().IsAutoSyncing)
                {
                    FileSyncManager.GetInstance().AutoSyncTaskComplete += autoSyncTaskComplete;
                }
                else
                {
                    autoSyncTaskComplete();
                }
            }
            else
            {
                autoSyncTaskComplete();
            }
        }
        /// <summary>
        /// Loads the current account's data from the database. If there is none, it either merges
        /// the previous workspaces into the account or starts empty, and then releases the loading
        /// indicator and the sync guard.
        /// </summary>
        private void ReloadUserData(int appType, bool needCheckAccount)
        {
            // While this is true AutoSyncFile refuses a manual sync, so no sync starts while the
            // data is being replaced; several branches below set it back to false.
            FileSyncManager.GetInstance().IsAutoSyncing = true;
            try
            {
                // The account is updated before the database read so that the read targets the new
                // account's data.
                DataAccount.UpdateAccount();
                // The callback receives the loaded workspaces. UI changes inside it go through
                // Dispatcher.Invoke because the thread it runs on is not fixed here.
                DataInstanceManager.GetInstance().InitDataFromDataBase((List<WorkSpaceModel> spaceModels) =>
                {
                    // Image caches are set up per account from the workspaces just loaded.
                    WPFMindControls.Data.ImageCacheMg.GetInstance().InitImageCachesForCurrentAccount(spaceModels);
                    this.workSpaceModels = spaceModels;

                    // 为已有数据排序, 云端数据的初次同步中会用到本地的排序数据
                    this.workSpaceModels = this.GetSortedSpaceModels();

                    // The account already has its own data, so it is shown directly and no merge
                    // happens.
                    if (this.workSpaceModels.Count > 0)
                    {
                        WorkSpaceModels = this.workSpaceModels;
                        FileSyncManager.GetInstance().LocalDataLoaded = true;
                        if (TeacherMgr.IsSwitchingAccount)
                        {
                            // The account-switch window is hidden on the UI thread, and the
                            // switching flag is cleared so the share and user buttons respond
                            // again.
                            this.Dispatcher.Invoke(new Action(() => { TeacherMgr.SwitchWindow.Visibility = Visibility.Collapsed; }));
                            TeacherMgr.IsSwitchingAccount = false;
                        }
                        // App type 0 clears the sync guard and reloads with true; other types
                        // reload with false.
                        if (appType == 0)
                        {
                            FileSyncManager.GetInstance().IsAutoSyncing = false;
                            this.MainContentView.ReloadFileListsForAccountSwitch(WorkSpaceModels, true);
                            return;
                        }
                        this.MainContentView.ReloadFileListsForAccountSwitch(WorkSpaceModels, false);
                        return;
                    }
                    // The account is empty; the workspaces shown before the switch are now the
                    // candidates to merge.
                    List<WorkSpaceModel> lastWorkSpaceModels = WorkSpaceModels;
                    // needCheckAccount chooses between merging the previous data into this account
                    // and starting with an empty list.
                    if (needCheckAccount)
                    {
                        // 合并数据到当前账户
                        if (lastWorkSpaceModels?.Count > 0)
                        {
                            // The loading window is created synchronously on the UI thread so it
                            // exists before the merge starts.
                            ImportLoadingWindow loadingWindow = null;
                            this.Dispatcher.Invoke(() =>
                            {
                                loadingWindow = new ImportLoadingWindow();
                                loadingWindow.SetTitle("加载数据中，请稍候...");
                                loadingWindow.Show();
                            });
                            // The merge reports back on a worker thread. The loading window is
                            // closed first, whatever the result.
                            this.MoveDataToAccount(lastWorkSpaceModels, (success) =>
                            {
                                this.Dispatcher.Invoke(() =>
                                {
                                    // The Visibility check skips Close for a loading window that
                                    // is no longer visible.
                                    if (loadingWindow != null && loadingWindow.Visibility == Visibility.Visible)
                                        loadingWindow.Close();
                                });
                                // On success the merged workspaces are shown, and loading,
                                // switching and the sync guard are all reset in one UI-thread
                                // block.
                                if (success)
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        this.MainContentView.leftSplitView.fileListView.loading.Visibility = Visibility.Hidden;
                                        FileSyncManager.GetInstance().LocalDataLoaded = true;
                                        if (TeacherMgr.IsSwitchingAccount)
                                        {
                                            TeacherMgr.SwitchWindow.Visibility = Visibility.Collapsed;
                                            TeacherMgr.IsSwitchingAccount = false;
                                        }
                                        FileSyncManager.GetInstance().IsAutoSyncing = false;
                                        if (appType == 0)
                                        {
                                            this.MainContentView.ReloadFileListsForAccountSwitch(WorkSpaceModels, true);
                                        }
                                        else
                                        {
                                            this.MainContentView.ReloadFileListsForAccountSwitch(WorkSpaceModels, false);
                                        }
                                    }));
                                }
                                else
                                {
                                    // On failure the lists still reload from WorkSpaceModels, so
                                    // the previous workspaces stay on screen, and the same reset
                                    // then follows.
                                    MindNetForWPF.View.TipWindow.MessageBox.Show("合并失败！");
                                    if (appType == 0)
                                    {
                                        this.MainContentView.ReloadFileListsForAccountSwitch(WorkSpaceModels, true);
                                    }
                                    else
                                    {
                                        this.MainContentView.ReloadFileListsForAccountSwitch(WorkSpaceModels, false);
                                    }
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        this.MainContentView.leftSplitView.fileListView.loading.Visibility = Visibility.Hidden;
                                        FileSyncManager.GetInstance().LocalDataLoaded = true;
                                        if (TeacherMgr.IsSwitchingAccount)
                                        {
                                            TeacherMgr.SwitchWindow.Visibility = Visibility.Collapsed;
                                            TeacherMgr.IsSwitchingAccount = false;
                                        }
                                        FileSyncManager.GetInstance().IsAutoSyncing = false;
                                    }));
                                }
                            });
                            // Returns here because the merge callback does the final reset; the
                            // shared block below would otherwise run before the merge finished.
                            return;
                        }
                        else
                        {
                            // Nothing to merge: the file lists reload from WorkSpaceModels with
                            // true.
                            this.MainContentView.ReloadFileListsForAccountSwitch(WorkSpaceModels, true);
                        }
                    }
                    else {
                        // Merging was not asked for, so the new account starts with an empty
                        // workspace list.
                        WorkSpaceModels = new List<WorkSpaceModel>();
                        this.MainContentView.ReloadFileListsForAccountSwitch(WorkSpaceModels, true);
                    }

                    // Shared completion for the branches that did not return: hide the loading
                    // indicator, mark local data as loaded, close the switch window and release
                    // the sync guard.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        this.MainContentView.leftSplitView.fileListView.loading.Visibility = Visibility.Hidden;
                        FileSyncManager.GetInstance().LocalDataLoaded = true;
                        if (TeacherMgr.IsSwitchingAccount)
                        {
                            TeacherMgr.SwitchWindow.Visibility = Visibility.Collapsed;
                            TeacherMgr.IsSwitchingAccount = false;
                        }
                        FileSyncManager.GetInstance().IsAutoSyncing = false;
                    }));
                });
            }
            catch (Exception ex) {
                // A failed read still marks local data as loaded and releases the sync guard, so
                // sync is not blocked afterwards.
                Logger.LogException("读取本地数据失败", ex);
                FileSyncManager.GetInstance().LocalDataLoaded = true;
                FileSyncManager.GetInstance().IsAutoSyncing = false;
            }
        }

        /// <summary>
        /// Handler for AutoSyncNotify. It starts a sync only when the payload is true.
        /// </summary>
        private void AutoSync(bool needSync)
        {
            if (needSync)
            {
                MainContentView.AutoSyncTask();
            }
        }

        /// <summary>
        /// Receives the merge result of MoveDataToAccount.
        /// </summary>
        public delegate void MoveDataCallback(bool success);
        /// <summary>
        /// Copies guest data into the account on a pool thread. First the workspaces and all guest
        /// nodes are saved to SQLite in one transaction. Then the guest recycle workspaces, maps,
        /// nodes and records are copied one after another. Any failing step reports false and stops
        /// the chain; only when all steps succeed is true reported.
        /// </summary>
        public void MoveDataToAccount(List<WorkSpaceModel> guestSpaceModels, MoveDataCallback moveDataToAccountCallback) {
            System.Threading.Tasks.Task.Run(() =>
            {
                try {
                    WorkSpaceRepository workSpaceRepositoryForCycle = new WorkSpaceRepository(DAL.DatabaseType.SQLite);
                    DAL.GuestTransactionManager manager = new DAL.GuestTransactionManager(DAL.DatabaseType.SQLite);
                    NodeRepository nodeRepository = new NodeRepository(DAL.DatabaseType.SQLite);
                    DataInstanceManager.DataTransactionChangeAction(() => {
                        foreach (var spaceModel in guestSpaceModels)
                        {
                            // Each guest workspace is saved into the account's SQLite store inside
                            // the transaction.
                            workSpaceRepositoryForCycle.SaveData(spaceModel);
                        }
                        // 把所有节点保存一份
                        GuestNodeRepository guestNodeRepository = new GuestNodeRepository(DAL.DatabaseType.SQLite);
                        // All guest nodes are read at once and saved together, not map by map.
                        List<NodeModel> guestNodes = guestNodeRepository.GetAll();
                        nodeRepository.SaveToDatabase(guestNodes);
                    }, (bool success1) => {
                        // If the transaction fails, the caller is told before RollBack runs on
                        // both repositories, and the recycle copy is not attempted.
                        if (!success1)
                        {
                            moveDataToAccountCallback?.Invoke(false);
                            workSpaceRepositoryForCycle.RollBack();
                            nodeRepository.RollBack();
                            return;
                        }
                        //将回收站数据移动到用户环境
                        GuestWorkSpaceRepository guestWrokSpaceRepository = new GuestWorkSpaceRepository(DAL.DatabaseType.Recycle);
                        // Guest recycle data is read up front, then written in a fixed order:
                        // workspaces, maps, nodes, and finally records.
                        List<WorkSpaceModel> guestRecycleWorkSpaceModels = guestWrokSpaceRepository.GetAll();
                        WorkSpaceRepository workSpaceRepositoryForRecycle = new WorkSpaceRepository(DAL.DatabaseType.Recycle);
                        GuestMapRepository guestMapRepository = new GuestMapRepository(DAL.DatabaseType.Recycle);
                        List<MapModel> guestCycleMaps = guestMapRepository.GetAll();
                        MapRepository mapRepositoryForRecycle = new MapRepository(DAL.DatabaseType.Recycle);
                        GuestNodeRepository recycleGuestNodeRepository = new GuestNodeRepository(DAL.DatabaseType.Recycle);
                        List<NodeModel> guestCycleNodes = recycleGuestNodeRepository.GetAll();
                        NodeRepository recycleNodeRepository = new NodeRepository(DAL.DatabaseType.Recycle);
                        // The nested callbacks enforce that order; each step starts only after the
                        // previous one reports success.
                        workSpaceRepositoryForRecycle.SaveToDatabase(guestRecycleWorkSpaceModels, (success30) => {
                            if (success30)
                            {
                                mapRepositoryForRecycle.SaveToDatabase(guestCycleMaps, (success31) => {
                                    if (success31)
                                    {
                                        recycleNodeRepository.SaveToDatabase(guestCycleNodes, (success32) => {
                                            if (success32)
                                            {
                                                GuestRecycleRepository guestRecycleRepository = new GuestRecycleRepository(DAL.DatabaseType.Recycle);
                                                List<RecycleRecord> guestRecords = guestRecycleRepository.GetAll();
                                                RecycleRepository recycleRepository = new RecycleRepository(DAL.DatabaseType.Recycle);
                                                // Recycle records are saved synchronously, and that
                                                // result decides the final outcome.
                                                bool recycleSuc = recycleRepository.SaveToDatabase(guestRecords);
                                                if (recycleSuc)
                                                {
                                                    moveDataToAccountCallback?.Invoke(true);
                                                    
                                                    return;
                                                }
                                                moveDataToAccountCallback?.Invoke(false);
                                                
                                                
                                                return;
                                            }
                                            moveDataToAccountCallback?.Invoke(false);
                                        });
                                        return;
                                    }
                                    moveDataToAccountCallback?.Invoke(false);
                                });
                                return;
                            }
                            moveDataToAccountCallback?.Invoke(false);
                        });
                    }, false);
                }catch{
                    // Any exception while setting up or running the merge is reported as a
                    // failure.
                    moveDataToAccountCallback?.Invoke(false);
                }
            });
        }
        /// <summary>
        /// Copies maps into the recycle store with their nodes, creating one recycle record per map
        /// passed in. A null or empty list counts as success without touching the store.
        /// </summary>
        public bool SaveData2Recycle(List<MapModel> mapModels) {
            if (mapModels == null || mapModels.Count == 0)
                return true;
            MapRepository mapRepository = new MapRepository(DAL.DatabaseType.Recycle);
            List<MapModel> allMapModels = new List<MapModel>();
            List<RecycleRecord> allRecords = new List<RecycleRecord>();
            foreach (MapModel _recycleMapModel in mapModels)
            {
                // Works on a copy made by CopyMapModel, then gives it the original parent and
                // workspace identifiers so the recycle entry keeps the map's original placement.
                MapModel _cleanedMapModel = mapRepository.CopyMapModel(_recycleMapModel, false);
                _cleanedMapModel.ParentIdentifier = _recycleMapModel.ParentIdentifier;
                _cleanedMapModel.WorkSpaceIdentifier = _recycleMapModel.WorkSpaceIdentifier;
                // Every map returned for the copy is saved, so allMapModels can hold more maps
                // than the records list.
                List<MapModel> _mapModels = _cleanedMapModel.GetAllMapModel();
                allMapModels.AddRange(_mapModels);

                // One record per map in mapModels, made from the cleaned copy.
                RecycleRecord recycleRecord = new RecycleRecord(_cleanedMapModel);
                allRecords.Add(recycleRecord);
            }

            // 回收站保存数据采用原始id和修改记录，采用云端内容
            List<NodeModel> allNodeModels = new List<NodeModel>();
            // Nodes are collected before the maps' change markers are reset.
            foreach (var map in allMapModels)
            {
                List<NodeModel> nodes = map.NodeModels.ToList();
                allNodeModels.AddRange(nodes);
                // Resets both modify priorities to None and clears ModifyTime on every recycled
                // map before saving.
                map.ModifyPriority = Business.Enum.ModifyPriority.None;
                map.FileModifyPriority = Business.Enum.ModifyPriority.None;
                map.ModifyTime = null;
            }

            mapRepository.SaveToDatabase(allMapModels);

            NodeRepository nodeRepository = new NodeRepository(DAL.DatabaseType.Recycle);
            nodeRepository.SaveToDatabase(allNodeModels);

            RecycleRepository recycleRepository = new RecycleRepository(DAL.DatabaseType.Recycle);
            // Only the recycle-record save decides the return value.
            bool suc = recycleRepository.SaveToDatabase(allRecords);

            return suc;
        }
        /// <summary>
        /// Same ordering as GetSortedWorkspaceModels(list), applied to the workSpaceModels field.
        /// ReloadUserData assigns that field just before calling this.
        /// </summary>
        public List<WorkSpaceModel> GetSortedSpaceModels()
        {
            List<string> sortedWorkspaceIds = ConfigHelper.GetSortedProjectIdList();
            List<string> cleanSorteddWorkspaceIds = new List<string>();
            foreach (string sortedId in sortedWorkspaceIds)
            {
                if (!cleanSorteddWorkspaceIds.Contains(sortedId))
                {
                    cleanSorteddWorkspaceIds.Add(sortedId);
                }
            }

            List<WorkSpaceModel> sortedWorkspaceModels = new List<WorkSpaceModel>();
            foreach (string sortedId in cleanSorteddWorkspaceIds)
            {
                WorkSpaceModel workSpaceModel = workSpaceModels.Find(p => p.identifier.Equals(sortedId));
                if (workSpaceModel != null)
                {
                    sortedWorkspaceModels.Add(workSpaceModel);
                }
            }
            List<WorkSpaceModel> unsortedWorkSpaceModels = new List<WorkSpaceModel>();
            foreach (var item in workSpaceModels)
            {
                WorkSpaceModel workSpaceModel = sortedWorkspaceModels.Find(p => p.identifier.Equals(item.identifier));
                if (workSpaceModel == null)
                {
                    unsortedWorkSpaceModels.Add(item);
                }
            }

            sortedWorkspaceModels.AddRange(unsortedWorkSpaceModels);

            return sortedWorkspaceModels;
        }

        /// <summary>
        /// Makes sure there is a text drawer for every font name and style used in the given
        /// workspaces, then sets the default font family as the default drawer.
        /// </summary>
        private void LoadTextDrawer(List<WorkSpaceModel> workSpaceModels)
        {
            var render = FormulaTextEditor.Render.NodeRender.GetInstance();
            foreach (var spaceModel in workSpaceModels)
            {
                foreach (var map in spaceModel.MapModels)
                {
                    foreach (var node in map.NodeModels)
                    {
                        // Image nodes carry no text, so their fonts are skipped.
                        if (node.NodeType == Business.Enum.MMNodeType.ImageNode)
                            continue;
                        if (!string.IsNullOrEmpty(node.FontName))
                        {
                            render.AddTextDrawerByFontIfNot(node.FontName, node.FontStyle);
                        }
                        // Inline text attributes can use other fonts than the node, so each
                        // attribute's font and style gets a drawer too.
                        if (node.TextAttributeModels?.Count > 0)
                        {
                            foreach (var item in node.TextAttributeModels)
                            {
                                render.AddTextDrawerByFontIfNot(item.FName, (int)item.FStyle);
                            }
                        }
                    }
                }
            }
            string source = FormulaTextEditor.Data.FontUtil.DefaultFontFamily.Source;
            int style = 0;
            // Style 0 is used for the default font family; the default drawer changes only when a
            // drawer comes back.
            var drawer = render.AddTextDrawerByFontIfNot(source, style);
            if (drawer != null)
                render.DefaultDrawer = drawer;
        }

        /// <summary>
        /// Called repeatedly by the loop manager. When AutoConnect is enabled, each run logs in
        /// again from stored data and publishes LoginNotify with the resulting online state.
        /// </summary>
        private async void LoopAutoConnectExe()
        {
            // A missing AutoConnect setting is null, and Convert.ToBoolean of null is false, so
            // auto-connect is then off.
            bool doProcess = System.Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["AutoConnect"]);
            if (!doProcess)
            {
                return;
            }
            await GetFileToAutoLogin();

            // Publishes the login state and updates the teacher entry on the UI thread, because
            // subscribers change controls.
            Application.Current.Dispatcher.Invoke(() =>
            {
                bool state = false;
                // 获取本地的token之后，检查账户信息
                if (User.Instance != null)
                {
                    if (User.Instance.isOnline)
                        state = true;
                }

                TeacherMgr.InitalTeacherEntry(!state);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Publish(state);
            });
        }

        /// <summary>
        /// Runs the stored-login routine on a pool thread. True only means it finished without an
        /// exception; whether the user is online is read from User.Instance afterwards.
        /// </summary>
        private async Task<bool> GetFileToAutoLogin()
        {
            try
            {
                await Task.Run(() => { MindNetCommon.Util.UserLog(); });
                return true;
            }
            catch (Exception ex)
            {
                // The failure is logged and turned into false, so callers continue with whatever
                // state User.Instance holds.
                TrackedMessage message = new TrackedMessage(@"使用Token自动登录时出错！", MessageType.Error, ex, false);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                    .Publish(message);
                return false;
            }
        }

        /// <summary>
        /// Colors the icon inside the user button from the login state. With no user the first
        /// color stays. With no token the icon shows as logged out. The share account shows as
        /// logged in only when it has no LastEmail. Any other logged-in user shows as logged in.
        /// </summary>
        private void UpdateUserButtonState(User user) {
            // The button's content is expected to be a Path; its Fill is replaced, not the shape.
            System.Windows.Shapes.Path path = this.userBtn.Content as System.Windows.Shapes.Path;
            Color clr = Color.FromArgb(0xff, 0x42, 0x96, 0xfa);
            if (user != null)
            {
                string name = user.Name;
                if (string.IsNullOrEmpty(name))
                {
                    name = user.Email;
                }
                // The token test uses User.Instance, the same object the callers pass in.
                if (string.IsNullOrEmpty(User.Instance.token))
                {
                    clr = Color.FromArgb(0xff, 0x66, 0x66, 0x66);
                    name = "未登录";
                }
                else if (user.Email == User.ShareEmail)
                {
                    // A share-account session that has a LastEmail gets the logged-out color here;
                    // UserBtn_Click treats the same case as a request to leave the share account.
                    if (string.IsNullOrEmpty(user.LastEmail))
                    {
                        clr = Color.FromArgb(0xff, 0x60, 0xc9, 0x87);
                    }
                    else
                    {
                        clr = Color.FromArgb(0xff, 0x66, 0x66, 0x66);
                        name = "未登录";
                    }
                }
                else
                {
                    clr = Color.FromArgb(0xff, 0x60, 0xc9, 0x87);
                }
            }
            path.Fill = new SolidColorBrush(clr);
            this.userBtn.Content = path;
        }

        /// <summary>
        /// Colors the share button's icon: the highlight color while the share account is logged
        /// in, otherwise the logged-out color the user button also uses.
        /// </summary>
        private void UpdateShareButtonState(User user)
        {
            System.Windows.Shapes.Path path = this.shareBtn.Content as System.Windows.Shapes.Path;
            Color clr = Color.FromArgb(0xff, 0x42, 0x96, 0xfa);
            if (user != null)
            {
                //share 账户
                if (User.Instance.Email == User.ShareEmail && !string.IsNullOrEmpty(User.Instance.token))
                {
                    clr = (Color)ColorConverter.ConvertFromString("#978CFF");
                }
                else
                {
                    clr = Color.FromArgb(0xff, 0x66, 0x66, 0x66);
                }
            }

            path.Fill = new SolidColorBrush(clr);
            this.shareBtn.Content = path;
        }

        /// <summary>
        /// Handles LoginNotify. It resumes image work when possible, refreshes both buttons on the
        /// UI thread, and when a token exists fetches the school information into User.Instance. A
        /// false payload clears the token first.
        /// </summary>
        private async void GetUserInformation(bool state)
        {
            if (!string.IsNullOrEmpty(User.Instance.token) || User.Instance.isOnline)
            {
                // 继续上传已经录入缓存的数据
                ImageUploader.GetInstance().ContinueUploadImagesRecorded();
                // 自动拉取图片URI;
                ImageURIFetcher.GetInstance().AutoFetchImageURI();
            }

            try
            {
                this.Dispatcher.Invoke(new Action(() => {
                    UpdateShareButtonState(User.Instance);
                    UpdateUserButtonState(User.Instance);
                }));

                SchoolInfoModel schoolInfo = new SchoolInfoModel();
                User user = User.Instance;
                if (user != null && !string.IsNullOrEmpty(user.token))
                {
                    // A false notification means logout, so the token is cleared before the school
                    // request is made.
                    if (!state)
                        user.token = null;
                    string processState = "";
                    // GetSchoolInfoAsync returns an ArrayList: element 0 is the SchoolInfoModel or
                    // null, element 1 is the status string.
                    var getSchoolInfoResult = await GetSchoolInfoAsync(processState);
                    schoolInfo = getSchoolInfoResult[0] as SchoolInfoModel;
                    processState = getSchoolInfoResult[1].ToString();
                    // Only a "200" status changes the stored school information; other statuses
                    // leave it as it was.
                    if (processState.Equals("200"))
                    {
                        //获取学校信息
                        if (schoolInfo != null)
                        {
                            User.Instance.schoolInfo = schoolInfo;
                            // A non-null result is stored on the user and written to the saved
                            // user log.
                            Business.ConfigHelper.UpdateUserLog();
                        }
                        else
                        {
                            User.Instance.schoolInfo = null;
                        }
                    }
                }
                else
                {
                    // Without a token there is no school, so the stored school information is
                    // cleared.
                    User.Instance.schoolInfo = null;
                }
            }
            catch (Exception ex)
            {
                TrackedMessage message = new TrackedMessage("获取用户信息时出错", MessageType.Error, ex, false);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                .Publish(message);
            }
        }
        /// <summary>
        /// Fetches the school information on a pool thread and packs the result as [schoolInfo,
        /// status]. The state argument only seeds the ref status. Exceptions are logged and thrown
        /// again to the caller.
        /// </summary>
        private async Task<ArrayList> GetSchoolInfoAsync(string state)
        {
            try
            {
                var returnData = await Task<ArrayList>.Run(() =>
                {
                    ArrayList retList = new ArrayList();
                    SchoolInfoModel schoolInfo = ServerSessionUtil.GetSchoolInfo(ref state);

                    retList.Add(schoolInfo);
                    retList.Add(state);
                    return retList;
                });
                return returnData;
            }
            catch (Exception ex)
            {
                var message = new TrackedMessage(this.GetType().FullName, MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                .Publish(message);
                throw ex;
            }
        }

        /// <summary>
        /// The undo and redo buttons follow the current map's undo manager; both are disabled when
        /// no map or no undo manager exists.
        /// </summary>
        private void MindMap_RefreshUndoBtnState()
        {
            MapModel mapModel = MainContentView.centerPanel.mindMap.MapModel;
            if (mapModel == null || mapModel.UndoMG == null)
            {
                toolBar.UndoBtn.IsEnabled = false;
                toolBar.RedoBtn.IsEnabled = false;
            }
            else
            {
                toolBar.UndoBtn.IsEnabled = mapModel.UndoMG.CanUndo();
                toolBar.RedoBtn.IsEnabled = mapModel.UndoMG.CanRedo();
            }
        }
        #region （新）顶层工具栏相关方法

        /// <summary>
        /// 调查问卷
        /// </summary>
        private void ToolBar_SurveyCommand()
        {
            // Publishes the tracking message, then asks the server for the survey URL and opens
            // it.
            TrackedMessage message = new TrackedMessage("用户事件-工具栏-调查问卷");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                .Publish(message);
            try
            {
                string state = "";
                // The URL comes back empty when the request fails; state then carries the status.
                string url = ServerSessionUtil.GetSpecialWebUrl(ref state);

                if (!string.IsNullOrEmpty(url))
                {
                    // Process.Start with a URL opens it through the shell, normally in the default
                    // browser.
                    Process.Start(url);
                }
                else
                {
                    // Only a "500" status leads to a message; other failures are silent.
                    if (state.Equals("500"))
                    {
                        MindNetCommon.FormAndCtrls.MMMessageBox.Show("网络异常，请检查网络");
                    }
                }
            }
            catch (Exception ex)
            {
                message = new TrackedMessage(@"请求调查问卷时出错！", MessageType.Error, ex, false);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                .Publish(message);
            }
        }

        /// <summary>
        /// 共享
        /// </summary>
        private void ToolBar_ShareCommand()
        {
            // Copies the app's fixed share link to the clipboard and tells the user.
            TrackedMessage message = new TrackedMessage("用户事件-工具栏-分享给朋友");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                .Publish(message);

            string shareUrl = "https://mindcloud.example/MindNet/index.html";
            Clipboard.SetText(shareUrl);
            MindNetCommon.FormAndCtrls.MMMessageBox.Show("分享链接已复制到剪切板!");
        }

        /// <summary>
        /// 帮助
        /// </summary>
        private void ToolBar_HelpCommand()
        {
            TrackedMessage message = new TrackedMessage("用户事件-工具栏-用户帮助");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                .Publish(message);
            // Same reuse rule as the Help menu: a closed help window is replaced by a new one.
            if (userHelpWindow == null|| userHelpWindow.IsClosed == true)
            {
                userHelpWindow = new MindNetForWPF.View.Help.UserHelpWindow();
            }
            userHelpWindow.ShowUserHelp();
        }

        /// <summary>
        /// 意见反馈
        /// </summary>
        private void ToolBar_FeedCommand()
        {
            TrackedMessage message = new TrackedMessage("用户事件-工具栏-意见反馈");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                .Publish(message);
            // The feedback window is modal and blocks the main window until closed.
            MindNetForWPF.View.Help.FeedbackWindow ffw = new MindNetForWPF.View.Help.FeedbackWindow();
            ffw.ShowDialog();
        }

        /// <summary>
        /// 同步按钮
        /// </summary>
        private void ToolBar_AutosyncCommand()
        {
            // Sync button handler. With a token it syncs at once; otherwise it shows the login
            // panel and syncs after a successful login.
            TrackedMessage message = new TrackedMessage("用户事件-工具栏-自动同步");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                .Publish(message);

            // Login is shown on the UI thread, and a cancelled login starts no sync.
            void UserLogin() {
                Application.Current.Dispatcher.Invoke(() => { 
                    UserLoginWindow ulw = new UserLoginWindow();
                    ulw.ShowLoginPanel(() => {
                        User user = User.Instance;
                        if (user != null && !string.IsNullOrEmpty(user.token))
                            AutoSyncFile();
                    });
                });
            }

            if (User.Instance != null && !string.IsNullOrEmpty(User.Instance.token))
            {
                AutoSyncFile();
            }
            else
            {
                UserLogin();
            }

        }

        /// <summary>
        /// 手动同步文件
        /// </summary>
        private void AutoSyncFile()
        {
            // Manual sync. It refuses while a sync runs, which includes the whole of
            // ReloadUserData, because that sets IsAutoSyncing as a guard. Otherwise it resets the
            // conflict flag, marks a manual sync and runs the file-list sync with success and
            // failure callbacks.
            if (FileSyncManager.GetInstance().IsAutoSyncing)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    MindNetCommon.FormAndCtrls.MMMessageBox.Show("正在同步中!");
                }));
                return;
            }
            FileSyncManager.GetInstance().IsConflictExist = false;
            // Tells the status panels a sync has started, passing 200 as the status.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<DataSyncingFileStatusEvent>().Publish(200);
            FileSyncManager.GetInstance().IsHandSyncing = true;
            FileSyncManager.GetInstance().AutoSyncFileList((SyncSucceedResult succeedResult) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The file list reloads only when the result brings workspaces and asks for
                    // it; NeedReRenderMap becomes LoadData's reload flag.
                    if (succeedResult.WorkSpaceModels != null && succeedResult.NeedReloadLocalFileList)
                    {
                        MainContentView.leftSplitView.LoadData(succeedResult.WorkSpaceModels, succeedResult.NeedReRenderMap);
                    }
                    // Recycle-list changes go through RefreshLocalRecycleList, which
                    // ReloadLocalRecycleList handles.
                    if (succeedResult.NeedReloadLocalRecycleFileList)
                    {
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<RefreshLocalRecycleList>().Publish(true);
                    }
                    // Maps waiting for knowledge-library upload are mapped to the maps now being
                    // rendered. Earlier failed uploads are added, and duplicates that MapComparer
                    // counts as equal are removed before publishing.
                    succeedResult.NeedUploadKnowledgeLibMaps = FileSyncManager.GetInstance().GetRenderingMaps(succeedResult.NeedUploadKnowledgeLibMaps);
                    List<KnowledgeUploadTool.KnowledgeUpdateModel> failedKnowledgeModels = KnowledgeUploadTool.ShareTool().GetFailedKnowledgeModels();
                    if (failedKnowledgeModels != null && failedKnowledgeModels.Any())
                    {
                        List<string> faildKnowledgeIds = new List<string>();
                        failedKnowledgeModels.ForEach(model =>
                        {
                            if (model != null)
                                faildKnowledgeIds.Add(model.Identifier);
                        });
                        succeedResult.NeedUploadKnowledgeLibMaps.AddRange(FileSyncManager.GetInstance().GetRenderingMaps(faildKnowledgeIds));
                        succeedResult.NeedUploadKnowledgeLibMaps = succeedResult.NeedUploadKnowledgeLibMaps.Distinct(new MapComparer()).ToList();
                    }
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<DataSyncStatusEvent>().Publish(succeedResult.NeedUploadKnowledgeLibMaps);
                });
            }, (SyncFailedResult failedResult) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // On failure the sync status code is published, and then both sync flags are
                    // cleared on the UI thread so a new sync can start.
                    FileSyncManager.GetInstance().PublishSyncState(failedResult.TaskStatusCode);
                });
                Application.Current.Dispatcher.Invoke(() =>
                {
                    FileSyncManager.GetInstance().IsHandSyncing = false;
                    FileSyncManager.GetInstance().IsAutoSyncing = false;
                });
            }, new FileSyncInfo(true));
        }

        /// <summary>
        /// 导出PDF按钮
        /// </summary>
        private void ToolBar_ExprtPDFCommand()
        {
            // Exports the whole map from its root node to a PDF named by the map model with a
            // ".pdf" extension.
            TrackedMessage message = new TrackedMessage("用户事件-工具栏-导出为PDF");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                .Publish(message);
            MindMap mindMap = this.MainContentView.centerPanel.mindMap;
            mindMap.NodeExportPDF(mindMap.RootNode, mindMap.MapModel.ExportFileName(".pdf"));
        }

        /// <summary>
        /// 屏幕截图按钮
        /// </summary>
        private void ToolBar_ScreenShotCommand()
        {
            TrackedMessage message = new TrackedMessage("用户事件-工具栏-截图");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                .Publish(message);
            MindMap mindMap = this.MainContentView.centerPanel.mindMap;
            // Exports the map from its root as an image; the empty string is passed where the PDF
            // export passes ".pdf".
            mindMap.NodeExportImage(mindMap.RootNode, mindMap.MapModel.ExportFileName(""));
        }

        private void ToolBar_PrintCommand()
        {
            TrackedMessage message = new TrackedMessage("用户事件-工具栏-打印");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                .Publish(message);
            MindMap mindMap = this.MainContentView.centerPanel.mindMap;
            // The print window gets the live map and is shown modally.
            PrintWindow pw = new PrintWindow(mindMap);
            pw.ShowDialog();
        }
        private void ToolBar_RedoCommand()
        {
            TrackedMessage message = new TrackedMessage("用户事件-工具栏-重做");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                .Publish(message);
            // Redo works on the current map's own undo history.
            MainContentView.centerPanel.mindMap.Redo();
        }

        /// <summary>
        /// 撤销按钮
        /// </summary>
        private void ToolBar_UndoCommand()
        {
            TrackedMessage message = new TrackedMessage("用户事件-工具栏-撤销");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                .Publish(message);
            // Undo works on the current map's own undo history.
            MainContentView.centerPanel.mindMap.Undo();
        }

        /// <summary>
        /// 新建纵向幂宝图
        /// </summary>
        private void ToolBar_NewMapCommand()
        {
            TrackedMessage message = new TrackedMessage("用户事件-工具栏-新建纵向幂宝图");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                .Publish(message);
            // Same action as the File menu's vertical map entry and the Ctrl+N shortcut.
            MainContentView.leftSplitView.fileListView.NewFile(Business.Enum.PageLayoutType.Vertical, Business.Enum.MMItemType.MindMap);
        }

        /// <summary>
        /// 新建流程图
        /// </summary>
        private void ToolBar_NewFlowchartCommand()
        {
            TrackedMessage message = new TrackedMessage("用户事件-工具栏-新建流程图");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                .Publish(message);
            // Flowcharts are always created with the vertical layout.
            MainContentView.leftSplitView.fileListView.NewFile(Business.Enum.PageLayoutType.Vertical, Business.Enum.MMItemType.FlowChart);
        }

        /// <summary>
        /// 新建文件夹
        /// </summary>
        private void ToolBar_NewFolderCommand()
        {
            TrackedMessage message = new TrackedMessage("用户事件-工具栏-新建文件夹");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                .Publish(message);
            // Same action as the File menu's folder entry and the Ctrl+G shortcut.
            MainContentView.leftSplitView.fileListView.NewFolder();
        }

        #endregion

        private void TopMenu_OnDragMoveEvent()
        {
            // WPF's DragMove works only while the left mouse button is pressed, so this relies on
            // the event coming from a mouse-down.
            this.DragMove();
        }

        /// <summary>
        /// Data backup needs a login. With a token the backup window opens at once; otherwise it
        /// opens through RestoreUserData after a successful login.
        /// </summary>
        private void TopMenu_OnDataBackupEvent()
        {
            if (User.Instance != null && !string.IsNullOrEmpty(User.Instance.token))
            {
                DataBackupHistoryWindow.ShowBackupWindow();
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() => {
                    UserLoginWindow loginWindow = new UserLoginWindow();
                    loginWindow.ShowLoginPanel(() =>
                    {
                        User user = User.Instance;
                        if (user != null && !string.IsNullOrEmpty(user.token))
                            RestoreUserData();
                    });
                });
            }
        }
        private void TopMenu_OnSyncRecordEvent()
        {
            // Reuses the sync-record window until it has been closed.
            if (syncRecordWindow == null || syncRecordWindow.IsClosed == true)
            {
                syncRecordWindow = new MindNetForWPF.Data.SyncVisualization.SyncVisualizationWindow();
            }

            syncRecordWindow.ShowSyncRecord();
        }

        private void TopMenu_OnSyncTestEvent()
        {
            // Reuses the sync-test window until it has been closed.
            if (syncTestWindow == null || syncTestWindow.IsClosed == true)
            {
                syncTestWindow = new MindNetForWPF.Data.SyncTest.SyncTestWindow();
            }

            syncTestWindow.Show();
        }

        /// <summary>
        /// Static so login callbacks can call it from any thread; the window is always opened
        /// through the dispatcher.
        /// </summary>
        internal static void RestoreUserData()
        {
            Application.Current.Dispatcher.Invoke(() => {
                DataBackupHistoryWindow.ShowBackupWindow();
            });
        }

        /// <summary>
        /// Downloads the user's cloud data with a progress window. At 100 percent with status "200"
        /// it restores the data, recovers the local workspace store and reloads the lists; other
        /// statuses close the window and show a message.
        /// </summary>
        private void RestoreUserCloudData()
        {
            ProgressWindow progressView = new ProgressWindow();
            this.Dispatcher.Invoke(() =>
            {
                progressView = new ProgressWindow();
                progressView.SetTitle("用户云端下载中,请稍候...");
                progressView.Show();
            });
            try
            {
                HttpWebRequest request = null;
                // The callback runs repeatedly with progress, the restore model and a result
                // carrying the status; request is passed by ref to the request helper.
                ServerSessionUtil.RequestUsersCloudDataInfo(User.Instance,ref request, (double progress, DataRestoreModel dataRestoreModel, DataRequestResult dataRequestResult) => {

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        progressView?.SetValue(progress);
                    });

                    string state = dataRequestResult.State;
                    if (!string.IsNullOrEmpty(state))
                    {
                        if (state.Equals("200"))
                        {
                            // Intermediate "200" callbacks below 100 percent only update the bar.
                            if (progress < 100)
                                return;

                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (dataRestoreModel != null)
                                {
                                    progressView?.SetTitle("下载完成，正在恢复数据...");
                                    // Restore reports back asynchronously. Only success recovers
                                    // the data and reloads the lists, but the progress window
                                    // closes either way.
                                    dataRestoreModel.Restore((success) => {
                                        if (success) {
                                            WorkSpaceRepository repository = new WorkSpaceRepository(DAL.DatabaseType.SQLite);
                                            repository.RecoverData();
                                            this.ReloadLocalFileListAndRecycleList(true);
                                        }
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            progressView?.Close();
                                        });
                                    });
                                }
                                else
                                {
                                    // A completed download with no restore model counts as a
                                    // failed download.
                                    MindNetForWPF.View.TipWindow.MessageBox.Show("用户云端数据下载失败！");
                                    progressView.Close();
                                }
                            });

                        }
                        else
                        {
                            // For error statuses the window closes first, then the matching
                            // message is shown.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                progressView?.Close();
                            });
                            if (state.Equals("204") || state.Equals("205") || state.Equals("206"))
                            {
                                MindNetForWPF.View.TipWindow.MessageBox.Show("登录信息已过期，请重新登录后在试");
                                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Publish(false);
                            }
                            else if (state.Equals("500"))
                            {
                                MindNetForWPF.View.TipWindow.MessageBox.Show("网络异常，请检查网络");
                            }
                            else
                            {
                                MindNetForWPF.View.TipWindow.MessageBox.Show("系统异常");
                            }
                        }
                    }
                    else
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            progressView.Close();
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                // Failures while starting the request are logged, and the progress window is
                // closed.
                Logger.LogException("恢复用户数据时出错！", ex);
                this.Dispatcher.Invoke(() =>
                {
                    progressView.Close();
                });
            }
        }

        /// <summary>
        /// Called when the formula view gives up focus, so keyboard input returns to the window.
        /// </summary>
        private void FormulaView_RemoveFocus()
        {
            Win32SetFocus();
        }

        /// <summary>
        /// Registers Ctrl+2 to Ctrl+9 plus PageUp and PageDown as system-wide hot keys on this
        /// window. It needs hotKeyDic, which MainWindow_Loaded fills; called earlier, the
        /// dictionary lookup throws KeyNotFoundException.
        /// </summary>
        public void RegHotKey()
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            // While registered, these combinations reach this window as WM_HOTKEY instead of going
            // to the focused application.
            Win32.RegisterHotKey(handle, hotKeyDic["Ctrl-2"], Win32.KeyModifiers.Ctrl, (int)System.Windows.Forms.Keys.D2);
            Win32.RegisterHotKey(handle, hotKeyDic["Ctrl-3"], Win32.KeyModifiers.Ctrl, (int)System.Windows.Forms.Keys.D3);
            Win32.RegisterHotKey(handle, hotKeyDic["Ctrl-4"], Win32.KeyModifiers.Ctrl, (int)System.Windows.Forms.Keys.D4);
            Win32.RegisterHotKey(handle, hotKeyDic["Ctrl-5"], Win32.KeyModifiers.Ctrl, (int)System.Windows.Forms.Keys.D5);
            Win32.RegisterHotKey(handle, hotKeyDic["Ctrl-6"], Win32.KeyModifiers.Ctrl, (int)System.Windows.Forms.Keys.D6);
            Win32.RegisterHotKey(handle, hotKeyDic["Ctrl-7"], Win32.KeyModifiers.Ctrl, (int)System.Windows.Forms.Keys.D7);
            Win32.RegisterHotKey(handle, hotKeyDic["Ctrl-8"], Win32.KeyModifiers.Ctrl, (int)System.Windows.Forms.Keys.D8);
            Win32.RegisterHotKey(handle, hotKeyDic["Ctrl-9"], Win32.KeyModifiers.Ctrl, (int)System.Windows.Forms.Keys.D9);
            // PageUp and PageDown are registered without a modifier.
            Win32.RegisterHotKey(handle, hotKeyDic["PageUp"], Win32.KeyModifiers.None, (int)System.Windows.Forms.Keys.PageUp);
            Win32.RegisterHotKey(handle, hotKeyDic["PageDown"], Win32.KeyModifiers.None, (int)System.Windows.Forms.Keys.PageDown);
        }

        public void RegCtrl1HotKey()
        {
        }

        /*热键相关的代码*/

        #region
        public void UnRegHotKey()
        {
            // Releases every key in hotKeyDic, including Ctrl-1. Unregistering an id that is not
            // registered just fails inside the native call.
            IntPtr handle = new WindowInteropHelper(this).Handle;
            Win32.UnregisterHotKey(handle, hotKeyDic["Ctrl-1"]);
            Win32.UnregisterHotKey(handle, hotKeyDic["Ctrl-2"]);
            Win32.UnregisterHotKey(handle, hotKeyDic["Ctrl-3"]);
            Win32.UnregisterHotKey(handle, hotKeyDic["Ctrl-4"]);
            Win32.UnregisterHotKey(handle, hotKeyDic["Ctrl-5"]);
            Win32.UnregisterHotKey(handle, hotKeyDic["Ctrl-6"]);
            Win32.UnregisterHotKey(handle, hotKeyDic["Ctrl-7"]);
            Win32.UnregisterHotKey(handle, hotKeyDic["Ctrl-8"]);
            Win32.UnregisterHotKey(handle, hotKeyDic["Ctrl-9"]);
            Win32.UnregisterHotKey(handle, hotKeyDic["PageUp"]);
            Win32.UnregisterHotKey(handle, hotKeyDic["PageDown"]);
        }
        /// <summary>
        /// Gaining focus releases the hot keys, so keys go back to normal key handling in this
        /// window.
        /// </summary>
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            UnRegHotKey();
        }
        /// <summary>
        /// Leaving the window also releases them, so other applications receive those keys again.
        /// </summary>
        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            UnRegHotKey();
        }

        /// <summary>
        /// Maps each hot-key name to the atom from GlobalAddAtom, which serves as the hot-key id.
        /// It is filled once in MainWindow_Loaded; the loaded flag there stops a second fill, which
        /// Dictionary.Add would reject.
        /// </summary>
        private readonly Dictionary<string, short> hotKeyDic = new Dictionary<string,short>();

        /// <summary>
        /// Hook installed on the window's HwndSource in MainWindow_Loaded. It returns zero and sets
        /// handled only for WM_HOTKEY, so every other message still reaches WPF.
        /// </summary>
        private IntPtr MainWindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                // Clipboard-chain upkeep: if the window leaving the chain is our next viewer, its
                // successor (lParam) becomes our next viewer; otherwise the message is passed on
                // down the chain.
                case 0x030D://WM_CHANGECBCHAIN
                    if (wParam == hWndNextViewer)
                        hWndNextViewer = lParam;
                    else if (hWndNextViewer != (IntPtr)0)
                        Win32.SendMessage(hWndNextViewer, msg, wParam, lParam);
                    break;
                // Registered hot keys are swallowed here by marking them handled.
                case 0x0312://WM_HOTKEY
                    int hotKey = wParam.ToInt32();
                    bool exist = hotKeyDic.Values.Contains((short)hotKey);
                    handled = true;
                    break;
                // WM_COPYDATA from another process carries a file path; the structure marshals
                // lpData as an ANSI string.
                case 0x004A: //跨进程传递数据
                    try
                    {
                        COPYDATASTRUCT mystr = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));
                        string str = mystr.lpData;
                        // Only paths that exist are imported; others are dropped without a
                        // message.
                        if (File.Exists(str))
                            MainContentView.leftSplitView.fileListView.ImportFile(str);
                    }catch (Exception ex) {
                        var message = new TrackedMessage("文件导入失败！", MessageType.Error, ex);
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                            .Publish(message);
                        MindNetForWPF.View.TipWindow.MessageBox.Show("导入文件失败");
                    }
                    
                    break;
                // The clipboard changed. A bitmap or file drop makes the pasteboard take images
                // from the system clipboard, and text makes the formula text clipboard take its
                // text from there.
                case WM_DRAWCLIPBOARD:
                    String str2 = "not image";
                    IDataObject t = Clipboard.GetDataObject();
                    if (t.GetDataPresent(DataFormats.Bitmap) || t.GetDataPresent(DataFormats.FileDrop))
                    {
                        PasteBoard.DefaultPasteBoard().VaildPasteType = CurrentVaildPasteType.SystemClipBoard;
                        str2 = "is image";
                    }
                    // This is a separate if, not else, so content with both an image and text
                    // updates both clipboards.
                    if (t.GetDataPresent(DataFormats.Text))
                    {
                        FormulaCommons.TextClipBoard.DefaultClipBoard().VaildPasteType = CurrentVaildPasteType.SystemClipBoard;
                    }
                    var message2 = new TrackedMessage("Clipboard load or data changed：" + str2, MessageType.Info);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                        .Publish(message2);
                    break;
                // A left click anywhere in the window ends in-place editing when it lands outside
                // the edited element. Node editing is checked first, then line-label editing, then
                // renaming in the file tree.
                case WM_LBUTTONDOWN:
                    {
                        MindMap mindMap = this.MainContentView.centerPanel.mindMap;
                        if (mindMap.CurrentEditNode != null && mindMap.CurrentEditNode.IsEditing)
                        {
                            bool isFind = false;
                            var fpv = MainContentView.centerPanel.FormulaPanelView;
                            // Clicks inside the visible formula panel keep the node in edit mode.
                            if (!ClickInView(fpv))
                            {
                                var sp = MainContentView.RightContentView.FontStylePage;
                                var cs = sp.cellSetting;
                                var ns = sp.nodeSetting;
                                // When the cell settings are visible, a click anywhere in the font
                                // style page keeps editing; when that page is visible, a click in
                                // the node settings does too.
                                if ((cs.Visibility != Visibility.Visible || !ClickInView(sp))
                                    && (sp.Visibility != Visibility.Visible || !ClickInView(ns)))
                                {
                                    MindNormalNode currEditNode = mindMap.CurrentEditNode;
                                    if (currEditNode != null)
                                    {
                                        // Clicks inside the edited node's own area keep editing:
                                        // the break leaves the switch without ending the edit.
                                        Point p = Mouse.GetPosition(mindMap);
                                        Rect editRect = currEditNode.GetEventArea();
                                        if (editRect.Contains(p))
                                            break;
                                    }
                                    this.MainContentView.centerPanel.mindMap.EndEditNode(true);
                                }
                            }
                        }
                        else if (mindMap.CurrentEditLineTextBox != null && mindMap.CurrentEditLineTextBox.OnEditing)
                        {
                            var textBox = mindMap.CurrentEditLineTextBox;
                            if(textBox != null)
                            {
                                // A click inside the line label's area keeps it in edit mode;
                                // anything else commits the edit.
                                Point p = Mouse.GetPosition(mindMap);
                                var textArea = textBox.GetEventArea();
                                if(textArea.Contains(p))
                                    break;
                            }
                            this.MainContentView.centerPanel.mindMap.EndEditLineText(true);
                        }
                        //点击文件列表watermark
                        else if(MainContentView.leftSplitView.fileListView.treeView.onEditing)
                        {
                            FileListView fileListView = this.MainContentView.leftSplitView.fileListView;
                            if (fileListView.Visibility == Visibility.Visible)
                            {
                                // The file-tree rename ends when the click falls outside the file
                                // list's bounds.
                                Point fp = Mouse.GetPosition(fileListView);
                                if(!(fp.X >= 0 && fp.Y >= 0 && fp.X < fileListView.ActualWidth && fp.Y < fileListView.ActualHeight))
                                    fileListView.treeView.EndEdting();
                            }
                        }
                    }
                    break;
                // wParam is the virtual-key code, which matches the Windows Forms Keys values used
                // here.
                case WM_KEYDOWN:
                    switch (wParam.ToInt32())
                    {
                        case (int)System.Windows.Forms.Keys.F1:
                            {
                                //F1:帮助
                                TopMenu_HelpEvent(MindNetForWPF.View.TopMenu.TopMenuBar.HelpMenuType.Help);
                                break;
                            }
                        case (int)System.Windows.Forms.Keys.F2:
                            {
                                //F2：打开Latex公式指南
                                TopMenu_HelpEvent(MindNetForWPF.View.TopMenu.TopMenuBar.HelpMenuType.HelpLatex);
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                    break;
                default:
                    break;
            }
            // Zero with handled left false lets WPF process the message normally.
            return IntPtr.Zero;
        }

        /// <summary>
        /// True only when the view is visible and the mouse lies inside its box, with the right and
        /// bottom edges excluded. For a view 200 wide, X = 199.5 counts as inside and X = 200 does
        /// not.
        /// </summary>
        private static bool ClickInView(FrameworkElement view)
        {
            if (view.Visibility == Visibility.Visible)
            {
                Point p = Mouse.GetPosition(view);
                if (p.X >= 0 && p.Y >= 0 && p.X < view.ActualWidth && p.Y < view.ActualHeight)
                    return true;
            }
            return false;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
        }

        #endregion
        #endregion
        #region 快捷键响应
        /// <summary>
        /// Keyboard shortcuts for the map. Nothing happens while a TextBox has focus. F11 toggles
        /// maximized at any time; the other shortcuts act only when no node and no line label is
        /// being edited. Any exception is logged instead of propagating.
        /// </summary>
        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.FocusedElement is System.Windows.Controls.TextBox)
            {
                return;
            }
            List<MindBaseNode> mName = new List<MindBaseNode>();

            MindMap map = MainContentView.centerPanel.mindMap;
            if (map == null)
            {
                return;
            }
            // Maps not stored in SQLite count as read-only: Tab node creation and paste are
            // refused for them.
            bool read_only = map.DatabaseType != DAL.DatabaseType.SQLite;
            mName = map.CurrentSelectedNodes;
            // noEdit and noLineEdit gate all shortcuts except F11.
            bool noEdit = map.CurrentEditNode == null;
            bool noLineEdit = map.CurrentEditLineTextBox == null;

            IInputElement activeElement = Keyboard.FocusedElement;

            try
            {
                // F11 switches Maximized to Normal and Normal to Maximized; a minimized window is
                // left as it is. The menu's maximize item is updated to match.
                if (e.Key == Key.F11)
                {
                    if (this.WindowState == System.Windows.WindowState.Maximized)
                    {
                        //取消最大化 
                        TrackedMessage messageMinmumSize = new TrackedMessage("用户事件-快捷键-取消窗口最大化");
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                            .Publish(messageMinmumSize);
                        this.WindowState = System.Windows.WindowState.Normal;
                        RefreshMaxAndNormalToolStripItemState(false);
                    }
                    else if (this.WindowState == System.Windows.WindowState.Normal)
                    {
                        //最大化 
                        TrackedMessage messageMaximumSize = new TrackedMessage("用户事件-快捷键-窗口最大化");
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                            .Publish(messageMaximumSize);
                        this.WindowState = System.Windows.WindowState.Maximized;
                        RefreshMaxAndNormalToolStripItemState(true);
                    }
                    return;
                }

                if (noEdit && noLineEdit)
                {
                    // An exact Control check: Ctrl+Shift+V does not paste.
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        if (e.Key == Key.V)
                        {
                            TrackedMessage message = new TrackedMessage("用户事件-快捷键-粘贴节点");
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                                .Publish(message);
                            paste();
                        }
                        else if (e.Key == Key.C)
                        {
                            TrackedMessage message = new TrackedMessage("用户事件-快捷键-复制节点");
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                                .Publish(message);
                            copy();
                        }
                        else if (e.Key == Key.X)
                        {
                            TrackedMessage message = new TrackedMessage("用户事件-快捷键-剪切节点");
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                                .Publish(message);
                            cut();
                        }
                    }
                    else if (e.Key == Key.Delete)
                    {
                        // Delete removes the map's current selection.
                        TrackedMessage message = new TrackedMessage("用户事件-快捷键-删除节点");
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                            .Publish(message);
                        delete();
                    }
                    // A second if-chain that runs after the first. Ctrl+Shift+Z is tested first
                    // because the exact-Control branch below would not match it.
                    if ((e.Key == Key.Z && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Control | ModifierKeys.Shift)))
                    {
                        TrackedMessage messageRedo = new TrackedMessage("用户事件-快捷键-重做");
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                            .Publish(messageRedo);
                        map.Redo();
                    }
                    else if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        //Undo
                        if (e.Key == Key.Z && (Keyboard.Modifiers & (ModifierKeys.Control)) == ModifierKeys.Control)
                        {
                            // Ctrl+Z undoes on the current map.
                            TrackedMessage messageUndo = new TrackedMessage("用户事件-快捷键-撤销");
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                                .Publish(messageUndo);
                            map.Undo();
                        }
                        //Redo
                        else if (e.Key == Key.Y && Keyboard.Modifiers == ModifierKeys.Control)
                        {
                            TrackedMessage messageRedo = new TrackedMessage("用户事件-快捷键-重做");
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                                .Publish(messageRedo);
                            map.Redo();
                        }
                        //缩小画布(不支持FlowChart)
                        else if (e.Key == Key.OemMinus)
                        {
                            // Keyboard zoom calls the center panel directly, unlike the View menu,
                            // which goes through MainContentView.
                            MainContentView.centerPanel.ZoomOut();
                        }
                        //放大画布(不支持FlowChart)
                        else if (e.Key == Key.OemPlus)
                        {
                            MainContentView.centerPanel.ZoomIn();
                        }
                        //还原画布大小(不支持FlowChart)
                        else if (e.Key == Key.D0)
                        {
                            // Ctrl+0 resets the zoom.
                            MainContentView.centerPanel.UnZoom();
                        }
                        //新建思路图
                        else if (e.Key == Key.N)
                        {
                            TrackedMessage messageNewFile = new TrackedMessage("用户事件-快捷键-新建幂宝图");
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                                .Publish(messageNewFile);
                            // Ctrl+N creates a vertical mind map, like the toolbar button.
                            MainContentView.leftSplitView.fileListView.NewFile(Business.Enum.PageLayoutType.Vertical, Business.Enum.MMItemType.MindMap);
                        }
                        //新建思路图文件夹
                        else if (e.Key == Key.G)
                        {
                            TrackedMessage messageNewFileFolder = new TrackedMessage("用户事件-快捷键-新建文件夹");
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                                .Publish(messageNewFileFolder);
                            MainContentView.leftSplitView.fileListView.NewFolder();
                        }
                        else if (e.Key == Key.A)
                        {
                            if (map != null && noEdit)
                            {
                                TrackedMessage messageAllNodes = new TrackedMessage("用户事件-快捷键-全选(节点)");
                                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                                    .Publish(messageAllNodes);
                                // Ctrl+A selects every node on the map.
                                map.SelectAll();
                            }
                        }
                        else if (e.Key == Key.R)
                        {
                            TrackedMessage message = new TrackedMessage("用户事件-快捷键-节点拖拽位置还原");
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                                .Publish(message);
                            // Ctrl+R moves dragged nodes back to their default positions.
                            map.ClearRelativePostionWithRevert();
                        }
                        else if (e.Key == Key.F)
                        {
                            find();
                        }
                        else if (e.Key == Key.D1)
                        {
                            // Ctrl+1 turns formula mode on and marks the key handled.
                            ChangeFormulaMode(true);
                            e.Handled = true;
                        }
                        //创建子节点（Ctrl+Tab）
                        else if (e.Key == Key.Tab)
                        {
                            // Ctrl+Tab adds a child to the first selected node and switches the
                            // right panel to the node tab for that map type.
                            if (map != null && noEdit && map.CurrentSelectedNodes.Count > 0)
                            {
                                MindBaseNode selectedNode = map.CurrentSelectedNodes.FirstOrDefault();
                                if (selectedNode != null)
                                {
                                    TrackedMessage message = new TrackedMessage("用户事件-快捷键-新建子节点");
                                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                                        .Publish(message);
                                    map.NewTextNode(selectedNode);
                                    MainContentView.RightContentView.FontStylePage.SetCurrentTabPage(SettingTabPage.RightContentModuleType.Node, MainContentView.centerPanel.mindMap.IsFlowChart());
                                    e.Handled = true;
                                }
                            }
                        }
                    }
                    else if (e.Key == Key.Return)
                    {
                        // Enter adds a node under the first selected node; the key is handled only
                        // when a node was selected.
                        if (map != null && noEdit && map.CurrentSelectedNodes.Count > 0)
                        {
                            MindBaseNode selectedNode = map.CurrentSelectedNodes.FirstOrDefault();
                            if (selectedNode != null)
                            {
                                TrackedMessage message = new TrackedMessage("用户事件-快捷键-新建子节点");
                                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                                    .Publish(message);
                                map.NewTextNode(selectedNode, false,false);
                                e.Handled = true;
                            }
                        }
                    }
                    //创建标注节点
                    else if ((e.Key == Key.Tab) && ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift))
                    {
                        // Shift+Tab must be tested before plain Tab below, which would otherwise
                        // catch it. Read-only maps are excluded, and the new node is created as an
                        // annotation with true as the second argument.
                        if (map != null && !read_only && noEdit)
                        {
                            MindBaseNode selectedNode = map.CurrentSelectedNodes.FirstOrDefault();
                            if (selectedNode != null)
                            {
                                TrackedMessage message = new TrackedMessage("用户事件-快捷键-新建标注子节点");
                                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                                    .Publish(message);
                                e.Handled = true;
                                map.NewTextNode(selectedNode, true, false);
                            }
                        }
                    }
                    else if (e.Key == Key.Tab)
                    {
                        // Plain Tab adds a sibling by creating a child of the selected node's
                        // parent. On the root, which has no parent, the key is consumed without
                        // creating a node.
                        if (map != null && !read_only && noEdit)
                        {
                            MindBaseNode selectedNode = map.CurrentSelectedNodes.FirstOrDefault();
                            if (selectedNode != null)
                            {
                                if (selectedNode.ParentNode != null)
                                {
                                    TrackedMessage message = new TrackedMessage("用户事件-快捷键-新建同级子节点");
                                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                                        .Publish(message);
                                    map.NewTextNode(selectedNode.ParentNode, false, false);
                                }
                                e.Handled = true;
                            }
                        }
                    }
                    else if (e.Key == Key.Space)
                    {
                        // Space enters editing on the first selected node when it is a normal
                        // node.
                        if (map != null)
                            mName = map.CurrentSelectedNodes;
                        // With nothing selected the method returns here, before the final Tab
                        // handling.
                        if (mName.Count == 0)
                            return;
                        MindBaseNode node = mName[0];
                        if (node is MindNormalNode && noEdit)
                        {
                            TrackedMessage message = new TrackedMessage("用户事件-快捷键-进入节点编辑(空格键)");
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                                .Publish(message);
                            e.Handled = true;
                            MainContentView.centerPanel.EnterEditingState((MindNormalNode)node,node.Location);
                        }
                    }
                    else if (e.Key == Key.Escape) {
                        // Escape turns formula mode off.
                        ChangeFormulaMode(false);
                        e.Handled = true;
                    }
                    else if (e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt)
                    {
                        AltKeyPressed = true;
                    }
                }
                // Tab is always marked handled when the method gets this far, so WPF focus
                // navigation does not move focus out of the map.
                if (e.Key == Key.Tab)
                {
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                TrackedMessage message = new TrackedMessage("快捷键识别错误！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                    .Publish(message);
            }
        }
        #endregion
        #region 公式模式控制
        /// <summary>
        /// Sets formula mode, mirrors it on the top menu and publishes FormulaModeChangeEvent.
        /// UpdateFormulaState, subscribed in MainWindow_Loaded, then opens or closes the suggestion
        /// dropdown to match.
        /// </summary>
        private void ChangeFormulaMode(bool open) {
            FormulaTextEditor.Data.FormulaConfiger.GetInstance().FormulaMode = open;
            TopMenu.FormulaState = open;
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<FormulaModeChangeEvent>().Publish(true);
        }
        /// <summary>
        /// The External app type initializes formula mode to on. The change event is published
        /// either way, so the menu and the dropdown follow the current mode.
        /// </summary>
        private void ReadFormulaState() {
            if (MindNetForWPF.Data.MindNetUtil.CurrentAppType() == MindNetForWPF.Data.MindNetUtil.AppType.External)
                FormulaTextEditor.Data.FormulaConfiger.GetInstance().InitFormulaMode(true);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<FormulaModeChangeEvent>().Publish(false);
        }
        /// <summary>
        /// Ignores the event payload and reads the mode from the formula configuration, so every
        /// publish leads to the same result.
        /// </summary>
        private void UpdateFormulaState(bool boolean)
        {
            var mode = FormulaTextEditor.Data.FormulaConfiger.GetInstance().FormulaMode;
            TopMenu.FormulaState = mode;
            if (mode)
            {
                OpenAssociate();
            }
            else
            {
                CloseAssociate();
            }
        }
        #endregion
        #region 命令响应
        /// <summary>
        /// 复制
        /// </summary>
        private void copy()
        {
            // Hands the map's current selection to CopyNode.
            List<MindBaseNode> mName = new List<MindBaseNode>();

            MindMap map = MainContentView.centerPanel.mindMap;
            if (map == null)
            {
                return;
            }
            bool read_only = map.DatabaseType != DAL.DatabaseType.SQLite;
            if (map != null)
            {
                mName = map.CurrentSelectedNodes;
            }
            // CopyNode receives the current selection, possibly empty.
            map.CopyNode(mName);
        }
        /// <summary>
        /// 剪切
        /// </summary>
        private void cut()
        {
            // Hands the map's current selection to CutNode.
            List<MindBaseNode> mName = new List<MindBaseNode>();

            MindMap map = MainContentView.centerPanel.mindMap;
            if (map == null)
            {
                return;
            }
            bool read_only = map.DatabaseType != DAL.DatabaseType.SQLite;
            if (map != null)
            {
                mName = map.CurrentSelectedNodes;
            }
            map.CutNode(mName);
        }
        /// <summary>
        /// 删除
        /// </summary>
        private void delete()
        {
            List<MindBaseNode> mName = new List<MindBaseNode>();

            MindMap map = MainContentView.centerPanel.mindMap;
            if (map == null)
            {
                return;
            }
            // DeleteSelected acts on the map's own selection.
            map.DeleteSelected();
        }

        /// <summary>
        /// Opens the search view only when a map exists and the right content view accepts events.
        /// </summary>
        private void find() {
            MindMap map = MainContentView.centerPanel.mindMap;
            bool eventEnable = MainContentView.RightContentView.EvenEnable();
            if (map == null || !eventEnable)
            {
                return;
            }

            MainContentView.RightContentView.ActiveSearchView();
        }
        /// <summary>
        /// 粘贴
        /// </summary>
        private void paste()
        {
            // Pastes into the current map. Read-only maps are refused without a message.
            List<MindBaseNode> mName = new List<MindBaseNode>();

            MindMap map = MainContentView.centerPanel.mindMap;
            if (map == null)
            {
                return;
            }
            bool read_only = map.DatabaseType != DAL.DatabaseType.SQLite;
            if (read_only)
            {
                return;
            }
            if (map != null)
            {
                mName = map.CurrentSelectedNodes;
            }
            // 如果是flowchart
            bool flowchart = map.IsFlowChart();
            // Flowcharts always paste at the root. Other maps need exactly one selected node: with
            // none or several, an error is shown and nothing is pasted.
            MindBaseNode node = null;
            if (flowchart)
                node = map.RootNode;
            else {
                if (mName.Count != 1)
                {
                    MindNetForWPF.View.TipWindow.MessageBoxUtil.ShowError("只能选择单个节点进行粘贴");
                }
                else {
                    node = mName[0];
                }
            }
            if (node != null)
            {
                // When the system clipboard was the last source, an image paste is tried first. If
                // it succeeds the method stops; otherwise the internal node paste runs.
                if (PasteBoard.DefaultPasteBoard().VaildPasteType == CurrentVaildPasteType.SystemClipBoard)
                {
                    bool suc = node.PasteSystemClipBoradImage();
                    if (suc)
                        return;
                }
                map.PasteNode(node);
            }
        }
        #endregion
        #region 顶部菜单相关方法
        /// <summary>
        /// 刷新最大化或恢复的toolStripMenuItem状态
        /// </summary>
        /// <param name="isMaxSize">True-最大化，False-恢复</param>
        private void RefreshMaxAndNormalToolStripItemState(bool isMaxSize)
        {
            // Finds the menu tagged "window" and sets its "maxSize" item to enabled only when the
            // window is not maximized.
            foreach (var item1 in this.TopMenu.Menu.Items)
            {
                MenuItem item = item1 as MenuItem;
                if (item != null && item.Tag.ToString().Equals("window") && item.HasItems)
                {
                    foreach (var item2 in item.Items)
                    {
                        MenuItem _item = item2 as MenuItem;
                        if (_item != null && _item.Tag.ToString().Equals("maxSize"))
                        {
                            _item.IsEnabled = !isMaxSize;
                        }
                    }
                }
            }
        }
        #endregion
        #region （新）右侧视图
        /// <summary>
        /// Choosing a tab unfolds the right panel and shows that page; choosing None folds it.
        /// MainContentView_RightViewFolded changes the tab bar only when its state does not already
        /// match.
        /// </summary>
        void RightTabBar_DisplayTypeChanged(MindNetForWPF.Enum.RightContentPageDisplayType type)
        {
            if (type != MindNetForWPF.Enum.RightContentPageDisplayType.None)
            {
                MainContentView.RightView_FoldedStateChanged(false);
                MainContentView.RightContentView.DisplayType = type;
            }
            else
            {
                MainContentView.RightView_FoldedStateChanged(true);
            }
        }
        #endregion

        /// <summary>
        /// Ignored while the account-switch window is visible. Already in the share account shows a
        /// message; otherwise it logs into the share account.
        /// </summary>
        private void ShareBtn_Click(object sender, RoutedEventArgs e)
        {
            if (TeacherMgr.SwitchWindow != null && TeacherMgr.SwitchWindow.Visibility == Visibility.Visible)
                return;
            //share账户
            if (User.Instance.Email == User.ShareEmail && !string.IsNullOrEmpty(User.Instance.token))
            {
                MindNetCommon.FormAndCtrls.MMMessageBox.Show("当前已在知识库！");
                return;
            }
            //share账户登录
            TeacherMgr.LoginShareAccount();
        }

        /// <summary>
        /// Ignored while the account-switch window is visible. A share-account session with a
        /// previous email logs out of the share account, another logged-in user sees the account
        /// info window, and without a token the login panel opens with no follow-up action.
        /// </summary>
        private void UserBtn_Click(object sender, RoutedEventArgs e)
        {
            if (TeacherMgr.SwitchWindow != null && TeacherMgr.SwitchWindow.Visibility == Visibility.Visible)
                return;
            if (User.Instance != null && !string.IsNullOrEmpty(User.Instance.token))
            {
                if (User.Instance.Email == User.ShareEmail && !string.IsNullOrEmpty(User.Instance.LastEmail))
                {
                    TeacherMgr.LogoutShareAccount();
                    return;
                }
                //User
                UserInfoWindow userWin = new UserInfoWindow();
                userWin.Show();
                return;
            }
            UserLoginWindow userLoginWindow = new UserLoginWindow();
            userLoginWindow.ShowLoginPanel(null);
        }
    }
}
