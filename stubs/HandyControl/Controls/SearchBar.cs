// Stand-in for HandyControl: a TextBox that starts a search on Enter.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HandyControl.Data;

namespace HandyControl.Controls
{
    public class SearchBar : TextBox
    {
        public static readonly RoutedEvent SearchStartedEvent = EventManager.RegisterRoutedEvent(nameof(SearchStarted),
            RoutingStrategy.Bubble, typeof(EventHandler<FunctionEventArgs<string>>), typeof(SearchBar));

        /// <summary>
        /// Raised on Enter; Info is the text.
        /// </summary>
        public event EventHandler<FunctionEventArgs<string>> SearchStarted
        {
            add => AddHandler(SearchStartedEvent, value);
            remove => RemoveHandler(SearchStartedEvent, value);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Enter)
            {
                RaiseEvent(new FunctionEventArgs<string>(SearchStartedEvent, this) { Info = Text });
            }
        }
    }
}
