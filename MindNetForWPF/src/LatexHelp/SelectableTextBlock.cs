/*
 * A TextBlock the user can focus and select text in, through a TextEditorWrapper created in the
 * constructor. Its keyword search rebuilds the content as runs and gives each occurrence a
 * background colour and an underline. SrcText holds the plain text; ClearKeyWordColor puts it
 * back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MindNetForWPF.LatexHelp
{

    public class SelectableTextBlock : TextBlock
    {
        private readonly TextEditorWrapper _editor;

        static SelectableTextBlock()
        {
            FocusableProperty.OverrideMetadata(typeof(SelectableTextBlock), new FrameworkPropertyMetadata(true));
            // Registers the editor command handlers once for the type, since this runs in the
            // static constructor.
            TextEditorWrapper.RegisterCommandHandlers(typeof(SelectableTextBlock), true, true, true);


            // Focusable is switched on above; this removes the dashed focus rectangle WPF would
            // otherwise draw around the block.
            FocusVisualStyleProperty.OverrideMetadata(typeof(SelectableTextBlock), new FrameworkPropertyMetadata((object)null));
        }

        public SelectableTextBlock()
        {
            _editor = TextEditorWrapper.CreateFor(this);
        }

        public string SrcText;
        /// <summary>
        /// Returns false and leaves the text unchanged when the keyword is empty or does not occur
        /// in SrcText.
        /// </summary>
        public bool KeyWordColor(string strKeyWord, string strClr, string strUnderline)
        {
            if (string.IsNullOrEmpty(strKeyWord))
            {
                return false;
            }
            if (!SrcText.Contains(strKeyWord))
            {
                return false;
            }
            var brushUnderline = strUnderline.ToBrush();
            var decorationCollection = new TextDecorationCollection();
            var underline = new TextDecoration()
            {
                Location = TextDecorationLocation.Underline,
                Pen = new Pen(brushUnderline, 1.0),
                PenThicknessUnit = TextDecorationUnit.FontRecommended
            };
            decorationCollection.Add(underline);

            var brush = strClr.ToBrush();

            // Each pass emits the text before the next occurrence, then the highlighted keyword,
            // then cuts str after that occurrence. With SrcText "a+b+c" and keyword "+", the runs
            // are "a", "+", "b", "+" and finally "c".
            string str = SrcText;
            // Clearing Text first drops any earlier runs so the new ones do not pile up after
            // them.
            Text = string.Empty;
            // 加载行内元素
            for (string keyword = strKeyWord; str.IndexOf(keyword) >= 0; str = str.Substring(str.IndexOf(keyword) + strKeyWord.Length))
            {
                this.Inlines.Add(new Run(str.Substring(0, str.IndexOf(keyword))));
                var run = new Run(keyword)
                {
                    Background = brush,
                    TextDecorations = decorationCollection
                };
                this.Inlines.Add(run);
            }
            this.Inlines.Add(new Run(str));

            return true;

        }

        /// <summary>
        /// Replaces the highlighted runs with the plain SrcText.
        /// </summary>
        public void ClearKeyWordColor()
        {
            if (Inlines.Count > 0)
            {
                Inlines.Clear();
                Text = SrcText;
            }
        }
    }
}
