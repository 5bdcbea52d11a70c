/*
 * Table settings grid that loads its XAML layout in the constructor; the row and column count
 * selection handlers it wires run no code.
 */
using System.Windows.Controls;
using Infrastucture;


namespace MindNetForWPF.View.RightView
{
    /// <summary>
    /// TableSettingPage.xaml 的交互逻辑
    /// </summary>
    public partial class TableSettingPage : Grid
    {
        public TableSettingPage()
        {
            InitializeComponent();
        }


        // 行数
        private void RowNumberBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        // 列数
        private void ColNumberBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

      


    }
}
