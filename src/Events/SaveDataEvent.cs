namespace wellevia.Events
{
    class SaveDataEvent
    {
    }
}
