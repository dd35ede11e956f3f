using wellevia.Enums;

namespace wellevia.Events
{
    class TabChangedEvent
    {
        internal TabChangedEvent(TabType tabType)
        {
            TabType = tabType;
        }

        internal TabType TabType { get; }
    }
}
