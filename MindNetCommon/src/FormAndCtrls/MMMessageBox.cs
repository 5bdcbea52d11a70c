/*
 * Shows a brief toast. Show builds a borderless, transparent, topmost window sized to a dark
 * rounded panel of white text, places it with CenterOnMainWindow, and shows it without activating
 * it. A DispatcherTimer closes it after duration milliseconds. Show returns at once, and the timer
 * ticks on the calling thread's dispatcher, so that thread needs a running dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MindNetCommon.FormAndCtrls
{
    /// <summary>
    /// 提示框：在主窗口中央显示一条消息，duration 毫秒后自动关闭
    /// </summary>
    public static class MMMessageBox
    {
        public static void Show(string message, int duration = 2000)
        {
            var window = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                Topmost = true,
                ShowActivated = false,
                SizeToContent = SizeToContent.WidthAndHeight,
                Content = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x33, 0x33, 0x33)),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(20, 10, 20, 10),
                    Child = new TextBlock { Text = message, Foreground = Brushes.White, FontSize = 14 },
                },
            };
            CenterOnMainWindow(window);
            // With the default of 2000, the toast stays two seconds. The tick stops the timer
            // first, so the window is closed only once.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(duration) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                window.Close();
            };
            window.Show();
            timer.Start();
        }

        /// <summary>
        /// 主窗口已显示时以它为 Owner 居中显示，否则在屏幕中央
        /// </summary>
        public static void CenterOnMainWindow(Window window)
        {
            var owner = Application.Current?.MainWindow;
            // WPF rejects an Owner window that has never been shown, so a hidden main window falls
            // back to centring on the screen.
            if (owner != null && owner.IsVisible)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }
    }
}
