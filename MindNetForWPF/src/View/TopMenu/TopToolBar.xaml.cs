/*
 * Top toolbar that turns each button or menu item into a parameterless DeleWork event, so the
 * owning window decides what each command does. Every click handler raises its event only when
 * something has subscribed. NewMapCommand is raised both by the button and by the "new mind map"
 * menu item. The sync-interval text box becomes focusable 1.8 s after loading. Editing turns its
 * background white, and losing focus commits the value. A parsed integer is stored in CloudData,
 * passed to CloudMgr and saved through ConfigHelper, after which the background goes back to light
 * gray. Pressing Enter moves focus away to trigger that commit.
 */
using Business;
using MindNetForWPF.Data;
using MindNetForWPF.Sessions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace MindNetForWPF.View.TopMenu
{
    /// <summary>
    /// TopToolBar.xaml 的交互逻辑
    /// </summary>
    public partial class TopToolBar : Grid
    {
        /// <summary>
        /// 同步时间
        /// </summary>
        public event DeleWork AutosyncCommand;




        /// <summary>
        /// Shared signature for every toolbar event: no arguments and no result.
        /// </summary>
        public delegate void DeleWork();
        //新建file
        public event DeleWork NewMapCommand;
        //新建流程图
        public event DeleWork NewFlowchartCommand;
        //新建文件夹
        public event DeleWork NewFolderCommand;
        //撤销
        public event DeleWork UndoCommand;
        //重做
        public event DeleWork RedoCommand;
        //导出
        public event DeleWork ExportPDFCommand;
        //截图
        public event DeleWork ScreenShotCommand;
        //打印
        public event DeleWork PrintCommand;
        //反馈
        public event DeleWork FeedCommand;
        //共享
        public event DeleWork ShareCommand;
        //帮助
        public event DeleWork HelpCommand;
        //问卷
        public event DeleWork SurveyCommand;

        public TopToolBar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each click handler below follows the same pattern. It checks for subscribers, then
        /// raises the event.
        /// </summary>
        private void NewMapBtn_Click(object sender, RoutedEventArgs e)
        {
            if (NewMapCommand != null)
            {
                this.NewMapCommand();
            }
        }
        private void NewFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            if (NewFolderCommand != null)
            {
                this.NewFolderCommand();
            }
        }

        private void UndoBtn_Click(object sender, RoutedEventArgs e)
        {
            if (UndoCommand != null)
            {
                this.UndoCommand();
            }
        }
        private void RedoBtn_Click(object sender, RoutedEventArgs e)
        {
            if (RedoCommand != null)
            {
                this.RedoCommand();
            }
        }

        private void ScreenShotBtn_Click(object sender, RoutedEventArgs e)
        {
            if (this.ScreenShotCommand != null)
            {
                this.ScreenShotCommand();
            }
        }

        private void PrintBtn_Click(object sender, RoutedEventArgs e)
        {
            if (this.PrintCommand != null)
            {
                this.PrintCommand();
            }
        }

        private void FeedBtn_Click(object sender, RoutedEventArgs e)
        {
            if (this.FeedCommand != null)
            {
                this.FeedCommand();
            }
        }

        private void ShareBtn_Click(object sender, RoutedEventArgs e)
        {
            if (this.ShareCommand != null)
            {
                this.ShareCommand();
            }
        }

        private void HelpBtn_Click(object sender, RoutedEventArgs e)
        {
            if (this.HelpCommand != null)
            {
                this.HelpCommand();
            }
        }

        private void SurveyBtn_Click(object sender, RoutedEventArgs e)
        {
            if (this.SurveyCommand != null)
            {
                this.SurveyCommand();
            }
        }

        private void SyncBtn_Click(object sender, RoutedEventArgs e)
        {
            if (this.AutosyncCommand != null)
            {
                this.AutosyncCommand();
            }
        }

        /// <summary>
        /// The sleep runs on a thread-pool thread, so the UI does not block during the 1.8 s wait.
        /// Setting Focusable has to happen on the UI thread, hence Dispatcher.Invoke. Until then
        /// the box cannot take focus.
        /// </summary>
        private void tbSyncTime_Loaded(object sender, RoutedEventArgs e)
        {
            //加入一个定时，为了其他控件的操作而用
            Task.Run(() => {
                System.Threading.Thread.Sleep(1800);
                this.Dispatcher.Invoke(() => {
                    this.tbSyncTime.Focusable = true;
                });
            });
        }

        private void tbSyncTime_LostFocus(object sender, RoutedEventArgs e)
        {
            string text = tbSyncTime.Text;
            bool shifou;
            int res;
            // Any text int.TryParse accepts, including 0 or a negative number, goes through. Text
            // such as "abc", an empty box, or a number beyond int range fails to parse, and the
            // stored interval is left as it was.
            shifou = int.TryParse(text, out res);
            if (shifou)
            {
                CloudData.ShareInstance().CloudTimeInterval = res;
                // The value sent on to CloudMgr and to the config is the one read back from
                // CloudData, not the raw parse result.
                var tt = CloudData.ShareInstance().CloudTimeInterval;
                CloudMgr.ShareInstance().UpdateAutoSyncInterval(tt);


                //保存到本地config
                ConfigHelper.UpdateAutoSyncInterval(tt);
            }
            else
            {
                CloudData.ShareInstance().CloudTimeInterval = CloudData.ShareInstance().CloudTimeInterval;
            }
            // The gray background is restored whether or not the text parsed.
            tbSyncTime.Background = Brushes.LightGray;
        }

        /// <summary>
        /// 修改时间
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tbSyncTime_MouseDown(object sender, KeyEventArgs e)
        {
            // Turns the box white to show it is being edited. The LostFocus handler turns it gray
            // again.
            tbSyncTime.Background = Brushes.White;
        }

        /// <summary>
        /// 回车结束修改
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tbSyncTime_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Moving focus to the label makes the text box lose focus, and that runs
                // tbSyncTime_LostFocus to commit the value.
                this.lbSyncTime.Focus();
            }
        }

        private void ScreenShotBtn_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void ExportPDF_Click(object sender, RoutedEventArgs e)
        {
            if (this.ExportPDFCommand != null)
            {
                this.ExportPDFCommand();
            }
        }

        private void Item_NewMindMap_Click(object sender, RoutedEventArgs e)
        {
            if (NewMapCommand != null)
            {
                this.NewMapCommand();
            }
        }

        private void Item_NewFlowChart_Click(object sender, RoutedEventArgs e)
        {
            if (this.NewFlowchartCommand != null)
            {
                this.NewFlowchartCommand();
            }
        }

        /// <summary>
        /// Opens the "more new file" menu on left-button release. It sits directly below the
        /// border, shifted 20 pixels left, with its style cleared. Nothing happens if no
        /// ContextMenu is attached.
        /// </summary>
        private void moreNewFileBd_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.moreNewFileBd.ContextMenu != null)
            {
                moreNewFileBd.ContextMenu.PlacementTarget = moreNewFileBd;
                moreNewFileBd.ContextMenu.Placement = PlacementMode.Bottom;
                moreNewFileBd.ContextMenu.HorizontalOffset = -20;
                moreNewFileBd.ContextMenu.Style = null;
                moreNewFileBd.ContextMenu.IsOpen = true;
            }
        }
    }
}
