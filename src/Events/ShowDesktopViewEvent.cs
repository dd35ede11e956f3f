namespace wellevia.Events
{
    class ShowDesktopViewEvent
    {
    }
}
