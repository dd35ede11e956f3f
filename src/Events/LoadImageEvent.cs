using wellevia.Data;

namespace wellevia.Events
{
    class LoadImageEvent
    {
        internal LoadImageEvent(Shortcut shortcut, bool loadSubLevels = true)
        {
            Shortcut = shortcut;
            LoadSubLevels = loadSubLevels;
        }

        internal Shortcut Shortcut { get; }
        internal bool LoadSubLevels { get; }
    }
}
