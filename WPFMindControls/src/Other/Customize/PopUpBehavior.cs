/*
 * Makes an open Popup move with its host window. When the popup opens, it subscribes to the move
 * and resize events of the window holding the placement target, or the popup itself, or else the
 * main window. Closing or detaching removes that subscription, and each open replaces the previous
 * one, so only one window is hooked at a time.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interactivity;

namespace WPFMindControls.Other.Customize
{
    /// <summary>
    /// 让弹出框跟随窗口：窗口移动或改变大小时弹出框重新定位（WPF 的 Popup 自身不会跟随）
    /// </summary>
    public class PopUpBehavior : Behavior<Popup>
    {
        private Window m_window;

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Opened += Popup_Opened;
            AssociatedObject.Closed += Popup_Closed;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.Opened -= Popup_Opened;
            AssociatedObject.Closed -= Popup_Closed;
            UnhookWindow();
            base.OnDetaching();
        }

        private void Popup_Opened(object sender, EventArgs e)
        {
            // Unhooking first means reopening never leaves a second subscription on an earlier
            // window.
            UnhookWindow();
            DependencyObject target = AssociatedObject.PlacementTarget ?? AssociatedObject;
            m_window = Window.GetWindow(target) ?? Application.Current?.MainWindow;
            if (m_window != null)
            {
                m_window.LocationChanged += Window_Changed;
                m_window.SizeChanged += Window_Changed;
            }
        }

        private void Popup_Closed(object sender, EventArgs e)
        {
            UnhookWindow();
        }

        private void UnhookWindow()
        {
            if (m_window != null)
            {
                m_window.LocationChanged -= Window_Changed;
                m_window.SizeChanged -= Window_Changed;
                m_window = null;
            }
        }

        /// <summary>
        /// 偏移量改动一次再改回，Popup 会按新的窗口位置重新计算自己的位置
        /// </summary>
        private void Window_Changed(object sender, EventArgs e)
        {
            if (!AssociatedObject.IsOpen)
                return;
            double offset = AssociatedObject.HorizontalOffset;
            // Setting the same value would not register as a change, so the offset is moved by one
            // and back, which makes the popup work out its placement again against the window's
            // new position.
            AssociatedObject.HorizontalOffset = offset + 1;
            AssociatedObject.HorizontalOffset = offset;
        }
    }
}
