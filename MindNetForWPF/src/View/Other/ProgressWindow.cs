using MindNetCommon.FormAndCtrls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MindNetForWPF.View.Other
{
    /// <summary>
    /// 下载等耗时操作的进度提示窗口（不确定进度），由调用方关闭
    /// </summary>
    public class ProgressWindow : Window
    {
        private readonly TextBlock titleTb = new TextBlock
        {
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(0x40, 0x40, 0x40))
        };

        private readonly ProgressBar progressBar = new ProgressBar { IsIndeterminate = true, Height = 6, Margin = new Thickness(0, 16, 0, 0) };

        public ProgressWindow()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Width = 320;
            Height = 110;
            StackPanel panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24, 0, 24, 0) };
            panel.Children.Add(titleTb);
            panel.Children.Add(progressBar);
            Content = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)),
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                Child = panel
            };
            MMMessageBox.CenterOnMainWindow(this);
        }

        public void SetTitle(string title)
        {
            // 可在任意线程调用
            Dispatcher.Invoke(() => titleTb.Text = title);
        }

        /// <summary>
        /// 下载进度，0 到 100
        /// </summary>
        public void SetValue(double progress)
        {
            progressBar.IsIndeterminate = false;
            progressBar.Value = progress;
        }
    }
}
