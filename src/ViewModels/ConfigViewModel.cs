/*
 * Drives the configuration window. It holds a fixed tab list, one lazily created child view model
 * per tab shown through CurrentView, and a single modal slot that aggregator events fill and
 * clear. The constructor subscribes four handlers and keeps their tokens so Unsubscribe can
 * release them; it may also open a new-version message at once. When a modal closes, the handler
 * refreshes the About or Settings tab if one is showing; otherwise it runs the import or export
 * chosen in a SelectionViewModel. Tab switches and modal removal are deferred by short delays that
 * run on the UI synchronization context.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;

using wellevia.Common;
using wellevia.Data;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Logging;
using wellevia.Services;

namespace wellevia.ViewModels;

internal class ConfigViewModel : ObservableObject, IViewModel
{
    private readonly ILogger _log;
    private readonly IEventAggregator _eventAggregator;
    private readonly IDataService _dataService;
    private readonly IDialogService _dialogService;
    private readonly IHotKeysService _hotKeysService;
    private readonly IUtilsService _utilsService;
    private readonly IImageService _imageService;
    private readonly IRsaService _rsaService;
    private readonly IUpdateService _updateService;

    private Collection<TabData> _tabs;
    private TabData _selectedTab;
    private RelayCommand _openDataFolderCommand;
    private RelayCommand _switchThemeCommand;
    private ShortcutsViewModel _shortcutsViewModel;
    private SettingsViewModel _settingsViewModel;
    private UpdatesViewModel _updatesViewModel;
    private AboutViewModel _aboutViewModel;
    private object _currentView;
    private bool _isModalDisplayed;
    private object _modal;
    private bool _contentTransition;
    /// <summary>
    /// Tokens returned by Subscribe; Unsubscribe hands each one back to the aggregator.
    /// </summary>
    private List<Guid> _subscribers = [];
    /// <summary>
    /// Full path to explorer.exe in the Windows folder. The open-data-folder command uses it to
    /// show the config file selected.
    /// </summary>
    private readonly string _explorerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");

    internal ConfigViewModel(ILogger log, IEventAggregator eventAggregator, IDataService dataService, IDialogService dialogService, IHotKeysService hotKeysService, IUtilsService utilsService, IImageService imageService, IRsaService rsaService, IUpdateService updateService)
    {
        _log = log;
        _eventAggregator = eventAggregator;
        _dataService = dataService;
        _dialogService = dialogService;
        _hotKeysService = hotKeysService;
        _utilsService = utilsService;
        _imageService = imageService;
        _rsaService = rsaService;
        _updateService = updateService;

        _subscribers.Add(_eventAggregator.Subscribe<TabChangedEvent>(OnTabChangedEvent));
        _subscribers.Add(_eventAggregator.Subscribe<ModalOpenEvent>(OnModalOpenEvent));
        _subscribers.Add(_eventAggregator.Subscribe<ModalCloseEvent>(OnModalCloseEvent));
        _subscribers.Add(_eventAggregator.Subscribe<UpdateNotifyIconEvent>(OnUpdateNotifyIconEvent));

        // The handlers are already subscribed at this point, so this instance's OnModalOpenEvent
        // receives the message. The service flag is cleared first, so the notice appears once and
        // not again for a later ConfigViewModel.
        if (_dataService.Data.Settings.CheckUpdates && _updateService.NewVersionAvailable)
        {
            _updateService.NewVersionAvailable = false;
            _eventAggregator.Publish(new ModalOpenEvent(new MessageViewModel(_eventAggregator, TranslationService.GetValue(nameof(Localization.strings.NewVersionAvailable)), TranslationService.GetValue(nameof(Localization.strings.NewVersionAvailableMessage)))));
        }
    }

    ~ConfigViewModel()
    {

    }

    public IDataService DataService => _dataService;

    /// <summary>
    /// Built on first access. Shortcuts starts selected, and the order here is the tab order.
    /// </summary>
    public Collection<TabData> Tabs => _tabs ?? (_tabs = [
        new TabData(TabType.Shortcuts, "#page=9") { IsSelected = true },
        new TabData(TabType.Settings, "#page=16"),
        new TabData(TabType.Updates, "#page=22"),
        new TabData(TabType.About, "#page=23")
    ]);

    public TabData SelectedTab
    {
        get => _selectedTab;
        set
        {
            _selectedTab = value;
            OnPropertyChanged(nameof(SelectedTab));

            // The value must not be null because its Type is read at once. Each child view model
            // is created on its first visit and then reused, so its state survives tab switches.
            switch (_selectedTab.Type)
            {
                case TabType.Shortcuts:
                    _shortcutsViewModel ??= new ShortcutsViewModel(_eventAggregator, _dataService, _dialogService, _imageService);
                    CurrentView = _shortcutsViewModel;
                    break;

                case TabType.Settings:
                    _settingsViewModel ??= new SettingsViewModel(_log, _eventAggregator, _dataService, _hotKeysService, _utilsService, _rsaService, _updateService);
                    CurrentView = _settingsViewModel;
                    break;

                case TabType.Updates:
                    _updatesViewModel ??= new UpdatesViewModel(_log, _eventAggregator, _dataService, _utilsService, _updateService);
                    CurrentView = _updatesViewModel;
                    break;

                case TabType.About:
                    _aboutViewModel ??= new AboutViewModel(_eventAggregator, _dataService, _hotKeysService, _rsaService, _utilsService, _updateService);
                    CurrentView = _aboutViewModel;
                    break;
            }
        }
    }

    public object CurrentView
    {
        get => _currentView;
        set
        {
            // The first view appears immediately. Later views replace the current one after 200
            // ms, with ContentTransition true during the wait.
            if (_currentView == null)
            {
                _currentView = value;
                OnPropertyChanged(nameof(CurrentView));
            }
            else
            {
                ContentTransition = true;

                // FromCurrentSynchronizationContext needs a synchronization context, so this
                // setter must run on the UI thread. The continuation then raises the change
                // notifications on that same thread.
                Task.Delay(200).ContinueWith(t =>
                {
                    _currentView = value;
                    OnPropertyChanged(nameof(CurrentView));

                    ContentTransition = false;
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }

        }
    }

    public bool ContentTransition
    {
        get => _contentTransition;
        set
        {
            _contentTransition = value;
            OnPropertyChanged(nameof(ContentTransition));
        }
    }

    public bool IsModalDisplayed
    {
        get => _isModalDisplayed;
        set
        {
            _isModalDisplayed = value;
            OnPropertyChanged(nameof(IsModalDisplayed));
            OnPropertyChanged(nameof(IsNotModalDisplayed));
        }
    }

    /// <summary>
    /// Inverse of IsModalDisplayed for bindings; the IsModalDisplayed setter raises both names
    /// together.
    /// </summary>
    public bool IsNotModalDisplayed => !_isModalDisplayed;

    public object Modal
    {
        get => _modal;
        set
        {
            _modal = value;
            OnPropertyChanged(nameof(Modal));
        }
    }

    /// <summary>
    /// Rebuilt from the accent colour on every read, so raising IconSource is enough to refresh the
    /// icon.
    /// </summary>
    public ImageSource IconSource => _imageService.GetWindowIcon(_dataService.Data.Settings.AccentColor);

    public ICommand OpenDataFolderCommand => _openDataFolderCommand ?? (_openDataFolderCommand = new RelayCommand(ExecuteOpenDataFolderCommand));
    public ICommand SwitchThemeCommand => _switchThemeCommand ?? (_switchThemeCommand = new RelayCommand(ExecuteSwitchThemeCommand));

    /// <summary>
    /// Must run before this view model is dropped, or all four handlers stay subscribed to the
    /// aggregator.
    /// </summary>
    public void Unsubscribe()
    {
        foreach (var item in _subscribers)
        {
            _eventAggregator.Unsubscribe(item);
        }
    }

    private void OnTabChangedEvent(TabChangedEvent e)
    {
        // An event for a tab type missing from Tabs is ignored.
        var tabData = Tabs.FirstOrDefault(x => x.Type == e.TabType);

        if (tabData != null)
        {
            tabData.IsSelected = true;
        }
    }

    private void OnModalOpenEvent(ModalOpenEvent e)
    {
        IsModalDisplayed = true;
        // A second open event replaces the modal shown without sending a close for the first one.
        Modal = e.ViewModel;
    }

    private void OnModalCloseEvent(ModalCloseEvent e)
    {
        IsModalDisplayed = false;

        // The switch looks at the tab showing, not at the modal that closed. With About or
        // Settings showing, only Refresh runs, and a SelectionViewModel closing then starts no
        // import or export.
        switch (CurrentView)
        {
            case AboutViewModel:
                _aboutViewModel.Refresh();
                break;

            case SettingsViewModel:
                _settingsViewModel.Refresh();
                break;

            default:
                if (e.ViewModel is SelectionViewModel selectionVM)
                {
                    // An action that matches no case leaves both flags false, and nothing further
                    // happens.
                    var fileFilter = string.Empty;
                    var exportShortcut = false;
                    var importShortcut = false;

                    switch (selectionVM.UserSelectedAction)
                    {
                        case SelectionType.ExportXml:
                            fileFilter = "XML|*.xml";
                            exportShortcut = true;
                            break;

                        case SelectionType.ExportHtml:
                            fileFilter = "HTML|*.html";
                            exportShortcut = true;
                            break;

                        case SelectionType.ImportXml:
                            fileFilter = "XML|*.xml";
                            importShortcut = true;
                            break;

                        case SelectionType.ImportCfg:
                            fileFilter = "CFG|*.cfg";
                            importShortcut = true;
                            break;

                        case SelectionType.ImportHtml:
                            fileFilter = "HTML|*.html";
                            importShortcut = true;
                            break;
                    }

                    if (exportShortcut)
                    {
                        // The default name is the first selected shortcut's name, or the localized
                        // word for shortcuts when none is selected, followed by " - " and the
                        // Windows user name.
                        var fileName = selectionVM.SelectedShortcuts.Any() ? $"{selectionVM.SelectedShortcuts.FirstOrDefault().Name} - {Environment.UserName}" : $"{TranslationService.GetValue(nameof(Localization.strings.Shortcuts))} - {Environment.UserName}";
                        var userFileName = _dialogService.SaveFileLocation(fileFilter, TranslationService.GetValue(nameof(Localization.strings.ExportTitle)), fileName);

                        // A null location skips the export.
                        if (userFileName != null)
                        {
                            _dataService.ExportData(userFileName, selectionVM.SelectedShortcuts);
                        }
                    }
                    else if (importShortcut)
                    {
                        var fileName = _dialogService.BrowseForFile(fileFilter, TranslationService.GetValue(nameof(Localization.strings.ImportTitle)), Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));

                        // Icons are reloaded only when ImportData returns true.
                        if (fileName != null && _dataService.ImportData(fileName, selectionVM.SelectedShortcuts))
                        {
                            _eventAggregator.Publish(new ReloadIconsEvent());
                        }
                    }
                }
                break;
        }

        // Modal is cleared 300 ms after IsModalDisplayed goes false so its content stays visible
        // while the overlay hides, on this (UI) thread, unless another modal has opened since.
        Task.Delay(300).ContinueWith(x =>
        {
            if (!IsModalDisplayed)
            {
                Modal = null;
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void OnUpdateNotifyIconEvent(UpdateNotifyIconEvent e)
    {
        OnPropertyChanged(nameof(IconSource));
    }

    private void ExecuteOpenDataFolderCommand()
    {
        // If the config file exists, Explorer opens its folder with the file selected; the quotes
        // keep a path containing spaces intact. Otherwise the app's current folder opens as a
        // Folder shortcut.
        if (File.Exists(_dataService.ConfigFilePath))
        {
            _eventAggregator.Publish(new ExecuteShortcutEvent(new Shortcut
            {
                Path = _explorerPath,
                ExpandedPath = _explorerPath,
                Type = ShortcutType.Executable,
                Parameters = $"/select, \"{_dataService.ConfigFilePath}\""
            }));
        }
        else
        {
            _eventAggregator.Publish(new ExecuteShortcutEvent(new Shortcut
            {
                Path = _utilsService.CurrentFolder,
                ExpandedPath = _utilsService.CurrentFolder,
                Type = ShortcutType.Folder
            }));
        }
    }

    private void ExecuteSwitchThemeCommand()
    {
        // Flips the flag in the loaded settings and broadcasts the new value; nothing is saved
        // here.
        DataService.Data.Settings.DarkMode = !DataService.Data.Settings.DarkMode;
        _eventAggregator.Publish(new ThemeChanged(DataService.Data.Settings.DarkMode));
    }
}
