using System.Windows;

namespace wellevia.Events
{
    class RepositionWindowEvent
    {
        internal RepositionWindowEvent(Window window)
        {
            Window = window;
        }

        internal Window Window { get; }
    }
}
