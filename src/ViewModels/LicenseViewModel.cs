/*
 * Takes a pasted license text, checks it and stores it. Once LicenseText reaches 512 characters,
 * the setter starts Register. Register parses the text through the RSA service, asks the update
 * service whether registration is allowed, validates the text, saves it trimmed into the data and
 * closes the modal. ActionCommand handles the dialog buttons.
 */
using wellevia.Common;
using wellevia.Events;
using wellevia.Interfaces;
using System.Windows.Input;

namespace wellevia.ViewModels
{
    internal class LicenseViewModel : ObservableObject
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDataService _dataService;
        private readonly IHotKeysService _hotKeysService;
        private readonly IRsaService _rsaService;
        private readonly IUtilsService _utilsService;
        private readonly IUpdateService _updateService;

        private string _licenseText;
        private RelayCommand<string> _actionCommand;

        // constructor
        #region Constructor

        internal LicenseViewModel(IEventAggregator eventAggregator, IDataService dataService, IHotKeysService hotKeysService, IRsaService rsaService, IUtilsService utilsService, IUpdateService updateService)
        {
            _eventAggregator = eventAggregator;
            _dataService = dataService;
            _hotKeysService = hotKeysService;
            _rsaService = rsaService;
            _utilsService = utilsService;
            _updateService = updateService;
        }

        #endregion

        // properties
        #region Properties

        public string LicenseText
        {
            get => _licenseText;
            set
            {
                _licenseText = value;
                OnPropertyChanged(nameof(LicenseText));

                // Every change that leaves the text at 512 characters or more starts another
                // registration attempt; shorter text is only stored.
                if (_licenseText.Length >= 512)
                {
                    Register(LicenseText);
                }
            }
        }
        public ICommand ActionCommand => _actionCommand ??= new RelayCommand<string>(ExecuteActionCommand);
        #endregion

        // private methods
        #region Private
        private void ExecuteActionCommand(string parameter)
        {
            switch (parameter)
            {
                case "Ok":
                    // OK closes the dialog only once the RSA service reports a license; otherwise
                    // it does nothing.
                    if (_rsaService.IsLicensed)
                        _eventAggregator.Publish(new ModalCloseEvent(this));
                    break;
                case "Cancel":
                    _eventAggregator.Publish(new ModalCloseEvent(this));
                    break;
                default:
                    // Any other parameter is passed unchanged to the utilities service's Execute.
                    _utilsService.Execute(parameter);
                    break;
            }
        }

        /// <summary>
        /// Being async void, Register is not awaited, so the setter returns before the update
        /// service answers; a null parse result ends the attempt quietly.
        /// </summary>
        private async void Register(string licenseText)
        {
            var licenseData = _rsaService.GetLicenseData(licenseText);

            if (licenseData != null)
            {
                var canRegister = await _updateService.CanRegister(licenseData);

                if (canRegister && _rsaService.ValidateLicense(_licenseText))
                {
                    // The trimmed text is stored before SaveDataEvent is published, so the save
                    // includes it.
                    _dataService.Data.License = _licenseText.Trim();
                    _eventAggregator.Publish(new SaveDataEvent());
                    _eventAggregator.Publish(new ModalCloseEvent(this));
                }
            }
        }

        #endregion
    }
}
