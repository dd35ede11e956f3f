/*
 * Yes/No modal whose header and message depend on the ConfirmationType. It closes itself by
 * publishing ModalCloseEvent with true for Yes and false for No. Only DeleteShortcut has text; any
 * other type shows empty strings.
 */
using System.Windows.Input;

using wellevia.Common;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Services;

namespace wellevia.ViewModels;

internal class ConfirmationViewModel
{
    private readonly IEventAggregator _eventAggregator;
    private readonly IDataService _dataService;
    private readonly ConfirmationType _confirmationType;

    internal ConfirmationViewModel(IEventAggregator eventAggregator, IDataService dataService, ConfirmationType confirmationType)
    {
        _eventAggregator = eventAggregator;
        _dataService = dataService;
        _confirmationType = confirmationType;
    }

    public string Header => _confirmationType switch
    {
        ConfirmationType.DeleteShortcut => TranslationService.GetValue(nameof(Localization.strings.Confirmation)),
        _ => string.Empty
    };

    public string Message => _confirmationType switch
    {
        ConfirmationType.DeleteShortcut => TranslationService.GetValue(nameof(Localization.strings.RemoveShortcutMessage)),
        _ => string.Empty
    };

    public bool DoNotShowAgain { get; set; }

    /// <summary>
    /// A new RelayCommand is built on every read of these properties.
    /// </summary>
    public ICommand YesCommand => new RelayCommand(ExecuteYesCommand);
    public ICommand NoCommand => new RelayCommand(ExecuteNoCommand);

    private void ExecuteYesCommand()
    {
        // The checkbox takes effect only on Yes. After No, ConfirmDeletion keeps its value, so the
        // next deletion still asks.
        if (DoNotShowAgain)
        {
            _dataService.Data.Settings.ConfirmDeletion = false;
        }

        _eventAggregator.Publish(new ModalCloseEvent(this, true));
    }

    private void ExecuteNoCommand()
    {
        _eventAggregator.Publish(new ModalCloseEvent(this, false));
    }
}
