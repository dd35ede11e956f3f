namespace wellevia.Events
{
    class ShowNotifyIconEvent
    {
    }
}
