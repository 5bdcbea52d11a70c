/*
 * Starts external processes and returns at once without waiting for them to finish.
 */
using System.Diagnostics;

namespace Common
{
    /// <summary>
    /// 启动外部程序（安装更新包）
    /// </summary>
    public static class ProcessHelp
    {
        /// <summary>
        /// 用命令行程序 cmdPath 执行 command
        /// </summary>
        public static void RunCmd(string cmdPath, string command)
        {
            // The /c switch makes the command interpreter run the command and then exit.
            Process.Start(cmdPath, "/c " + command);
        }

        public static void RunExe(string exePath, string arguments)
        {
            Process.Start(exePath, arguments);
        }
    }
}
