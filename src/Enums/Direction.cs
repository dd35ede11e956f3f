namespace wellevia.Enums
{
    public enum Direction
    {
        Up,
        Down,
        Left,
        Right
    }
}
