namespace wellevia.Interfaces
{
    public interface IViewModel
    {
        void Unsubscribe();
    }
}
