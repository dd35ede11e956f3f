/*
 * Checks that the Shortcuts tab's remove, move and add commands, run through UndoService, reshape
 * the shortcut tree, and that Undo and Redo bring back the exact earlier order and parent. Each
 * test gets a fresh tree, built only by publishing ShortcutAddEvent on the aggregator that
 * DataService also holds. Names turns a child list into a comma-joined string, so one assert
 * checks both membership and order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using wellevia.Common;
using wellevia.Data;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Services;
using Xunit;

namespace wellevia.Tests
{
    /// <summary>
    /// The Shortcuts tab's undoable commands through UndoService and DataService, on the tree
    /// A { A1, A2, A3 }, B.
    /// </summary>
    public class ShortcutsTabTests
    {
        private readonly EventAggregator _eventAggregator = new EventAggregator();
        private readonly DataService _dataService;
        private readonly UndoService _undoService = new UndoService();
        private readonly Shortcut _a;

        public ShortcutsTabTests()
        {
            // Created before any Add call, since the root list asserted below is filled only from
            // the events published on this same aggregator.
            _dataService = new DataService(new FakeLog(), _eventAggregator, new ArgsService([]), new HttpClient());
            // Only A is kept; A1 to A3 go under it in that order, and B goes to the root after A,
            // so the root reads "A,B".
            _a = Add("A", null);
            Add("A1", _a);
            Add("A2", _a);
            Add("A3", _a);
            Add("B", null);
        }

        /// <summary>
        /// A null parent adds at the root. The returned object is the one that ends up in the tree,
        /// which the Assert.Same checks rely on.
        /// </summary>
        private Shortcut Add(string name, Shortcut parent)
        {
            var shortcut = new Shortcut { Name = name };
            _eventAggregator.Publish(new ShortcutAddEvent(shortcut, parent));
            return shortcut;
        }

        /// <summary>
        /// Searches A's children, then the root list; Single throws if the name is in neither or in
        /// both.
        /// </summary>
        private Shortcut Find(string name) => _a.Shortcuts.Concat(_dataService.Data.Shortcuts).Single(x => x.Name == name);

        /// <summary>
        /// For example, children A1 and A3 give "A1,A3", and an empty list gives "".
        /// </summary>
        private static string Names(IEnumerable<Shortcut> shortcuts) => string.Join(",", shortcuts.Select(x => x.Name));

        [Fact]
        public void RemovedNestedShortcutComesBackInItsPlaceAndGoesAgain()
        {
            Shortcut a2 = Find("A2");

            _undoService.Execute(new RemoveShortcutsCommand(_eventAggregator, _dataService, [a2]));
            Assert.Equal("A1,A3", Names(_a.Shortcuts));

            // Undo must put A2 back between A1 and A3, not at the end, and must set its Parent to
            // A again.
            _undoService.Undo();
            Assert.Equal("A1,A2,A3", Names(_a.Shortcuts));
            Assert.Same(_a, a2.Parent);

            _undoService.Redo();
            Assert.Equal("A1,A3", Names(_a.Shortcuts));
        }

        [Fact]
        public void MovesAreUndone()
        {
            // Left lifts A2 out of A and places it at the root right after its old parent, giving
            // "A,A2,B".
            _undoService.Execute(MoveShortcutsCommand.ToDirection(_eventAggregator, _dataService, [Find("A2")], Direction.Left));
            Assert.Equal("A,A2,B", Names(_dataService.Data.Shortcuts));

            _undoService.Undo();
            Assert.Equal("A,B", Names(_dataService.Data.Shortcuts));
            Assert.Equal("A1,A2,A3", Names(_a.Shortcuts));

            // Two shortcuts moved together must come back in their old order.
            _undoService.Execute(MoveShortcutsCommand.ToDirection(_eventAggregator, _dataService, [Find("A2"), Find("A3")], Direction.Up));
            // Up moves the pair past A1 while keeping its inner order.
            Assert.Equal("A2,A3,A1", Names(_a.Shortcuts));

            _undoService.Undo();
            Assert.Equal("A1,A2,A3", Names(_a.Shortcuts));
        }

        [Fact]
        public void AddedShortcutIsRemovedByUndo()
        {
            var shortcut = new Shortcut { Name = string.Empty };

            // A2's parent is A, so the new shortcut is expected as A's last child.
            _undoService.Execute(new AddShortcutCommand(_eventAggregator, shortcut, Find("A2").Parent, false));
            Assert.Same(shortcut, _a.Shortcuts.Last());
            Assert.Same(_a, shortcut.Parent);

            _undoService.Undo();
            Assert.DoesNotContain(shortcut, _a.Shortcuts);
        }
    }
}
