namespace wellevia.Events
{
    class ReloadEvent
    {
    }
}
