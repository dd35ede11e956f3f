namespace wellevia.Events
{
    class LoadDataEvent
    {
    }
}
