/*
 * Plays a tutorial video from a fixed path under the application's base directory once the window
 * has loaded. If the file is missing, or the media element reports a failure, a message is shown
 * in the tips text block instead of playback.
 */
using System;
using System.IO;
using System.Windows;

namespace MindNetForWPF.View.UserModule
{
    /// <summary>
    /// VideoPlayerWindow.xaml 的交互逻辑
    /// 播放引导页的使用教程视频（程序目录下的本地文件）
    /// </summary>
    public partial class VideoPlayerWindow : Window
    {
        /// <summary>
        /// 教程视频路径
        /// </summary>
        private static readonly string VideoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resource", "Video", "help.mp4");

        public VideoPlayerWindow()
        {
            InitializeComponent();
            // Playback starts from the Loaded handler, after InitializeComponent has created
            // mediaElement and tipsTb.
            Loaded += VideoPlayerWindow_Loaded;
        }

        private void VideoPlayerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (!File.Exists(VideoPath))
            {
                ShowTips("未找到教程视频：" + VideoPath);
                return;
            }
            mediaElement.Source = new Uri(VideoPath, UriKind.Absolute);
            mediaElement.Play();
        }

        private void MediaElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // ErrorException can be null, and then the shown text is just the prefix, because
            // concatenating a null string adds nothing.
            ShowTips("教程视频无法播放：" + e.ErrorException?.Message);
        }

        private void ShowTips(string tips)
        {
            tipsTb.Text = tips;
            tipsTb.Visibility = Visibility.Visible;
        }
    }
}
