using wellevia.Data;

namespace wellevia.Events
{
    class ExecuteShortcutEvent
    {
        internal ExecuteShortcutEvent(Shortcut shortcut)
        {
            Shortcut = shortcut;
        }

        internal Shortcut Shortcut { get; }
    }
}
