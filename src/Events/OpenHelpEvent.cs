namespace wellevia.Events
{
    class OpenHelpEvent
    {
        internal OpenHelpEvent(string section)
        {
            Section = section;
        }

        internal string Section { get; }
    }
}
