/*
 * Shows the privacy and terms text and reports the user's choice through ResultEvent. Closing the
 * window is left to the handler. Dragging the title text moves the window.
 */
using MindNetCommon;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MindNetForWPF.View.Help
{
    /// <summary>
    /// PrivacyAndTermsWindow.xaml 的交互逻辑
    /// </summary>
    public partial class PrivacyAndTermsWindow : Window
    {
        public PrivacyAndTermsWindow()
        {
            InitializeComponent();
        }

        public delegate void ResultCallback(Boolean agree);
        /// <summary>
        /// ResultEvent is called with true for agree and false for refuse; with no handler
        /// attached, the buttons do nothing.
        /// </summary>
        public ResultCallback ResultEvent;

        private void RefuseBtn_Click(object sender, RoutedEventArgs e)
        {
            ResultEvent?.Invoke(false);
        }

        private void AgreeBtn_Click(object sender, RoutedEventArgs e)
        {
            ResultEvent?.Invoke(true);
        }

        /// <summary>
        /// 实现拖着标题移动窗口
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TitleTextblock_MouseMove(object sender, MouseEventArgs e)
        {
            // The check is needed because DragMove is only valid while the left button is held.
            if (e.LeftButton == MouseButtonState.Pressed) this.DragMove();
        }
    }
}
