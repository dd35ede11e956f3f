using System;
using System.Collections.Generic;
using System.Linq;
using wellevia.Data;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Interfaces;

namespace wellevia.Services
{
    /// <summary>
    /// Runs a change that moves shortcuts. Each run first notes every shortcut's parent and index;
    /// Undo puts them back there and selects the focus shortcuts again.
    /// </summary>
    internal class MoveShortcutsCommand : IUndoableCommand
    {
        private readonly IDataService _dataService;
        private readonly Action _move;
        private List<(Shortcut Shortcut, Shortcut Parent, int Index)> _positions;

        internal MoveShortcutsCommand(IEventAggregator eventAggregator, IDataService dataService, IEnumerable<Shortcut> shortcuts, IEnumerable<Shortcut> focus, Action move)
        {
            EventAggregator = eventAggregator;
            _dataService = dataService;
            Shortcuts = shortcuts.ToList();
            Focus = focus.ToList();
            _move = move;
        }

        /// <summary>
        /// Moves the shortcuts one step in a direction, as MoveShortcutsToDirection does.
        /// </summary>
        internal static MoveShortcutsCommand ToDirection(IEventAggregator eventAggregator, IDataService dataService, List<Shortcut> shortcuts, Direction direction)
        {
            return new MoveShortcutsCommand(eventAggregator, dataService, shortcuts, shortcuts, () => eventAggregator.Publish(new ShortcutMoveToEvent(shortcuts, direction)));
        }

        protected IEventAggregator EventAggregator { get; }
        protected List<Shortcut> Shortcuts { get; }
        protected List<Shortcut> Focus { get; }

        public void Execute()
        {
            _positions = Shortcuts.Select(x => (x, x.Parent, (x.Parent?.Shortcuts ?? _dataService.Data.Shortcuts).IndexOf(x))).ToList();
            Move();
        }

        public void Undo()
        {
            // First each shortcut goes to the end of its old list, so the others stand in their
            // old order; then, lowest index first, each returns to its old place.
            foreach (var position in _positions)
            {
                PutBack(position.Shortcut, position.Parent);
            }

            foreach (var position in _positions.OrderBy(x => x.Index))
            {
                EventAggregator.Publish(new ShortcutMoveEvent(new[] { position.Shortcut }, position.Parent, position.Index));
            }

            EventAggregator.Publish(new FocusEvent(Focus));
        }

        protected virtual void Move()
        {
            _move();
            EventAggregator.Publish(new FocusEvent(Focus));
        }

        protected virtual void PutBack(Shortcut shortcut, Shortcut parent)
        {
            EventAggregator.Publish(new ShortcutMoveEvent(new[] { shortcut }, parent, int.MinValue));
        }
    }
}
