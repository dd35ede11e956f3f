/*
 * Backs the About tab. It exposes the version string and the license details, which are read from
 * the RSA and utility services each time they are accessed. A single command routes the view's
 * string-tagged actions. Refresh re-raises change notifications for the license properties,
 * because a license change made in the LicenseViewModel modal is not otherwise announced;
 * ConfigViewModel calls Refresh when a modal closes while this tab is showing.
 */
using System;
using System.Windows.Input;

using wellevia.Common;
using wellevia.Events;
using wellevia.Interfaces;

namespace wellevia.ViewModels;

internal class AboutViewModel : ObservableObject
{
    private readonly IEventAggregator _eventAggregator;
    private readonly IDataService _dataService;
    private readonly IHotKeysService _hotKeysService;
    private readonly IRsaService _rsaService;
    private readonly IUtilsService _utilsService;
    private readonly IUpdateService _updateService;
    private RelayCommand<string> _actionCommand;
    /// <summary>
    /// Counts "EasterEgg" clicks and goes back to zero when it reaches 8.
    /// </summary>
    private int _carClickCount;
    /// <summary>
    /// When true, LicenseOwner shows the license email; when false, it shows the user name.
    /// </summary>
    private bool _toggleOwner;
    private string _easterEggUrl = "https://www.youtube.com/results?search_query=Paul+Hardcastle+Loving+You";

    internal AboutViewModel(IEventAggregator eventAggregator, IDataService dataService, IHotKeysService hotKeysService, IRsaService rsaService, IUtilsService utilsService, IUpdateService updateService)
    {
        _eventAggregator = eventAggregator;
        _dataService = dataService;
        _hotKeysService = hotKeysService;
        _rsaService = rsaService;
        _utilsService = utilsService;
        _updateService = updateService;
    }

    public string Version => $"Wellevia Run v.{_utilsService.CurrentVersion} ({_utilsService.CurrentProductCode})";

    public string LicenseOwner => _toggleOwner ? _rsaService.LicenseData?.Email : _rsaService.LicenseData?.UserName;

    public string LicenseEndDate => _rsaService.LicenseData?.EndDate.ToString("yyyy-MM-dd");

    public bool IsLicensed => _rsaService.IsLicensed;

    /// <summary>
    /// True when the end date is 14 or fewer whole days away, including dates already past, which
    /// give a negative difference. Days truncates, so 14 days and 23 hours still counts as 14.
    /// </summary>
    public bool IsNotifyPeriod => _rsaService.LicenseData != null && (_rsaService.LicenseData.EndDate - DateTime.Now).Days <= 14;

    public ICommand ActionCommand => _actionCommand ?? (_actionCommand = new RelayCommand<string>(ExecuteActionCommand));

    public void Refresh()
    {
        OnPropertyChanged(nameof(IsLicensed));
        OnPropertyChanged(nameof(IsNotifyPeriod));
        OnPropertyChanged(nameof(LicenseOwner));
        OnPropertyChanged(nameof(LicenseEndDate));
    }

    private void ExecuteActionCommand(string parameter)
    {
        switch (parameter)
        {
            case "EasterEgg":
                _carClickCount++;

                // The eighth click runs the action and resets the count, so the sixteenth click
                // runs it again.
                if (_carClickCount == 8)
                {
                    _carClickCount = 0;
                    _utilsService.Execute(_easterEggUrl);
                }
                break;

            case "ToggleOwner":
                _toggleOwner = !_toggleOwner;
                OnPropertyChanged(nameof(LicenseOwner));
                break;

            case "SetLicense":
                _eventAggregator.Publish(new ModalOpenEvent(new LicenseViewModel(_eventAggregator, _dataService, _hotKeysService, _rsaService, _utilsService, _updateService)));
                break;

            // Any other parameter goes straight to Execute unchanged.
            default:
                _utilsService.Execute(parameter);
                break;
        }
    }
}
