/*
 * Two enumerations: a light or dark theme, and a UI color kind.
 */
namespace wellevia.Enums
{
    public enum Theme
    {
        Light,
        Dark
    }

    public enum UiColor
    {
        AccentColor,
        Color
    }
}
