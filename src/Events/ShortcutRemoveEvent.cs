/*
 * Immutable payload naming the single shortcut a removal applies to.
 */
using wellevia.Data;

namespace wellevia.Events
{
    class ShortcutRemoveEvent
    {
        internal ShortcutRemoveEvent(Shortcut shortcut)
        {
            Shortcut = shortcut;
        }

        internal Shortcut Shortcut { get; }
    }
}
