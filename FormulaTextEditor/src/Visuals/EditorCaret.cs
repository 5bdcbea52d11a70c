/*
 * Draws a one-pixel vertical caret line and makes it blink. A dispatcher timer flips a flag every
 * 500 ms and redraws. Show stores the position and height and restarts the blink cycle in the lit
 * phase. Hide stops the timer and clears the drawing. Each redraw replaces the whole visual
 * content through RenderOpen.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace FormulaTextEditor.Visuals
{
    /// <summary>
    /// 编辑器的光标：显示时每 500 毫秒闪烁一次
    /// </summary>
    internal class EditorCaret : EditorInnerVisual
    {
        private readonly DispatcherTimer blinkTimer;
        private bool blinkOn;

        public Point Location { get; private set; }

        public double Height { get; private set; }

        public Brush Brush { get; set; } = Brushes.Black;

        public bool IsShown { get; private set; }

        public EditorCaret()
        {
            // The timer runs on this visual's dispatcher at Background priority, so ticks run on
            // the UI thread after work of higher priority.
            blinkTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(500) };
            blinkTimer.Tick += (sender, e) =>
            {
                blinkOn = !blinkOn;
                // Each tick redraws from the current Location, Height and Brush, so a changed
                // Brush shows on the next tick.
                Draw();
            };
        }

        /// <summary>
        /// 在 location 处显示高 height 的光标，并从亮起开始闪烁
        /// </summary>
        public void Show(Point location, double height)
        {
            Location = location;
            Height = height;
            IsShown = true;
            blinkOn = true;
            Draw();
            // Stopping before starting restarts the interval, so after each move the caret stays
            // lit for a full 500 ms instead of blinking off early.
            blinkTimer.Stop();
            blinkTimer.Start();
        }

        public void Hide()
        {
            IsShown = false;
            // The timer is stopped before the final draw, so no later tick can bring the line back
            // while the caret is hidden.
            blinkTimer.Stop();
            Draw();
        }

        private void Draw()
        {
            using (DrawingContext dc = RenderOpen())
            {
                // When the caret is hidden or in its off phase, the context is opened and closed
                // empty, which erases the previous line.
                if (IsShown && blinkOn)
                {
                    // Rounding and then adding 0.5 puts the 1-unit pen on the middle of a
                    // whole-unit column. For example, x = 10.3 gives 10.5, so the line covers one
                    // column instead of blurring across two.
                    double x = Math.Round(Location.X) + 0.5;
                    dc.DrawLine(new Pen(Brush, 1), new Point(x, Location.Y), new Point(x, Location.Y + Height));
                }
            }
        }
    }
}
