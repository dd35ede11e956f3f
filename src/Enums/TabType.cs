namespace wellevia.Enums
{
    public enum TabType
    {
        Shortcuts,
        Settings,
        Updates,
        About
    }
}
