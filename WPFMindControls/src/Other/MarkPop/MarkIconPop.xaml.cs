/*
 * Code-behind for a popup defined in XAML; its constructor only loads the markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WPFMindControls.Map;

namespace WPFMindControls.Other.MarkPop
{
    public partial class MarkIconPop : Popup
    {
        public MarkIconPop()
        {
            InitializeComponent();
        }

        MindMap Map;
        private static MarkIconPop sharedInstance = null;



        private void deleteBtn_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
