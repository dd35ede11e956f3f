namespace wellevia.Events
{
    class OpenContextMenuEvent
    {
        internal OpenContextMenuEvent(bool isRightClick)
        {
            IsRightClick = isRightClick;
        }

        internal bool IsRightClick { get; }
    }
}
