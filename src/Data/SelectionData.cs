using wellevia.Enums;

namespace wellevia.Data
{
    public class SelectionData
    {
        public SelectionData(SelectionType type, string text)
        {
            Type = type;
            Text = text;
        }

        public SelectionType Type { get; }
        public string Text { get; }
    }
}
