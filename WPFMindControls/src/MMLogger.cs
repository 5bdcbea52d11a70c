/*
 * Writes debug lines tagged with the sender's runtime type name, or "-" for null, through
 * Logger.LogInfo.
 */
using Infrastucture;

namespace WPFMindControls
{
    /// <summary>
    /// 画布内部的调试日志，带上发出者的类型名写入程序日志
    /// </summary>
    public static class MMLogger
    {
        public static void Log(object sender, string msg)
        {
            string source = sender == null ? "-" : sender.GetType().Name;
            Logger.LogInfo(source + ": " + msg);
        }
    }
}
