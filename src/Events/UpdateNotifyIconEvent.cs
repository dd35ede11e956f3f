namespace wellevia.Events
{
    class UpdateNotifyIconEvent
    {
    }
}
