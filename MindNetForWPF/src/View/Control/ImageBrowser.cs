/*
 * Window that shows one bitmap on a dark background. The image is shrunk to fit but never
 * enlarged, and Esc closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MindNetForWPF.View.Control
{
    /// <summary>
    /// 查看图片的窗口：图片按原尺寸显示，超出屏幕时缩小到屏幕内，Esc 关闭
    /// </summary>
    public class ImageBrowser : Window
    {
        public ImageBrowser(BitmapSource source)
        {
            Title = "查看图片";
            Background = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            Image image = new Image { Source = source, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            Content = image;
            if (source != null)
            {
                // The window size is the image size plus room for the frame, capped at 90% of the
                // work area and never smaller than 200 by 150. On a 1920-wide work area, a
                // 1000-wide image gives 1040 and a 100-wide one gives 200. With a null source the
                // default window size stays.
                Width = Math.Max(200, Math.Min(source.Width + 40, SystemParameters.WorkArea.Width * 0.9));
                Height = Math.Max(150, Math.Min(source.Height + 60, SystemParameters.WorkArea.Height * 0.9));
            }
            KeyDown += ImageBrowser_KeyDown;
        }

        private void ImageBrowser_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
