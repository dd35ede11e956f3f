namespace wellevia.Events
{
    class UpdateJumpListEvent
    {
    }
}
