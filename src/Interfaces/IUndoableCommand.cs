namespace wellevia.Interfaces
{
    public interface IUndoableCommand
    {
        void Execute();
        void Undo();
    }
}
