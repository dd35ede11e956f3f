namespace wellevia.Events
{
    class CloseDesktopViewEvent
    {
    }
}
