using wellevia.Common;
using wellevia.Interfaces;
using System.Collections.Generic;

namespace wellevia.Services
{
    /// <summary>
    /// Keeps executed commands on an undo stack and undone ones on a redo stack. Executing a new
    /// command empties the redo stack.
    /// </summary>
    internal class UndoService : ObservableObject, IUndoService
    {
        private readonly Stack<IUndoableCommand> _undoStack = new Stack<IUndoableCommand>();
        private readonly Stack<IUndoableCommand> _redoStack = new Stack<IUndoableCommand>();

        public Stack<IUndoableCommand> UndoStack => _undoStack;
        public Stack<IUndoableCommand> RedoStack => _redoStack;

        public void Execute(IUndoableCommand command)
        {
            // Runs before the push, so a command that throws is never recorded and the redo stack
            // stays as it was.
            command.Execute();

            // 1. Push the command to the undo stack
            _undoStack.Push(command);

            // 2. Clear the redo stack
            _redoStack.Clear();

            // Both notifications are raised after every operation so bindings on either stack
            // refresh.
            OnPropertyChanged(nameof(UndoStack));
            OnPropertyChanged(nameof(RedoStack));
        }

        /// <summary>
        /// An empty stack is a no-op that still notifies. If a command's Undo throws, the command
        /// has already been popped and is never pushed to redo.
        /// </summary>
        public void Undo()
        {
            if (_undoStack.Count == 0)
            {
                OnPropertyChanged(nameof(UndoStack));
                OnPropertyChanged(nameof(RedoStack));
                return;
            }

            // 1. Pop the command from the undo stack
            IUndoableCommand command = _undoStack.Pop();

            // 2. Call Undo()
            command.Undo();

            // 3. Push the command to the redo stack
            _redoStack.Push(command);

            OnPropertyChanged(nameof(UndoStack));
            OnPropertyChanged(nameof(RedoStack));
        }

        public void Redo()
        {
            if (_redoStack.Count == 0)
            {
                OnPropertyChanged(nameof(UndoStack));
                OnPropertyChanged(nameof(RedoStack));
                return;
            }

            // 1. Pop the command from the redo stack
            IUndoableCommand command = _redoStack.Pop();

            // 2. Call Execute() again
            command.Execute();

            // 3. Push the command back to the undo stack
            _undoStack.Push(command);

            OnPropertyChanged(nameof(UndoStack));
            OnPropertyChanged(nameof(RedoStack));
        }
    }
}
