using wellevia.Enums;

namespace wellevia.Events
{
    class ThemeChanged
    {
        internal ThemeChanged(bool isDarkMode)
        {
            IsDarkMode = isDarkMode;
        }

        internal ThemeChanged(int theme) : this(theme == (int)Theme.Dark)
        {
        }

        internal bool IsDarkMode { get; }
    }
}
