/*
 * This is the help and about window. It shows the version and offers buttons to copy the share
 * link, open the home page, open the feedback dialog and show LaTeX help. Clicking the version
 * text ten times in quick succession enables a sync debug entry. That sets a static flag and
 * publishes SyncRecordEnabledStatusUpdated with true.
 */
using Business;
using Business.JsonData;
using DAL;
using Infrastucture;
using Infrastucture.EventNames;
using Microsoft.Practices.Prism.Events;
using MindNetCommon;
using MindNetCommon.FormAndCtrls;
using MindNetForWPF.LatexHelp;
using MindNetForWPF.View.UserModule;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace MindNetForWPF.View.Help
{
    /// <summary>
    /// UserHelpWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UserHelpWindow : MMBaseWindow
    {
        #region 点击10次自动打开同步操作调试入口
        private DispatcherTimer timer;
        private int oldClickCount = 0;
        private int clickCount = 0;
        /// <summary>
        /// The flag is static, so once the entry is opened it stays open for every later instance
        /// of this window in the process.
        /// </summary>
        static bool syncRecordEntryOpened = false;
        #endregion

        public UserHelpWindow()
        {
            InitializeComponent();

            var edition = Utils.GetEdition();
            versionBlock.Text = $"版本 {edition}";

            #region 监听版本号连击，打开自动同步调试入口
            timer = new DispatcherTimer();
            // The timer ticks every second to check whether clicking has continued.
            timer.Interval = TimeSpan.FromMilliseconds(1000);
            timer.Tick += Timer_Tick;
            versionBlock.MouseLeftButtonDown += VersionBlock_MouseLeftButtonDown;
            #endregion
        }

        #region 点击10次自动打开同步操作调试入口
        private void Timer_Tick(object sender, EventArgs e)
        {
            // A tick with no new clicks since the previous tick ends the streak, so a pause longer
            // than about a second resets the count to zero.
            if (clickCount <= oldClickCount)
            {
                clickCount = 0;
                oldClickCount = 0;
                timer.Stop();
            }
            else
            {
                oldClickCount = clickCount;
            }
        }

        private void VersionBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (syncRecordEntryOpened)
            {
                MMMessageBox.Show("自动同步调试入口已打开，不要再点了哦！");
                return;
            }

            clickCount++;

            // The timer starts only on a click that WPF counts as part of a multi-click. Separate
            // single clicks before that keep adding up without being reset.
            if (e.ClickCount > 1 && !timer.IsEnabled)
            {
                timer.Start();
            }

            if (clickCount == 5)
            {
                MMMessageBox.Show("连击十次可以开启自动同步调试入口哦！");
            }
            else if (clickCount > 7 && clickCount < 10)
            {
                // At 8 clicks this shows 2 remaining, and at 9 clicks it shows 1.
                int clickCountForRemain = 10 - clickCount;
                MMMessageBox.Show(string.Format("还需连击{0}次便开启自动同步调试入口！", clickCountForRemain));
            }
            else if (clickCount == 10)
            {
                // After this point, every further click only shows the already-opened message, so
                // the count cannot pass 10.
                syncRecordEntryOpened = true;
                MMMessageBox.Show("已成功开启自动同步调试入口！");
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SyncRecordEnabledStatusUpdated>().Publish(true);
            }
        }
        #endregion

        public void ShowUserHelp()
        {
            // The window type is resolved by its full name in the executing assembly and passed to
            // the base ShowWindow.
            Type type = Type.GetType("MindNetForWPF.View.Help.UserHelpWindow");
            ShowWindow(type);
        }

        private string GetEdition()
        {
            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            string edition = version.ToString();
            return edition;
        }

        private void ShareBtn_Click(object sender, RoutedEventArgs e)
        {
            //复制自己的分享链接
            string url = "https://mindmap.example/MindNet/index.html";
            // Only the link is copied; no window or browser is opened.
            Clipboard.SetText(url);

            //弹出对话框提示用户已复制到剪切板
            MMMessageBox.Show("分享链接已复制到剪切板!");
        }

        private void ContactUsBtn_Click(object sender, RoutedEventArgs e)
        {
            var window = new FeedbackWindow();
            // ShowDialog blocks this window until the feedback window closes.
            window.ShowDialog();
        }

        private void HomePageBtn_Click(object sender, RoutedEventArgs e)
        {
            string url = "https://mindmap.example/MindNet/index.html";
            System.Diagnostics.Process.Start(url);
        }

        private void CheckVersionBtn_Click(object sender, RoutedEventArgs e)
        {
        }

        private void LatexHelpBtn_Click(object sender, RoutedEventArgs e)
        {
            LatexHelpWindow.ShowLatexHelp();
        }
    }
}
