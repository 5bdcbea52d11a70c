/*
 * Keeps at most one live instance of each window class, so ShowWindow either creates and shows a
 * new window or brings the existing one to the front. The static dictionary is filled by
 * ShowWindow and cleared entry by entry in OnClosed. IsClosed decides whether the registered
 * instance can be reused. Closing can also start a background memory trim, controlled by
 * MemoryShouldClearWhenClosed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace MindNetForWPF.View
{
    /// <summary>
    /// 用于自定义窗口，包含静态显示窗口方法等
    /// </summary>
    public class MMBaseWindow : Window
    {
        public bool MemoryShouldClearWhenClosed { get; set; } = true;
        /// <summary>
        /// Starts true so the first Display call on a new window takes the Show branch; OnClosed
        /// sets it again so ShowWindow builds a replacement, since WPF cannot show a closed Window
        /// a second time.
        /// </summary>
        public bool IsClosed { get; private set; } = true;

        private string WindowTypeString { get; set; }



        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            IsClosed = true;
            // Only windows registered by ShowWindow carry a WindowTypeString key, so windows
            // opened any other way skip the removal.
            if (windows.ContainsValue(this))
            {
                windows.Remove(WindowTypeString);
            }
            if (MemoryShouldClearWhenClosed)
            {
                MemoryClear();
            }


        }

        /// <summary>
        /// 静态显示窗口，窗口不存在则自动创建，存在则直接显示
        /// </summary>
        /// <param name="type"></param>
        public static void ShowWindow(Type type)
        {
            var winTypeStr = type.Name;
            // Keys are type.Name without the namespace, so two window classes with the same simple
            // name share one slot.
            var isOk = windows.TryGetValue(winTypeStr, out var win);
            if (!isOk || win == null || win.IsClosed)
            {
                // The type must derive from MMBaseWindow and have a public parameterless
                // constructor for Activator.CreateInstance to produce a usable instance.
                win = Activator.CreateInstance(type) as MMBaseWindow;
                win.WindowTypeString = winTypeStr;
                windows.Add(winTypeStr, win);
            }
            win.Display();
        }

        /// <summary>
        /// 静态显示窗口，窗口不存在则自动创建，存在则直接显示
        /// </summary>
        /// <param name="typeName"></param>
        public static void ShowWindow(string typeName)
        {
            // Type.GetType needs at least a namespace-qualified name to find the type.
            var type = Type.GetType(typeName);
            ShowWindow(type);
        }

        protected virtual void OnShow()
        {

        }

        /// <summary>
        /// 统一的显示方式，根据当前窗口打开关闭情况显示或者前置
        /// </summary>
        private void Display()
        {
            if (IsClosed == true)
            {
                IsClosed = false;
                this.Show();
                OnShow();
            }
            else
            {
                // An already open window is restored if minimized and activated, and OnShow is not
                // called again.
                if (this.WindowState == WindowState.Minimized)
                    this.WindowState = WindowState.Normal;
                Activate();
            }
        }

        private void MemoryClear()
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                Win32.ClearMemory();
            });
        }

        /// <summary>
        /// 存储窗体类型与窗体本身的字典
        /// </summary>
        private static Dictionary<string, MMBaseWindow> windows = new();

        /// <summary>
        /// 判断鼠标是否在元素范围内
        /// </summary>
        /// <param name="e"></param>
        /// <param name="fUI"></param>
        /// <returns></returns>
        public bool IsMouseInElement(MouseEventArgs e, FrameworkElement fUI)
        {
            var p = e.GetPosition(fUI);
            // The position is relative to the element's top-left corner, so inside means
            // 0..ActualWidth by 0..ActualHeight with both edges included; with ActualWidth 100, an
            // X of 100 is inside and 100.5 is outside.
            if (p.X < 0) return false;
            if (p.Y < 0) return false;
            if (p.X > fUI.ActualWidth) return false;
            if (p.Y > fUI.ActualHeight) return false;
            return true;



        }
    }
}
