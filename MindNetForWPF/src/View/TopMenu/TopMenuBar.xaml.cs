/*
 * Turns clicks on the top bar's menu items, buttons and title area into typed events (file, edit,
 * view, window, help, drag, sync, backup) for whichever host subscribes, and ignores any event
 * nobody has subscribed to. The constructor hides or shows parts of the bar based on the app type
 * and config, and subscribes to login and sync-status notifications from the event aggregator. It
 * also starts a background task that works out the group title and image.
 * UpdateBackupEntranceState adds or removes fileRecoverItem based on the logged-in account, and
 * runs again on every login notification. FormulaState decides which of the two formula menu items
 * carries the check icon.
 */
using Infrastucture;
using MindNetCommon;
using MindNetForWPF.Data;
using MindNetForWPF.View.Cloud;
using MindNetForWPF.View.Other;
using MindNetForWPF.View.TeacherView;
using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace MindNetForWPF.View.TopMenu
{
    /// <summary>
    /// TopMenuBar.xaml 的交互逻辑
    /// </summary>
    public partial class TopMenuBar : Grid, INotifyPropertyChanged
    {
        //文件下拉菜单事件
        public delegate void FileMenuEvent(FileMenuType fileMenuType);
        /// <summary>
        /// Values passed to FileEvent by FileMenuItem_Clicked; Download has no explicit value, so
        /// it takes 4, one past Folder.
        /// </summary>
        public enum FileMenuType
        {
            VerticalMap = 0,//垂直结构图
            HorizontalMap = 1,//竖排结构图
            FlowChart = 2,//流程图
            Folder = 3,//文件
            Download//下载
        }

        //编辑下拉菜单事件
        public delegate void EditMenuEvent(EditMenuType editMenuType);
        /// <summary>
        /// FormulaOpen and FormulaClose come from two separate menu items; FormulaState shows the
        /// check icon on only one of them at a time.
        /// </summary>
        public enum EditMenuType
        {
            Copy = 0,//复制
            Clip = 1,//剪切
            Paste = 2,//粘贴
            Delete = 3,//删除
            Find = 4,//查找
            FormulaOpen = 5,//显示/隐藏公式标签
            FormulaClose = 6,//开启公式编辑器后的状态
        }

        //视图下拉菜单事件
        public delegate void ViewMenuEvent(ViewMenuType viewMenuType);
        public enum ViewMenuType
        {
            ZoomOut = 0,//缩小
            ZoomIn = 1,//放大
        }


        //窗口下拉菜单事件
        public delegate void WindowMenuEvent(WindowMenuType windowMenuType);
        /// <summary>
        /// Maxmum and Minmum come from the window menu; Auto is raised only by a double-click (or
        /// more) on blankBorder.
        /// </summary>
        public enum WindowMenuType
        {
            Maxmum = 0,//最大化
            Minmum = 1,//最小化
            Auto = 2,
        }


        //帮助下拉菜单事件
        public delegate void HelpMenuEvent(HelpMenuType helpMenuType);
        public enum HelpMenuType
        {
            Help = 0,//帮助手册
            Log = 1,//更新日志
            HelpLatex = 2,//Latex公式编辑说明
        }

        /// <summary>
        /// Carries no data; raised on a single left press on blankBorder or a left-button drag over
        /// mainTitleLabel.
        /// </summary>
        public delegate void DragMoveEvent();

        /// <summary>
        /// Shared by the sync-record, sync-test and data-backup events, none of which pass
        /// arguments.
        /// </summary>
        public delegate void NoArgsEvent();

        public event FileMenuEvent FileEvent;

        public event EditMenuEvent EditEevnt;

        public event ViewMenuEvent ViewEvent;

        public event WindowMenuEvent WindowEvent;

        public event HelpMenuEvent HelpEvent;

        public event DragMoveEvent OnDragMoveEvent;

        /// <summary>
        /// Raised by SyncRecordBtn; its border is shown only while the latest
        /// SyncRecordEnabledStatusUpdated value was true.
        /// </summary>
        public event NoArgsEvent OnSyncRecordEvent;

        /// <summary>
        /// Raised by SyncTestBtn; its border is shown and hidden together with SyncRecordBorder.
        /// </summary>
        public event NoArgsEvent OnSyncTestEvent;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the given name and does nothing when there are no
        /// subscribers.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Raised both by DataBackupBtn and by fileRecoverItem in the file menu.
        /// </summary>
        public event NoArgsEvent OnDataBackupEvent;

        /// <summary>
        /// 公式栏打开状态图标
        /// </summary>
        private string _OpenImagePath = "";
        /// <summary>
        /// 公式栏关闭状态图标
        /// </summary>
        private string _CloseImagePath = "";

        /// <summary>
        /// 公式栏位是否开启
        /// </summary>
        private bool _FormulaState = true;

        /// <summary>
        /// 订阅登录状态的
        /// </summary>
        public void SubScribLoginState()
        {
            // Each LoginNotify publish calls GetUserInformation, which ignores its flag and
            // re-evaluates the backup entrance; called from the constructor only in non-External
            // builds.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Subscribe(GetUserInformation);
        }

        /// <summary>
        /// 获取远端用户信息的
        /// </summary>
        /// <param name="state"></param>
        private void GetUserInformation(bool state)
        {
            //获取用户信息成功后
                UpdateBackupEntranceState();
        }

        /// <summary>
        /// 为外教开放数据BackUp入口
        /// </summary>
        private void UpdateBackupEntranceState()
        {
            // Only a non-External build whose logged-in account equals Business.User.ShareEmail
            // keeps fileRecoverItem; every other case falls through to the removal below.
            if(MindNetUtil.CurrentAppType() != MindNetUtil.AppType.External)
            {
                string account = UserAccount.Account;
                if (!string.IsNullOrEmpty(account) && account.Equals(Business.User.ShareEmail))
                {
                    // The Contains check keeps repeated login notifications from adding the same
                    // item more than once.
                    if (!fileMenuItem.Items.Contains(fileRecoverItem))
                    {
                        fileMenuItem.Items.Add(fileRecoverItem);
                    }
                    // Returning here skips the removal below.
                    return;
                }
            }


            // Reached for External builds, an empty account, or any other account, so logging in
            // as another user takes the item away again.
            if (fileMenuItem.Items.Contains(fileRecoverItem))
            {
                fileMenuItem.Items.Remove(fileRecoverItem);
            }

            
        }


        /// <summary>
        /// 顶部工具栏
        /// </summary>
        public TopMenuBar()
        {
            // Must run first, because every named element used below is created by the XAML load.
            InitializeComponent();
            // Non-External builds hide the user panel and rely on login notifications to update
            // the backup entrance.
            if(MindNetUtil.CurrentAppType() != MindNetUtil.AppType.External)
            {
                TopUserInfoPanel.Visibility = Visibility.Collapsed;
                SubScribLoginState();

            }
            // Runs once with whatever UserAccount.Account holds at construction, before any login
            // notification arrives.
            UpdateBackupEntranceState();
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SyncRecordEnabledStatusUpdated>().Subscribe(OnSyncRecordEnabledStatusUpdated);
            mainTitleLabel.MouseMove += MainTitleLabel_MouseMove;
            mainTitleLabel.MouseLeftButtonUp += MainTitleLabel_MouseLeftButtonUp;
            blankBorder.MouseLeftButtonDown += BlankBorder_MouseLeftButtonDown;
            setupMenuItem.DataContext = TeacherDataMgr.DefaultTeacherData();
            CheckImagePath = "/MindNetForWPF;component/Resource/Img/pop_select_icon@2x.png";
            // Convert.ToInt32 returns 0 for a null string, so a missing AppType setting also hides
            // the group content; a non-numeric value throws FormatException here.
            int appType = System.Convert.ToInt32(ConfigurationManager.AppSettings["AppType"]);
            if (appType == 0)
            {
                qqGroupContent.Visibility = Visibility.Hidden;
                qqGroupContent.Width = 0;
            }

            // The download item is removed in Loaded rather than here.
            Loaded += TopMenuBar_Loaded;
            // GetQQ runs on a pool thread and pushes its UI changes back through the Dispatcher.
            Task.Run(() => { GetQQ(); });
        }

        private void OnSyncRecordEnabledStatusUpdated(bool opened)
        {
            // Marshals onto the UI thread so the notification can be published from any thread;
            // Invoke blocks until the visibility change finishes.
            System.Windows.Application.Current.Dispatcher.Invoke(
            delegate
            {
                if (opened)
                {
                    SyncRecordBorder.Visibility = Visibility.Visible;
                    SyncTestBorder.Visibility = Visibility.Visible;
                }
                else
                {
                    SyncRecordBorder.Visibility = Visibility.Collapsed;
                    SyncTestBorder.Visibility = Visibility.Collapsed;
                }
            });
        }

        private void BlankBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops it from routing further up to parent elements.
            e.Handled = true;
            // ClickCount is 1 for a single press, which starts a drag; a double-click arrives with
            // ClickCount 2 and toggles the window state via Auto instead.
            if (e.ClickCount == 1)
            {
                OnDragMoveEvent?.Invoke();
                return;
            }
            WindowEvent?.Invoke(WindowMenuType.Auto);
        }

        private void MainTitleLabel_MouseMove(object sender, MouseEventArgs e)
        {
            // MouseMove also fires on plain hover, so a drag is requested only while the left
            // button is held.
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                e.Handled = true;
                OnDragMoveEvent?.Invoke();
            }
        }

        /// <summary>
        /// 跳转主站
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainTitleLabel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            string url = "https://mindcloud.example/MindNet/index.html";
            // Process.Start with a URL string hands it to the shell, which opens it in the default
            // browser.
            System.Diagnostics.Process.Start(url);
        }

        /// <summary>
        /// 加载完成的回掉
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TopMenuBar_Loaded(object sender, RoutedEventArgs e)
        {
            // Only External builds lose downloadMenuItem from the file menu.
            if (MindNetUtil.CurrentAppType() == MindNetUtil.AppType.External)
            //强行修改菜单控件
            {
                fileMenuItem.Items.Remove(downloadMenuItem);//删除：从文件菜单
            }


        }

        /// <summary>
        /// "开启状态图标"-set
        /// </summary>
        public string CheckImagePath
        {
            // The setter only stores the path and does not refresh any icon; the new path takes
            // effect on the next FormulaState assignment.
            get => _OpenImagePath;
            set => _OpenImagePath = value;
        }

        /// <summary>
        /// ”关闭状态图标“-set
        /// </summary>
        public string CloseImagePath
        {
            get => _CloseImagePath;
            // Unlike CheckImagePath, this setter updates formulaCloseItem's icon at once; null or
            // empty clears it, and any other value is read as a relative URI such as the component
            // path set in the constructor.
            set
            {
                _CloseImagePath = value;

                if (!string.IsNullOrEmpty(value))
                {
                    var uri = new Uri(value, UriKind.Relative);
                    formulaCloseItem.Icon = new Image { Source = new BitmapImage(uri) };
                }
                else
                {
                    formulaCloseItem.Icon = null;
                }
            }
        }
        /// <summary>
        /// "公式状态"-set
        /// </summary>
        public bool FormulaState
        {
            get => _FormulaState;
            set
            {
                // Both branches load CheckImagePath; true puts it on formulaOpenItem and false on
                // formulaCloseItem, and each branch clears the other item's icon so only one shows
                // a check.
                _FormulaState = value;
                if (_FormulaState) //公式栏开启状态
                {
                    var uri = new Uri(CheckImagePath, UriKind.Relative);
                    formulaOpenItem.Icon = new Image { Source = new BitmapImage(uri) };
                    formulaCloseItem.Icon = null;
                }
                else  //公式栏关闭状态
                {
                    var uri = new Uri(CheckImagePath, UriKind.Relative);
                    formulaCloseItem.Icon = new Image { Source = new BitmapImage(uri) };
                    formulaOpenItem.Icon = null;
                }
            }
        }

        private void FileMenuItem_Clicked(object sender, RoutedEventArgs e)
        {
            // The sender is compared by reference with the named items; a sender that matches none
            // of them raises nothing.
            var tmp = sender as MenuItem;
            if (tmp == newVerticalMapMenuItem)
            {
                FileEvent?.Invoke(FileMenuType.VerticalMap);
            }
            else if (tmp == newFlowChartMenuItem)
            {
                FileEvent?.Invoke(FileMenuType.FlowChart);
            }
            else if (tmp == newFolderMapMenuItem)
            {
                FileEvent?.Invoke(FileMenuType.Folder);
            }
            else if (tmp == downloadMenuItem)
            {
                FileEvent?.Invoke(FileMenuType.Download);
            }
        }

        private void EditMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Uses e.OriginalSource, the item where the routed Click started, rather than sender,
            // and matches it against each edit item in turn.
            var tmp = e.OriginalSource as MenuItem;
            if (tmp == copyMenuItem)
            {
                EditEevnt?.Invoke(EditMenuType.Copy);
            }
            else if (tmp == clipMenuItem)
            {
                EditEevnt?.Invoke(EditMenuType.Clip);
            }
            else if (tmp == pasteMenuItem)
            {
                EditEevnt?.Invoke(EditMenuType.Paste);
            }
            else if (tmp == deleteMenuItem)
            {
                EditEevnt?.Invoke(EditMenuType.Delete);
            }
            else if (tmp == findMenuItem)
            {
                EditEevnt?.Invoke(EditMenuType.Find);
            }
            else if(tmp==formulaOpenItem)
            {
                EditEevnt?.Invoke(EditMenuType.FormulaOpen);
            }
            else if(tmp==formulaCloseItem)
            {
                EditEevnt?.Invoke(EditMenuType.FormulaClose);
            }
        }
        private void ViewMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Only the two zoom items are recognised; any other sender raises nothing.
            var tmp = sender as MenuItem;
            if (tmp == zoomOutMenuItem)
            {
                ViewEvent?.Invoke(ViewMenuType.ZoomOut);
            }
            else if (tmp == zoomInMenuItem)
            {
                ViewEvent?.Invoke(ViewMenuType.ZoomIn);
            }
        }

        private void WindowMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Maps menu clicks only to Maxmum or Minmum; Auto comes from the blank-border
            // double-click.
            var tmp = sender as MenuItem;
            if (tmp == maxmumMenuItem)
            {
                WindowEvent?.Invoke(WindowMenuType.Maxmum);
            }
            else if (tmp == minimumMenuItem)
            {
                WindowEvent?.Invoke(WindowMenuType.Minmum);
            }
        }

        private void HelpMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Each help item maps to one HelpMenuType; unmatched senders are ignored.
            var tmp = sender as MenuItem;
            if (tmp == helpMenuItem)
            {
                HelpEvent?.Invoke(HelpMenuType.Help);
            }
            else if (tmp == logMenuItem)
            {
                HelpEvent?.Invoke(HelpMenuType.Log);
            }
            else if (tmp == helpLatexMenuItem)
            {
                HelpEvent?.Invoke(HelpMenuType.HelpLatex);
            }
        }

        /// <summary>
        /// 点击自动备份设置按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SetupMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks this handler until the settings window closes.
            AutoSyncTimeSetWindow msg = new AutoSyncTimeSetWindow();
            msg.ShowDialog();
        }

        /// <summary>
        /// qq群按钮弹出图标
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void QqGroupContent_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // qqBitmapImage stays null until GetQQ has loaded an image, so clicks before then, or
            // after a failed download, open nothing.
            if (qqBitmapImage != null)
            {
                popImage.Source = qqBitmapImage;
                qqImgPop.IsOpen = true;
            }
        }

        /// <summary>
        /// Written only inside GetQQ's Dispatcher block and read by QqGroupContent_MouseUp, so both
        /// accesses happen on the UI thread.
        /// </summary>
        BitmapImage qqBitmapImage;

        /// <summary>
        /// 获取QQ群
        /// </summary>
        private async void GetQQ()
        {
            // Compares the number from the server with the locally saved one: on a match it uses
            // the cached image file or downloads it; on a mismatch it downloads and adopts the
            // server's number; with no server reply it falls back to the saved number's cached
            // file or the default title.
            System.Drawing.Image qqBitmap = null;
            string qqGroupTitle = "产品交流QQ群:123456789";
            string qq = Business.ConfigHelper.GetQQ();
            Business.ICloud.ServerHelp serverHelp = new Business.ICloud.ServerHelp();
            // GetQQ itself runs on a pool thread with no synchronization context, so execution
            // resumes on a pool thread after this await; that is why the UI work below goes
            // through the Dispatcher.
            var qqInfo = await Task.Run(() => { return serverHelp.GetQQInfo(); });
            if (qqInfo != null)
            {
                if (qqInfo.qq.Trim().Equals(qq.Trim()))
                {
                    string qqpath = GraphicsLayoutHelper.Util.CreateImageResPath(qqInfo.qq);
                    if (File.Exists(qqpath))
                    {
                        qqBitmap = System.Drawing.Bitmap.FromFile(qqpath);
                        qqGroupTitle = "产品交流QQ群:" + qq;
                    }
                    else
                    {
                        try
                        {
                            // A failed download or load is only logged: qqBitmap stays null, but
                            // the title below still shows the server's number.
                            serverHelp.DownloadImage(qqInfo.url, GraphicsLayoutHelper.Util.CreateImageResPath(qqInfo.qq));
                            qqBitmap = System.Drawing.Bitmap.FromFile(GraphicsLayoutHelper.Util.CreateImageResPath(qqInfo.qq));
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException("下载QQ群图片时出错！", ex);
                        }
                        qqGroupTitle = "产品交流QQ群:" + qqInfo.qq;
                    }
                }
                else
                {
                    try
                    {
                        // The image is downloaded to the path built from the saved value, then qq
                        // is switched to the server's number so SaveQQ stores that.
                        serverHelp.DownloadImage(qqInfo.url, GraphicsLayoutHelper.Util.CreateImageResPath(qq));
                        qqBitmap = System.Drawing.Bitmap.FromFile(GraphicsLayoutHelper.Util.CreateImageResPath(qq));
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException("下载QQ群图片时出错！", ex);
                    }
                    qqGroupTitle = "产品交流QQ群:" + qqInfo.qq;
                    qq = qqInfo.qq;
                }
            }
            else if (string.IsNullOrEmpty(qq))
            {
                // With no server reply and nothing saved, only the default title is used and no
                // image is loaded.
                string qqpath = "";
                qqBitmapImage = null;
                qqGroupTitle = "产品交流QQ群:123456789";
            }
            else
            {
                // Without a server reply, a saved number shows only if its image file is still on
                // disk.
                string path = GraphicsLayoutHelper.Util.CreateImageResPath(qq);
                if (File.Exists(path))
                {
                    qqBitmap = System.Drawing.Bitmap.FromFile(path);
                    qqGroupTitle = "产品交流QQ群:" + qq;
                }
                else
                {
                    string qqpath = "";
                    qqBitmapImage = null;
                    qqGroupTitle = "产品交流QQ群:123456789";
                }
            }
            // Saves qq in every branch; after a mismatch this is the server's number.
            Business.ConfigHelper.SaveQQ(qq);
            System.Windows.Application.Current.Dispatcher.Invoke(delegate
            {
                qqGroupLabel.Content = qqGroupTitle;
                if (qqBitmap != null)
                {
                    // The conversion runs on the UI thread so the resulting BitmapImage belongs to
                    // the thread that later shows it in popImage.
                    qqBitmapImage = ConvertImageToBitmapImage(qqBitmap);
                }
            });
        }

        /// <summary>
        /// 图片转换
        /// </summary>
        /// <param name="image"></param>
        /// <returns></returns>
        BitmapImage ConvertImageToBitmapImage(System.Drawing.Image image)
        {
            // Copies the image into a new Bitmap, saves it as PNG into memory and decodes it with
            // OnLoad, so all pixels are read during EndInit and the stream can be disposed when
            // the using block ends; the input image is disposed too, which releases the file
            // Bitmap.FromFile held open, so callers must not use it afterwards.
            using (MemoryStream memoryStream = new MemoryStream())
            {
                var bitmapImage = new System.Drawing.Bitmap(image);
                bitmapImage.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
                // Rewinding is needed because Save leaves the position at the end, where the
                // decoder would find no data.
                memoryStream.Position = 0;
                BitmapImage bitmapImageResult = new BitmapImage();
                bitmapImageResult.BeginInit();
                bitmapImageResult.StreamSource = memoryStream;
                bitmapImageResult.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImageResult.EndInit();
                image.Dispose();
                bitmapImage.Dispose();
                return bitmapImageResult;
            }
        }

        private void SyncRecordBtn_Click(object sender, RoutedEventArgs e)
        {
            OnSyncRecordEvent?.Invoke();
        }

        private void SyncTestBtn_Click(object sender, RoutedEventArgs e)
        {
            OnSyncTestEvent?.Invoke();
        }

        private void DataBackupBtn_Click(object sender, RoutedEventArgs e)
        {
            OnDataBackupEvent?.Invoke();
        }

        private void fileRecoverItem_Click(object sender, RoutedEventArgs e)
        {
            // Raises the same event as DataBackupBtn, so the file-menu entrance and the button
            // behave the same.
            OnDataBackupEvent?.Invoke();
        }
    }
}
