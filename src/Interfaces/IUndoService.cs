using System.Collections.Generic;

namespace wellevia.Interfaces
{
    public interface IUndoService
    {
        Stack<IUndoableCommand> UndoStack { get; }
        Stack<IUndoableCommand> RedoStack { get; }
        void Execute(IUndoableCommand command);
        void Undo();
        void Redo();
    }
}
