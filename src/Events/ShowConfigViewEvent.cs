namespace wellevia.Events
{
    class ShowConfigViewEvent
    {
    }
}
