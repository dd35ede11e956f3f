namespace wellevia.Events
{
    class ProcessArgsEvent
    {
        internal ProcessArgsEvent(string[] args)
        {
            Args = args;
        }

        internal string[] Args { get; }
    }
}
