// Stand-in for HandyControl: a window that shows one element at a point of its owner window.
using System.Windows;

namespace HandyControl.Controls
{
    public class PopupWindow : System.Windows.Window
    {
        public PopupWindow()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            ShowInTaskbar = false;
        }

        public FrameworkElement PopupElement
        {
            get => Content as FrameworkElement;
            set => Content = value;
        }

        /// <summary>
        /// Shows the window over element, its top-left corner at point (relative to element).
        /// </summary>
        public void Show(System.Windows.Window element, Point point)
        {
            Owner = element;
            Left = element.Left + point.X;
            Top = element.Top + point.Y;
            Show();
        }
    }
}
