/*
 * Highlights a span of a TextBlock's text through an attached Range property. Whenever the range
 * changes, the handler first paints the whole text with the normal background: NormalBackground if
 * it is set, otherwise transparent. It then paints the characters from Start to End with
 * SelectionBackground, or with a default colour chosen by DarkSkin. Setting the range to null, or
 * giving it a negative bound, clears every highlight. Only TextBlock targets are affected.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MindNetForWPF.Data.Behaviors
{
    /// <summary>
    /// 搜索时文字高亮的Behavior
    /// </summary>
    public static class HighlightTextBlockBehavior
    {
        public static ISelectionRange GetRange(DependencyObject obj)
        {
            return (ISelectionRange)obj.GetValue(RangeProperty);
        }

        public static void SetRange(DependencyObject obj, ISelectionRange value)
        {
            obj.SetValue(RangeProperty, value);
        }

        // Using a DependencyProperty as the backing store for Range.  This enables animation, styling, binding, etc...
        private static readonly DependencyProperty RangeProperty =
            DependencyProperty.RegisterAttached("Range", typeof(ISelectionRange), typeof(HighlightTextBlockBehavior),
            new PropertyMetadata(null, OnRangeChanged));

        /// <summary>
        /// Runs on every change of Range; a different range object must be set for a new highlight,
        /// since WPF raises no change for the same reference.
        /// </summary>
        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TextBlock textBlock = d as TextBlock;
            if (textBlock == null)
            {
                return;
            }
            // Reads the new value through the accessor, so it matches e.NewValue.
            ISelectionRange range = GetRange(d);

            //先把所有的背景色都去掉
            System.Windows.Media.SolidColorBrush normalBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0));
            if (range != null)
            {
                // A colour left at default(Color) counts as not set, so the transparent brush is
                // kept.
                if (range.NormalBackground != default(System.Windows.Media.Color))
                {
                    normalBrush = new System.Windows.Media.SolidColorBrush(range.NormalBackground);
                }
            }
            // The whole content is reset first so that a previous highlight disappears when the
            // range moves or is cleared.
            var completeRange = new System.Windows.Documents.TextRange(textBlock.ContentStart, textBlock.ContentEnd);
            completeRange.ApplyPropertyValue(System.Windows.Documents.TextElement.BackgroundProperty, normalBrush);

            //再把范围里的文字背景设为高亮色
            if (range == null)
            {
                return;
            }
            // A negative Start or End means nothing to highlight; only the reset above takes
            // effect.
            if (range.Start < 0 || range.End < 0)
            {
                return;
            }
            try
            {

                System.Windows.Media.Color color;
                // The skin only picks the fallback highlight colour; a set SelectionBackground
                // below replaces it.
                if (range.DarkSkin)
                {
                    color = System.Windows.Media.Color.FromArgb(255, 254, 252, 200);
                }
                else
                {
                    color = System.Windows.Media.Color.FromArgb(255, 208, 247, 255);
                }
                System.Windows.Media.Brush brush = new System.Windows.Media.SolidColorBrush(color);
                if (range != null)
                {
                    if (range.SelectionBackground != default(System.Windows.Media.Color))
                    {
                        brush = new System.Windows.Media.SolidColorBrush(range.SelectionBackground);
                    }
                }

                // TextPointer offsets count element tags, and offset 1 is the first character of a
                // single-Run TextBlock, so Start=2 and End=5 cover the characters at indexes 2, 3
                // and 4. An exception while building or applying the range is caught and written
                // to the console, leaving just the reset background.
                var highlightRange = new System.Windows.Documents.TextRange(textBlock.ContentStart.GetPositionAtOffset(range.Start + 1), textBlock.ContentStart.GetPositionAtOffset(range.End + 1));
                highlightRange.ApplyPropertyValue(System.Windows.Documents.TextElement.BackgroundProperty, brush);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }


        }
    }
}
