namespace wellevia.Events
{
    class CloseNotifyIconEvent
    {
    }
}
