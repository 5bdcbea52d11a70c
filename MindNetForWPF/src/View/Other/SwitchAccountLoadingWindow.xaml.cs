/*
 * Declares a loading window for account switching; its constructor only loads the XAML layout.
 */
using System.Windows;

namespace MindNetForWPF.View.Other
{
    /// <summary>
    /// SwitchAccountLoadingWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SwitchAccountLoadingWindow : Window
    {
        public SwitchAccountLoadingWindow()
        {
            InitializeComponent();
        }
    }
}
