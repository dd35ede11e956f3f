namespace wellevia.Events
{
    class ShowDesktopError
    {
        internal ShowDesktopError(string error)
        {
            Error = error;
        }

        internal string Error { get; }
    }
}
