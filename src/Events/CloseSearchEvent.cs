namespace wellevia.Events
{
    class CloseSearchEvent
    {
    }
}
