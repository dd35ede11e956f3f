using System.Collections.ObjectModel;
using wellevia.Common;
using wellevia.Data;
using wellevia.Interfaces;

namespace wellevia.ViewModels
{
    internal class ShortcutsViewModel : ObservableObject
    {
        internal ShortcutsViewModel(IEventAggregator eventAggregator, IDataService dataService, IDialogService dialogService, IImageService imageService)
        {
            EventAggregator = eventAggregator;
            DataService = dataService;
        }

        public IEventAggregator EventAggregator { get; }
        public IDataService DataService { get; }
        public ObservableCollection<Shortcut> SelectedNodes { get; } = new ObservableCollection<Shortcut>();
        public Shortcut SelectedShortcut { get; set; }
        public FindViewModel FindViewModel { get; }
    }
}
