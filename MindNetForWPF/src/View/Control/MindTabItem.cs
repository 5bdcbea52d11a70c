/*
 * One tab in the strip of MindTabControl: a title trimmed with an ellipsis beyond 160 units, plus
 * a close button docked to the right. A left click on the tab raises Selecting, and the close
 * button raises Closing. The tab never changes its own selection; the owning control sets
 * IsSelected, which only switches the background.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MindNetForWPF.View.Control
{
    /// <summary>
    /// 标签栏中的一个标签：标题 + 关闭按钮，Tag 存放对应的文件树节点
    /// </summary>
    public class MindTabItem : Border
    {
        private static readonly Brush SelectedBrush = Brushes.White;
        private static readonly Brush NormalBrush = new SolidColorBrush(Color.FromRgb(0xE4, 0xE6, 0xE8));

        internal delegate void TabItemWork(MindTabItem item);
        /// <summary>
        /// These events are internal, so only code in this assembly, such as MindTabControl, can
        /// subscribe.
        /// </summary>
        internal event TabItemWork Selecting;
        internal event TabItemWork Closing;

        private readonly TextBlock headerText;
        private object header;
        private bool isSelected;

        public MindTabItem()
        {
            headerText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 160,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = new SolidColorBrush(Color.FromRgb(0x40, 0x40, 0x40))
            };
            Button closeBtn = new Button
            {
                Content = "×",
                Width = 18,
                Height = 18,
                Padding = new Thickness(0),
                Margin = new Thickness(6, 0, 0, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "关闭"
            };
            closeBtn.Click += (s, e) => Closing?.Invoke(this);
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(closeBtn, Dock.Right);
            panel.Children.Add(closeBtn);
            // Added last, so it fills the space to the left of the close button.
            panel.Children.Add(headerText);
            Child = panel;
            Padding = new Thickness(10, 0, 4, 0);
            Margin = new Thickness(0, 0, 1, 0);
            Height = 30;
            CornerRadius = new CornerRadius(3, 3, 0, 0);
            Background = NormalBrush;
            MouseLeftButtonUp += MindTabItem_MouseLeftButtonUp;
        }

        public object Header
        {
            get => header;
            set
            {
                header = value;
                headerText.Text = value?.ToString();
                // The tooltip repeats the full title, which the 160-unit limit may cut off.
                ToolTip = headerText.Text;
            }
        }

        public bool IsSelected
        {
            get => isSelected;
            // Only code in this assembly can set this, and setting it raises no event.
            internal set
            {
                isSelected = value;
                Background = isSelected ? SelectedBrush : NormalBrush;
            }
        }

        private void MindTabItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Selecting?.Invoke(this);
        }
    }
}
