/*
 * Header bar above the cloud file list. It shows a title label, which can be set to a count
 * caption or to free text, and turns a refresh button click into a RefreshCloudFileList event on
 * the shared event aggregator.
 */
using Infrastucture;
using MindNetCommon;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MindNetForWPF.View.Cloud
{
    /// <summary>
    /// CloudFileListHeader.xaml 的交互逻辑
    /// </summary>
    public partial class CloudFileListHeader : UserControl
    {
        public CloudFileListHeader()
        {
            InitializeComponent();
            this.Background = new SolidColorBrush(Colors.Transparent);
        }

        public void UpdateFileCount(int count)
        {
            // For a count of 5 the label reads 云端文件 (5).
            titleLabel.Content = string.Format("云端文件 ({0})", count);
        }
        public void UpdateTitle(string title)
        {
            titleLabel.Content = title;
        }

        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<RefreshCloudFileList>().Publish(true);
        }
    }
}
