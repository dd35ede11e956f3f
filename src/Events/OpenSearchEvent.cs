namespace wellevia.Events
{
    class OpenSearchEvent
    {
    }
}
