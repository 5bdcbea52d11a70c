/*
 * Dialog for the auto-sync interval in minutes. It validates the text on every change; on confirm
 * it stores the value in CloudData, notifies the CloudMgr subscribers and writes the value to the
 * local config.
 */
using Business;
using MindNetForWPF.Data;
using MindNetForWPF.Sessions;
using System.Windows;
using System.Windows.Controls;

namespace MindNetForWPF.View.Cloud
{
    /// <summary>
    /// AutoSyncTimeSetWindow.xaml 的交互逻辑
    /// 设置自动同步(备份)到云端的间隔，单位：分钟
    /// </summary>
    public partial class AutoSyncTimeSetWindow : Window
    {
        public AutoSyncTimeSetWindow()
        {
            InitializeComponent();
            intervalBox.Text = CloudData.ShareInstance().CloudTimeInterval.ToString();
        }

        private void IntervalBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Accepts whole numbers from 1 to 2147482. Empty, non-numeric, zero or negative text
            // shows the tip and disables the confirm button.
            bool legal = int.TryParse(intervalBox.Text, out int interval) && interval > 0 && interval < 2147483;
            tipsTextBlock.Visibility = legal ? Visibility.Hidden : Visibility.Visible;
            confirmBtn.IsEnabled = legal;
        }

        /// <summary>
        /// 与工具栏的同步间隔输入框相同：先存入CloudData，再通知计时器并保存到本地config
        /// </summary>
        private void ConfirmBtn_Click(object sender, RoutedEventArgs e)
        {
            if (int.TryParse(intervalBox.Text, out int interval))
            {
                CloudData.ShareInstance().CloudTimeInterval = interval;
                // The value is read back from CloudData, so whatever the property holds after the
                // assignment is what gets broadcast and saved.
                int tt = CloudData.ShareInstance().CloudTimeInterval;
                CloudMgr.ShareInstance().UpdateAutoSyncInterval(tt);
                ConfigHelper.UpdateAutoSyncInterval(tt);
            }
            // The dialog closes even when the text does not parse.
            Close();
        }
    }
}
