// Stand-in for HandyControl: its ComboBox, drawn with WPF's ComboBox template.
namespace HandyControl.Controls
{
    public class ComboBox : System.Windows.Controls.ComboBox
    {
    }
}
