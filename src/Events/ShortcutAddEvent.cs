/*
 * Immutable payload that pairs an added shortcut with its parent; both are set once in the
 * constructor.
 */
namespace wellevia.Events
{
    class ShortcutAddEvent
    {
        internal ShortcutAddEvent(Data.Shortcut shortcut, Data.Shortcut parent)
        {
            Shortcut = shortcut;
            Parent = parent;
        }

        internal Data.Shortcut Shortcut { get; }
        internal Data.Shortcut Parent { get;  }

    }
}
