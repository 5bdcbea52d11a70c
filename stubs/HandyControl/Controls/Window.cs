// Stand-in for HandyControl: its Window, used as a plain WPF window.
namespace HandyControl.Controls
{
    public class Window : System.Windows.Window
    {
    }
}
