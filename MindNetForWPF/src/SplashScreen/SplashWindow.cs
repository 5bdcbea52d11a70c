/*
 * Borderless, fixed-size splash window built entirely in code. It shows the product name and a
 * loading line in white on a blue background, centred on screen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MindNetForWPF.SplashScreen
{
    /// <summary>
    /// 启动画面：数据加载期间显示，主窗口出现前由 App 关闭
    /// </summary>
    public class SplashWindow : Window
    {
        public SplashWindow()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            // Kept above other windows and off the taskbar while it is shown.
            Topmost = true;
            Width = 420;
            Height = 240;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The same blue as the arc of LoadingIndicator.
            Background = new SolidColorBrush(Color.FromRgb(0x15, 0x60, 0xEE));
            StackPanel panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            panel.Children.Add(new TextBlock { Text = "MindNet", FontSize = 36, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center });
            panel.Children.Add(new TextBlock { Text = "正在加载...", FontSize = 14, Foreground = Brushes.White, Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Center });
            Content = panel;
        }
    }
}
