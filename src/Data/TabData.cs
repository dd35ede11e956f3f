using wellevia.Common;
using wellevia.Enums;

namespace wellevia.Data
{
    public class TabData : ObservableObject
    {
        private bool _isSelected;

        public TabData(TabType type, string helpSection)
        {
            Type = type;
            HelpSection = helpSection;
        }

        public TabType Type { get; }
        public string HelpSection { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }
    }
}
