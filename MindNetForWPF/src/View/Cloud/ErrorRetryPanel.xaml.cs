/*
 * Shows an error message with a retry button, and passes each button click on to whoever
 * subscribed to RetryHandler.
 */
using System.Windows;
using System.Windows.Controls;

namespace MindNetForWPF.View.Cloud
{
    /// <summary>
    /// ErrorRetryPanel.xaml 的交互逻辑
    /// </summary>
    public partial class ErrorRetryPanel : UserControl
    {
        public delegate void RetryEvent();
        public event RetryEvent RetryHandler;

        public ErrorRetryPanel()
        {
            InitializeComponent();
        }

        public string ErrorMessage
        {
            set
            {
                // Write-only; the setter dispatches to the UI thread so it can be called from any
                // thread, and null and empty values both clear the title.
                this.Dispatcher.Invoke(() =>
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        titleLabel.Content = value;
                    }
                    else
                    {
                        titleLabel.Content = "";
                    }
                });
            }
        }

        private void RetryBtn_Click(object sender, RoutedEventArgs e)
        {
            RetryHandler?.Invoke();
        }
    }
}
