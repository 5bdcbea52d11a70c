// Stand-in for HandyControl: a spinning circle (template in Themes/Generic.xaml).
using System.Windows;
using System.Windows.Controls;

namespace HandyControl.Controls
{
    public class LoadingCircle : ContentControl
    {
        static LoadingCircle()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(LoadingCircle), new FrameworkPropertyMetadata(typeof(LoadingCircle)));
        }
    }
}
