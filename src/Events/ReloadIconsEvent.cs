namespace wellevia.Events
{
    class ReloadIconsEvent
    {
    }
}
