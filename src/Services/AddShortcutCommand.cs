using wellevia.Data;
using wellevia.Events;
using wellevia.Interfaces;

namespace wellevia.Services
{
    /// <summary>
    /// Adds a shortcut at the end of a parent's shortcuts (null: the top level); Undo removes it
    /// again.
    /// </summary>
    internal class AddShortcutCommand : IUndoableCommand
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly Shortcut _shortcut;
        private readonly Shortcut _parent;
        private readonly bool _select;

        internal AddShortcutCommand(IEventAggregator eventAggregator, Shortcut shortcut, Shortcut parent, bool select)
        {
            _eventAggregator = eventAggregator;
            _shortcut = shortcut;
            _parent = parent;
            _select = select;
        }

        public void Execute()
        {
            _eventAggregator.Publish(new ShortcutAddEvent(_shortcut, _parent));

            if (_select)
            {
                _eventAggregator.Publish(new FocusEvent(new[] { _shortcut }));
            }
        }

        public void Undo()
        {
            _eventAggregator.Publish(new ShortcutRemoveEvent(_shortcut));
        }
    }
}
