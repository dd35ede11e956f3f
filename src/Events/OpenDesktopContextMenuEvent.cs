/*
 * Declares a class with no fields and a parameterless constructor that does nothing.
 */
namespace wellevia.Events
{
    class OpenDesktopContextMenuEvent
    {
        public OpenDesktopContextMenuEvent()
        {

        }
    }
}
