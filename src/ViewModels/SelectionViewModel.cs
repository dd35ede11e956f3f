/*
 * Presents a list of options for a set of shortcuts and records which one the user picks. The
 * options are copied into an ObservableCollection. Choosing one stores its SelectionType in
 * UserSelectedAction and publishes a close event for this modal.
 */
using System.Collections.Generic;
using System.Windows.Input;
using wellevia.Common;
using wellevia.Data;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Interfaces;
using System.Collections.ObjectModel;

namespace wellevia.ViewModels
{
    internal class SelectionViewModel : ObservableObject
    {
        private readonly IEventAggregator _eventAggregator;
        private RelayCommand<SelectionType> _selectionCommand;

        //constructor
        #region Constructor

        internal SelectionViewModel(IEventAggregator eventAggregator, IEnumerable<Shortcut> selectedShortcuts, List<SelectionData> availableOptions)
        {
            _eventAggregator = eventAggregator;
            SelectedShortcuts = selectedShortcuts;
            AvailableOptions = new ObservableCollection<SelectionData>(availableOptions);
        }

        #endregion

        public IEnumerable<Shortcut> SelectedShortcuts { get; }
        public ObservableCollection<SelectionData> AvailableOptions { get; }
        public SelectionType UserSelectedAction { get; set; }
        public ICommand SelectionCommand => _selectionCommand ??= new RelayCommand<SelectionType>(ExecuteSelectionCommand);

        //private methods
        #region Private

        private void ExecuteSelectionCommand(SelectionType selectionType)
        {
            // The choice is stored before the close event is published, so it is already set by
            // the time the modal closes.
            UserSelectedAction = selectionType;
            _eventAggregator.Publish(new ModalCloseEvent(this));
        }

        #endregion
    }
}
