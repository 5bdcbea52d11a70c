namespace System.Windows.Controls
{
    /// <summary>
    /// 可编辑的文本框（同步间隔等输入框），外观与行为同 TextBox
    /// </summary>
    public class EditTextBox : TextBox
    {
    }
}
