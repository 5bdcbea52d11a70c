/*
 * Defines the abstract base that a host element must implement so the text editor can hand it
 * input method events and ask it to show link tips, warnings, table settings and a text attribute
 * popup. The constructor makes every host focusable, and each abstract member is left for
 * subclasses to implement.
 */
using FormulaCommons;
using System.Collections.Generic;
using System.Windows;

namespace FormulaTextEditor.Controls
{
    /// <summary>
    /// 文本编辑器的宿主（导图）：接收键盘、鼠标与输入法输入，编辑器经它显示链接、提示、属性弹窗
    /// </summary>
    public abstract class IKeyboardOwner : FrameworkElement
    {
        protected IKeyboardOwner()
        {
            // Set in the base constructor so every host can take keyboard focus without each
            // subclass setting it.
            Focusable = true;
        }

        /// <summary>
        /// 隐藏链接提示
        /// </summary>
        public abstract void HideToggleTip();

        /// <summary>
        /// 在正在编辑的文字中插入链接
        /// </summary>
        public abstract void LinkInsert();

        /// <summary>
        /// 编辑光标处（选中范围内）的链接
        /// </summary>
        public abstract void LinkEditEvent();

        /// <summary>
        /// 跳转到链接指向的节点
        /// </summary>
        public abstract void GotoLinkNode(string linkid);

        /// <summary>
        /// Returns nothing, so the editor carries on without waiting for any answer from the
        /// message.
        /// </summary>
        public abstract void ShowWarn(string title, string info);

        /// <summary>
        /// 进入（true）或离开（false）表格编辑
        /// </summary>
        public abstract void ShowTabelSetting(bool isTable);

        /// <summary>
        /// 在光标处显示文字属性弹窗，属性修改通过 attributeChanged 交回
        /// </summary>
        public abstract void ShowCustomAttributePop(Point caretLocation, CustomAttribute customAttribute, CustomAttribute.AttributeChangedEventHandler attributeChanged);

        /// <summary>
        /// Takes no arguments, so the host has to keep track of the popup it opened through
        /// ShowCustomAttributePop.
        /// </summary>
        public abstract void CloseCustomAttributePop();

        /// <summary>
        /// 输入法开始组字
        /// </summary>
        public abstract void OnIMEStartComposition();

        /// <summary>
        /// 输入法组字中的文字
        /// </summary>
        public abstract void OnIMEComposition(string text);

        public abstract void OnIMEEndComposition();

        /// <summary>
        /// 输入法候选窗口应避开的区域（窗口坐标）
        /// </summary>
        public abstract void UpdateCompositionBounds(List<Rect> bounds);

        /// <summary>
        /// 输入法确定了文字（随后作为文字输入到达）
        /// </summary>
        public abstract void OnIMEInput();
    }
}
