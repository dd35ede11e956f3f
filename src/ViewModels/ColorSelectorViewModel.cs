/*
 * Edits one of two stored colour settings, chosen by the UiColor passed in, through a working
 * SolidColorBrush. The constructor parses the stored string into that brush. The channel
 * properties and the hex text each replace the brush as a whole through CurrentColor, which
 * notifies every derived property. OK writes the hex string back to settings, publishes events so
 * the accent colour and the notify icon update, and then closes the modal. Cancel only closes the
 * modal, so the settings keep their earlier value.
 */
using System;
using System.Windows.Input;
using System.Windows.Media;

using wellevia.Common;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Services;

namespace wellevia.ViewModels;

/// <summary>
/// Modal dialog for editing the accent colour or the general colour; nothing is saved until OK is pressed.
/// </summary>
internal class ColorSelectorViewModel : ObservableObject
{
    private readonly IEventAggregator _eventAggregator;
    private readonly IDataService _dataService;
    private RelayCommand _okCommand;
    private RelayCommand _cancelCommand;
    /// <summary>
    /// Working colour. Every edit in this class assigns a new brush through CurrentColor instead of
    /// changing this one in place, so the setter's notifications always fire.
    /// </summary>
    private SolidColorBrush _currentColor;
    private readonly UiColor _uiColor;

    internal ColorSelectorViewModel(IEventAggregator eventAggregator, IDataService dataService, UiColor uiColor = UiColor.AccentColor)
    {
        _eventAggregator = eventAggregator;
        _dataService = dataService;
        _uiColor = uiColor;

        // Any value other than UiColor.Color, including the default, edits the accent colour.
        var currentColor = _uiColor == UiColor.Color ? _dataService.Data.Settings.Color : _dataService.Data.Settings.AccentColor;

        Header = TranslationService.GetValue(nameof(Localization.strings.AccentColor)).Replace("_", "");
        CurrentColor = (SolidColorBrush)new BrushConverter().ConvertFromInvariantString(currentColor);
    }

    public string Header { get; set; }

    public ICommand OkCommand => _okCommand ?? (_okCommand = new RelayCommand(ExecuteOkCommand));
    public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new RelayCommand(ExecuteCancelCommand));

    public SolidColorBrush CurrentColor
    {
        get => _currentColor;
        set
        {
            _currentColor = value;
            // Raising all six names keeps the sliders and the hex box in step whichever one
            // changed. For example, setting R to 255 also updates CurrentColorHex.
            OnPropertyChanged(nameof(CurrentColor));
            OnPropertyChanged(nameof(CurrentColorHex));
            OnPropertyChanged(nameof(R));
            OnPropertyChanged(nameof(G));
            OnPropertyChanged(nameof(B));
            OnPropertyChanged(nameof(A));
        }
    }

    public byte R
    {
        get => _currentColor.Color.R;
        // Copies G, B and A from the current colour and replaces only R. For example, #FF102030
        // with R set to 0xAA becomes #FFAA2030.
        set => CurrentColor = new SolidColorBrush(new Color { R = value, G = _currentColor.Color.G, B = _currentColor.Color.B, A = _currentColor.Color.A });
    }

    public byte G
    {
        get => _currentColor.Color.G;
        set => CurrentColor = new SolidColorBrush(new Color { R = _currentColor.Color.R, G = value, B = _currentColor.Color.B, A = _currentColor.Color.A });
    }

    public byte B
    {
        get => _currentColor.Color.B;
        set => CurrentColor = new SolidColorBrush(new Color { R = _currentColor.Color.R, G = _currentColor.Color.G, B = value, A = _currentColor.Color.A });
    }

    public byte A
    {
        get => _currentColor.Color.A;
        set => CurrentColor = new SolidColorBrush(new Color { R = _currentColor.Color.R, G = _currentColor.Color.G, B = _currentColor.Color.B, A = value });
    }

    public string CurrentColorHex
    {
        // Color.ToString yields #AARRGGBB text, so opaque red reads "#FFFF0000". OK stores this
        // same form.
        get => CurrentColor.ToString();
        set
        {
            try
            {
                // Text that does not parse throws and is swallowed below, keeping the previous
                // colour; partial text typed into the box does this. A parsed brush that is not a
                // SolidColorBrush is also ignored.
                if (new BrushConverter().ConvertFromInvariantString(value) is SolidColorBrush color)
                {
                    CurrentColor = color;
                }
            }
            catch { /* Ignore */ }
        }
    }

    private void ExecuteOkCommand()
    {
        if (_uiColor == UiColor.Color)
        {
            _dataService.Data.Settings.Color = CurrentColorHex;
        }
        else
        {
            _dataService.Data.Settings.AccentColor = CurrentColorHex;
        }
        // Both branches publish the stored accent value here, so listeners receive the accent
        // colour even when the general colour was the one edited.
        _eventAggregator.Publish(new AccentColorChanged(_dataService.Data.Settings.AccentColor));
        // ConfigViewModel reacts to this by re-raising IconSource, which rebuilds the window icon
        // from the accent colour.
        _eventAggregator.Publish(new UpdateNotifyIconEvent());
        // OK passes false here, as Cancel does.
        _eventAggregator.Publish(new ModalCloseEvent(this, false));
    }

    private void ExecuteCancelCommand()
    {
        _eventAggregator.Publish(new ModalCloseEvent(this, false));
    }
}
