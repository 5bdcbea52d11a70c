// Stand-in for HandyControl: its XAML namespace, and Themes/Generic.xaml as the default styles of the
// controls that have no WPF base template (ColorPicker, NumericUpDown, LoadingCircle).
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
