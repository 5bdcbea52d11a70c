/*
 * Declares Win32 imports for global hotkeys, hotkey ids drawn from global atoms, joining the
 * clipboard viewer chain and sending window messages. It also adds a helper that trims the
 * process's memory after a garbage collection. The id passed to RegisterHotKey and to
 * UnregisterHotKey must match for the same window handle.
 */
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
        /// <summary>
        /// 热键的组合键
        /// </summary>
        [Flags]
        public enum KeyModifiers
        {
            /// <summary>
            /// Flags combine with |, so Ctrl | Shift is 6, and the result is passed straight to
            /// RegisterHotKey as fsModifiers.
            /// </summary>
            None = 0,
            Alt = 1,
            Ctrl = 2,
            Shift = 4,
            WindowsKey = 8
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, KeyModifiers fsModifiers, int vk);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// 热键的编号：全局原子
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern short GlobalAddAtom(string lpString);

        /// <summary>
        /// 加入剪贴板查看链，返回链中的下一个窗口
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr SetClipboardViewer(IntPtr hWndNewViewer);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll")]
        private static extern bool SetProcessWorkingSetSize(IntPtr process, int minimumWorkingSetSize, int maximumWorkingSetSize);

        /// <summary>
        /// 回收内存：先做一次完整的垃圾回收，再把进程的工作集交还给系统
        /// </summary>
        public static void ClearMemory()
        {
            GC.Collect();
            // Finalizers queued by the collection run to completion before the working set is
            // trimmed.
            GC.WaitForPendingFinalizers();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // Passing -1 for both sizes asks Windows to remove as many pages as it can from
                // the working set. The platform check limits the call to NT-family systems.
                SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
            }
        }
    }
}
