namespace MindNetForWPF.View.TipWindow
{
    /// <summary>
    /// 只有“确定”按钮的提示框，可在任意线程调用
    /// </summary>
    public static class MessageBox
    {
        public static void Show(string message)
        {
            MindMessageBox.Show(null, message, null, false, new[] { "确定" });
        }
    }
}
