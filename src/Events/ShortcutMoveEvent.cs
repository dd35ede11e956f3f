/*
 * Immutable payload for a move: the shortcuts to move, a target shortcut and an integer index.
 */
using System;
using System.Collections.Generic;

using wellevia.Data;

namespace wellevia.Events
{
    class ShortcutMoveEvent
    {
        internal ShortcutMoveEvent(IEnumerable<Shortcut> source, Shortcut target, int index)
        {
            // Stored by reference, not copied.
            Source = source;
            Target = target;
            Index = index;
        }

        internal IEnumerable<Shortcut> Source {get; }
        internal Shortcut Target {get; }
        internal int Index { get; }
    }
}
