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

        private bool isPlaying = false;

        public VideoPlayerWindow()
        {
            InitializeComponent();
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
            Play();
        }

        private void Play()
        {
            mediaElement.Play();
            isPlaying = true;
            playBtn.Content = "暂停";
        }

        private void Pause()
        {
            mediaElement.Pause();
            isPlaying = false;
            playBtn.Content = "播放";
        }

        private void PlayBtn_Click(object sender, RoutedEventArgs e)
        {
            if (mediaElement.Source == null)
            {
                return;
            }
            if (isPlaying)
            {
                Pause();
            }
            else
            {
                Play();
            }
        }

        private void MediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            mediaElement.Stop();
            isPlaying = false;
            playBtn.Content = "播放";
        }

        private void MediaElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            ShowTips("教程视频无法播放：" + e.ErrorException?.Message);
        }

        private void ShowTips(string tips)
        {
            isPlaying = false;
            tipsTb.Text = tips;
            tipsTb.Visibility = Visibility.Visible;
        }
    }
}
