// Stand-in for HandyControl: hands out controls of which one instance is open at a time.
using System;
using System.Collections.Generic;
using System.Windows;

namespace HandyControl.Tools
{
    public static class SingleOpenHelper
    {
        private static readonly Dictionary<Type, object> OpenDic = new Dictionary<Type, object>();

        /// <summary>
        /// Creates a new T. The previous one of the same type, if still shown as a window's content,
        /// has its window closed first.
        /// </summary>
        public static T CreateControl<T>() where T : new()
        {
            if (OpenDic.TryGetValue(typeof(T), out var old) && old is FrameworkElement element && element.IsLoaded
                && System.Windows.Window.GetWindow(element) is System.Windows.Window window && window.Content == element)
            {
                window.Close();
            }
            var control = new T();
            OpenDic[typeof(T)] = control;
            return control;
        }
    }
}
