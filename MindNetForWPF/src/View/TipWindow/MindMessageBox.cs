using MindNetCommon.FormAndCtrls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MindNetForWPF.View.TipWindow
{
    /// <summary>
    /// 模态提示框：标题、内容和一组按钮（从左到右）。
    /// 第一个按钮返回 OK，第二个 Func1，第三个 Func2；直接关闭窗口返回 Cancel。
    /// </summary>
    public static class MindMessageBox
    {
        public static MindMessageResult ShowQuestion(string info, string message, params string[] buttons)
        {
            return ToResult(Show(info, message, null, false, buttons));
        }

        public static MindMessageResult ShowError(string info, string message, params string[] buttons)
        {
            return ToResult(Show(info, message, null, true, buttons));
        }

        private static MindMessageResult ToResult(int index)
        {
            switch (index)
            {
                case 0:
                    return MindMessageResult.OK;
                case 1:
                    return MindMessageResult.Func1;
                case 2:
                    return MindMessageResult.Func2;
                default:
                    return MindMessageResult.Cancel;
            }
        }

        /// <summary>
        /// 在界面线程上显示提示框，返回点击的按钮序号，直接关闭（Esc 或关闭按钮）返回 -1
        /// </summary>
        internal static int Show(string title, string message, string detail, bool isError, string[] buttons)
        {
            int result = -1;
            Application.Current.Dispatcher.Invoke(() =>
            {
                Window window = new Window
                {
                    Title = string.IsNullOrEmpty(title) ? "提示" : title,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    MinWidth = 320
                };
                StackPanel content = new StackPanel { Margin = new Thickness(24, 20, 24, 16) };
                content.Children.Add(new TextBlock
                {
                    Text = message,
                    FontSize = 15,
                    MaxWidth = 420,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = isError ? new SolidColorBrush(Color.FromRgb(0xE0, 0x48, 0x48)) : new SolidColorBrush(Color.FromRgb(0x20, 0x20, 0x20))
                });
                if (!string.IsNullOrEmpty(detail))
                {
                    content.Children.Add(new TextBlock
                    {
                        Text = detail,
                        FontSize = 13,
                        MaxWidth = 420,
                        Margin = new Thickness(0, 8, 0, 0),
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = new SolidColorBrush(Color.FromRgb(0x80, 0x80, 0x80))
                    });
                }
                StackPanel buttonPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 20, 0, 0)
                };
                for (int i = 0; i < buttons.Length; i++)
                {
                    int index = i;
                    Button button = new Button
                    {
                        Content = buttons[i],
                        MinWidth = 72,
                        Height = 30,
                        Padding = new Thickness(12, 0, 12, 0),
                        Margin = new Thickness(10, 0, 0, 0),
                        IsDefault = i == buttons.Length - 1
                    };
                    button.Click += (s, e) =>
                    {
                        result = index;
                        window.Close();
                    };
                    buttonPanel.Children.Add(button);
                }
                content.Children.Add(buttonPanel);
                window.Content = content;
                window.KeyDown += (s, e) =>
                {
                    if (e.Key == Key.Escape)
                    {
                        window.Close();
                    }
                };
                MMMessageBox.CenterOnMainWindow(window);
                window.ShowDialog();
            });
            return result;
        }
    }
}
