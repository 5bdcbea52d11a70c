/*
 * Shows a modal loading window without blocking the caller: a background thread marshals
 * ShowDialog onto the UI dispatcher, and IsClosed tracks whether the dialog is open.
 */
using System;
using System.Threading;
using System.Windows;

namespace MindNetForWPF.View.Other
{
    /// <summary>
    /// ImportLoadingWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ImportLoadingWindow : Window
    {
        /// <summary>
        /// Starts true and turns false only when RunTask opens the dialog, so a window that was
        /// never shown reads as closed.
        /// </summary>
        public bool IsClosed { get; private set; } = true;

        public ImportLoadingWindow()
        {
            InitializeComponent();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            this.IsClosed = true;
        }

        public void SetTitle(string title)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.descTb.Text = title;
            });
        }

        /// <summary>
        /// 异步显示。
        /// </summary>
        public void ShowAsynchronously()
        {
            // The helper thread waits inside Invoke until the dialog closes; IsBackground keeps it
            // from holding the process open.
            Thread thread = new Thread(new ThreadStart(RunTask))
            {
                IsBackground = true
            };
            thread.Start();
        }

        private void RunTask()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.IsClosed = false;
                this.ShowDialog();
            });
        }
    }
}
