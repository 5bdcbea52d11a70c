/*
 * Drives WPF's internal TextEditor through reflection so that text in a TextBlock can be selected
 * and copied. The type and member lookups run once, when the class is first used.
 * RegisterCommandHandlers hooks the editing commands up for a whole control type. CreateFor
 * attaches a read-only editor to one TextBlock instance and keeps that editor in the returned
 * wrapper.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace MindNetForWPF.LatexHelp
{
    /// <summary>
    /// 通过反射使用 WPF 内部的 System.Windows.Documents.TextEditor，让 TextBlock 的文字可以被选中、复制
    /// </summary>
    public class TextEditorWrapper
    {
        private static readonly Type TextEditorType = typeof(FrameworkElement).Assembly.GetType("System.Windows.Documents.TextEditor");
        private static readonly PropertyInfo IsReadOnlyProp = TextEditorType.GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly PropertyInfo TextViewProp = TextEditorType.GetProperty("TextView", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo RegisterMethod = TextEditorType.GetMethod("RegisterCommandHandlers", BindingFlags.Static | BindingFlags.NonPublic,
            null, new[] { typeof(Type), typeof(bool), typeof(bool), typeof(bool) }, null);
        private static readonly PropertyInfo TextContainerProp = typeof(TextBlock).GetProperty("TextContainer", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly PropertyInfo TextContainerTextViewProp = typeof(FrameworkElement).Assembly.GetType("System.Windows.Documents.ITextContainer").GetProperty("TextView");

        private readonly object editor;

        private TextEditorWrapper(object textContainer, FrameworkElement uiScope, bool isUndoEnabled)
        {
            // Calls the non-public constructor that takes the text container, the owning element
            // and the undo flag.
            editor = Activator.CreateInstance(TextEditorType, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.CreateInstance,
                null, new[] { textContainer, uiScope, isUndoEnabled }, null);
        }

        /// <summary>
        /// 为控件类型注册文本编辑命令（选择、复制等）
        /// </summary>
        public static void RegisterCommandHandlers(Type controlType, bool acceptsRichContent, bool readOnly, bool registerEventListeners)
        {
            // RegisterMethod is a static member, so it is invoked with no target. The four
            // arguments must match the signature selected when RegisterMethod was looked up.
            RegisterMethod.Invoke(null, new object[] { controlType, acceptsRichContent, readOnly, registerEventListeners });
        }

        /// <summary>
        /// 为 TextBlock 创建只读的文本编辑器
        /// </summary>
        public static TextEditorWrapper CreateFor(TextBlock textBlock)
        {
            // The editor works on the TextBlock's internal text container, with undo off. After
            // construction it is made read-only and given the container's own TextView.
            object textContainer = TextContainerProp.GetValue(textBlock);
            var wrapper = new TextEditorWrapper(textContainer, textBlock, false);
            IsReadOnlyProp.SetValue(wrapper.editor, true);
            TextViewProp.SetValue(wrapper.editor, TextContainerTextViewProp.GetValue(textContainer));
            return wrapper;
        }
    }
}
