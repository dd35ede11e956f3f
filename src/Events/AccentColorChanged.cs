namespace wellevia.Events
{
    class AccentColorChanged
    {
        internal AccentColorChanged(string hexColor)
        {
            HexColor = hexColor;
        }

        internal string HexColor { get; }
    }
}
