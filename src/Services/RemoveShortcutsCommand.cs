/*
 * Reuses the move command for removal: Execute still records each shortcut's parent and index,
 * then publishes one remove event per shortcut; Undo re-adds each to its old parent, and the base
 * then moves it back to its index.
 */
using System.Collections.Generic;
using wellevia.Data;
using wellevia.Events;
using wellevia.Interfaces;

namespace wellevia.Services
{
    /// <summary>
    /// Removes shortcuts; Undo adds them back at their old parent and index.
    /// </summary>
    internal class RemoveShortcutsCommand : MoveShortcutsCommand
    {
        internal RemoveShortcutsCommand(IEventAggregator eventAggregator, IDataService dataService, IEnumerable<Shortcut> shortcuts)
            : base(eventAggregator, dataService, shortcuts, shortcuts, null)
        {
        }

        protected override void Move()
        {
            Shortcuts.ForEach(x => EventAggregator.Publish(new ShortcutRemoveEvent(x)));
        }

        protected override void PutBack(Shortcut shortcut, Shortcut parent)
        {
            EventAggregator.Publish(new ShortcutAddEvent(shortcut, parent));
        }
    }
}
