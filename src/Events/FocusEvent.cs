using System.Collections.Generic;
using wellevia.Data;

namespace wellevia.Events
{
    class FocusEvent
    {
        internal FocusEvent(IEnumerable<Shortcut> shortcuts = null)
        {
            Shortcuts = shortcuts;
        }

        /// <summary>The shortcuts to select again; null only focuses the tree.</summary>
        internal IEnumerable<Shortcut> Shortcuts { get; }
    }
}
