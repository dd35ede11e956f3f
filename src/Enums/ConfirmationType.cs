namespace wellevia.Enums
{
    public enum ConfirmationType
    {
        DeleteShortcut
    }
}
