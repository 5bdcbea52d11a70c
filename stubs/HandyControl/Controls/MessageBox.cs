// Stand-in for HandyControl: its MessageBox, handed on to WPF's MessageBox.
using System.Windows;

namespace HandyControl.Controls
{
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption = null, MessageBoxButton button = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None)
        {
            // Shows WPF's system dialog, not HandyControl's styled window.
            return System.Windows.MessageBox.Show(messageBoxText, caption ?? string.Empty, button, icon, defaultResult);
        }
    }
}
