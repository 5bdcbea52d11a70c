using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MindNetForWPF
{
    /// <summary>
    /// 系统调用
    /// </summary>
    public static class Win32
    {
        [DllImport("kernel32.dll")]
        private static extern bool SetProcessWorkingSetSize(IntPtr process, int minimumWorkingSetSize, int maximumWorkingSetSize);

        /// <summary>
        /// 回收内存：先做一次完整的垃圾回收，再把进程的工作集交还给系统
        /// </summary>
        public static void ClearMemory()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
            }
        }
    }
}
