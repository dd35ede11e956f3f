using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using wellevia.Common;
using wellevia.Data;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Logging;
using wellevia.Services;

namespace wellevia.ViewModels
{
    /// <summary>
    /// View model for the Updates tab: lists the files the update server offers and downloads the
    /// selected ones.
    /// </summary>
    internal class UpdatesViewModel : ObservableObject
    {
        private readonly ILogger _log;
        private readonly IEventAggregator _eventAggregator;
        private readonly IUtilsService _utilsService;
        private readonly IUpdateService _updateService;
        private IEnumerable<Item> _items = [];
        private RelayCommand _checkForUpdatesCommand;
        private RelayCommand _downloadSelectedFilesCommand;

        //constructor
        #region Constructor

        internal UpdatesViewModel(ILogger log, IEventAggregator eventAggregator, IDataService dataService, IUtilsService utilsService, IUpdateService updateService)
        {
            _log = log;
            _eventAggregator = eventAggregator;
            _utilsService = utilsService;
            _updateService = updateService;
        }

        #endregion

        //properties
        #region Properties

        /// <summary>
        /// Replaced by each check; UpdateService has already selected the files newer than the local ones.
        /// </summary>
        public IEnumerable<Item> Items
        {
            get => _items;
            private set
            {
                _items = value;
                OnPropertyChanged(nameof(Items));
            }
        }

        public ICommand CheckForUpdatesCommand => _checkForUpdatesCommand ??= new RelayCommand(ExecuteCheckForUpdatesCommand);

        public ICommand DownloadSelectedFilesCommand => _downloadSelectedFilesCommand ??= new RelayCommand(ExecuteDownloadSelectedFilesCommand, () => Items.Any(x => x.IsSelected));

        #endregion

        //private methods
        #region Private

        /// <summary>
        /// A failed check is reported by UpdateService itself as a message modal and gives no items.
        /// </summary>
        private async void ExecuteCheckForUpdatesCommand()
        {
            _eventAggregator.Publish(new SetBusyStateEvent(true));
            Items = await _updateService.CheckForUpdates();
            _eventAggregator.Publish(new SetBusyStateEvent(false));
        }

        /// <summary>
        /// A new executable needs a restart, which reopens this tab; otherwise the check runs again so
        /// the list shows the new local versions.
        /// </summary>
        private async void ExecuteDownloadSelectedFilesCommand()
        {
            _eventAggregator.Publish(new SetBusyStateEvent(true));

            try
            {
                if (await _updateService.DownloadUpdates(Items.Where(x => x.IsSelected).ToList()))
                {
                    _utilsService.Restart(1, "-updates");
                }
                else
                {
                    Items = await _updateService.CheckForUpdates();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Could not download the selected files.", ex);
                _eventAggregator.Publish(new ModalOpenEvent(new MessageViewModel(_eventAggregator, TranslationService.GetValue("Error"), ex.Message)));
            }

            _eventAggregator.Publish(new SetBusyStateEvent(false));
        }

        #endregion
    }
}
