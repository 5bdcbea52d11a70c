/*
 * Code-behind for a Grid-based loading panel that only builds its XAML content when constructed.
 */
using System.Windows;

using System.Windows.Controls;

namespace MindNetForWPF.View.LeftListView
{
    /// <summary>
    /// LoadingPanel.xaml 的交互逻辑
    /// </summary>
    public partial class LoadingPanel : Grid
    {
        public LoadingPanel()
        {
            InitializeComponent();
        }
    }
}
