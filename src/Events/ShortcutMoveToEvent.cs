/*
 * Immutable payload for moving shortcuts by a Direction value instead of a target and index.
 */
using System.Collections.Generic;

using wellevia.Data;
using wellevia.Enums;

namespace wellevia.Events
{
    class ShortcutMoveToEvent
    {
        internal ShortcutMoveToEvent(IEnumerable<Shortcut> source, Direction direction)
        {
            // Sequence kept as passed.
            Source = source;
            Direction = direction;
        }

        internal IEnumerable<Shortcut> Source {get; }
        internal Direction Direction {get; }
    }
}
