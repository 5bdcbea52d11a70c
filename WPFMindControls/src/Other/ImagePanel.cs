/*
 * Image window whose bindings read the shared ImageInfoData instance. Pressing the left mouse
 * button anywhere on it drags the window, and the close button shuts it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WPFMindControls.Other
{
    /// <summary>
    /// ImagePanel.xaml 的交互逻辑
    /// </summary>
    public partial class ImagePanel : Window
    {
        public ImagePanel()
        {
            InitializeComponent();

            this.DataContext = Data.ImageInfoData.ShareInstance();
            this.MouseDown += (x, y) =>
            {
                // DragMove only works while the left button is down, so presses of other buttons
                // are ignored here.
                if (y.LeftButton == MouseButtonState.Pressed)
                {
                    DragMove();
                }
            };
        }

        /// <summary>
        /// 关闭窗口
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

    }
}
