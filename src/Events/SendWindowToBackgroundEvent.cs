namespace wellevia.Events
{
    class SendWindowToBackgroundEvent
    {
    }
}
