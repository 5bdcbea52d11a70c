/*
 * Names which text colour a colour pick sets: background or foreground.
 */
namespace WPFMindControls.Other.Customize
{
    /// <summary>
    /// 取色窗口设置的颜色：文字背景色或文字颜色
    /// </summary>
    public enum ColorType
    {
        Backgroud,
        Foreground
    }
}
