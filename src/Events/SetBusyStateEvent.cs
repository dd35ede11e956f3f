namespace wellevia.Events
{
    class SetBusyStateEvent
    {
        internal SetBusyStateEvent(bool isBusy)
        {
            IsBusy = isBusy;
        }

        internal bool IsBusy { get; }
    }
}
