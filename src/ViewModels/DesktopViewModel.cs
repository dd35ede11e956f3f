/*
 * Backs the desktop surface. It registers the four configured global hot keys at construction and
 * turns hot-key presses and menu actions into aggregator events. Launching a shortcut, showing a
 * file in Explorer, opening the Open With dialog and launching a shortcut's children all publish
 * ExecuteShortcutEvent. The Explorer and Open With actions wrap a synthetic Executable shortcut
 * around explorer.exe or rundll32.exe. Restart and Exit publish SaveDataEvent before restarting or
 * closing.
 */
using System;
using System.IO;
using System.Windows.Input;

using wellevia.Common;
using wellevia.Data;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Interfaces;

namespace wellevia.ViewModels;

internal class DesktopViewModel : ObservableObject
{
    private readonly IEventAggregator _eventAggregator;
    private readonly IDataService _dataService;
    private readonly IHotKeysService _hotKeysService;
    private readonly IUtilsService _utilsService;
    private RelayCommand<string> _actionCommand;
    private RelayCommand<Shortcut> _shortcutCommand;
    private RelayCommand<Shortcut> _openFolderCommand;
    private RelayCommand<Shortcut> _openWithCommand;
    private RelayCommand<Shortcut> _openContainedCommand;

    internal DesktopViewModel(IEventAggregator eventAggregator, IDataService dataService, IHotKeysService hotKeysService, IUtilsService utilsService)
    {
        _eventAggregator = eventAggregator;
        _dataService = dataService;
        _hotKeysService = hotKeysService;
        _utilsService = utilsService;

        // Each key is registered as its settings string. HotKeyPressed reports a press as that
        // string, and the handler compares it with the current settings.
        _hotKeysService.Register(_dataService.Data.Settings.HotKeyConfig);
        _hotKeysService.Register(_dataService.Data.Settings.HotKeyDesktop);
        _hotKeysService.Register(_dataService.Data.Settings.HotKeyTopMost);
        _hotKeysService.Register(_dataService.Data.Settings.HotKeySearch);
        _hotKeysService.HotKeyPressed += HotKeysService_HotKeyPressed;
    }
    public IDataService DataService => _dataService;

    public ICommand ActionCommand => _actionCommand ?? (_actionCommand = new RelayCommand<string>(ExecuteActionCommand));
    public ICommand ShortcutCommand => _shortcutCommand ?? (_shortcutCommand = new RelayCommand<Shortcut>(ExecuteShortcutCommand));
    public ICommand OpenFolderCommand => _openFolderCommand ?? (_openFolderCommand = new RelayCommand<Shortcut>(ExecuteOpenFolderCommand));
    public ICommand OpenWithCommand => _openWithCommand ?? (_openWithCommand = new RelayCommand<Shortcut>(ExecuteOpenWithCommand));
    public ICommand OpenContainedCommand => _openContainedCommand ?? (_openContainedCommand = new RelayCommand<Shortcut>(ExecuteOpenContainedCommand));

    private void ExecuteActionCommand(string parameter)
    {
        switch (parameter)
        {
            case "Configure":
                _eventAggregator.Publish(new ShowConfigViewEvent());
                break;

            case "Restart":
                _eventAggregator.Publish(new SaveDataEvent());
                _utilsService.Restart(1, string.Empty);
                break;

            case "Exit":
                _eventAggregator.Publish(new SaveDataEvent());
                // Exit closes nothing itself; the handler of CloseDesktopViewEvent does that after
                // the save request.
                _eventAggregator.Publish(new CloseDesktopViewEvent());
                break;
        }
    }

    private void ExecuteShortcutCommand(Shortcut shortcut)
    {
        _eventAggregator.Publish(new ExecuteShortcutEvent(shortcut));
    }

    private void ExecuteOpenFolderCommand(Shortcut shortcut)
    {
        // Same Explorer "/select," technique as the config window: the shortcut's folder opens
        // with the item highlighted, and the quotes keep a path containing spaces intact.
        var explorerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
        _eventAggregator.Publish(new ExecuteShortcutEvent(new Shortcut
        {
            Path = explorerPath,
            ExpandedPath = explorerPath,
            Type = ShortcutType.Executable,
            Parameters = $"/select, \"{shortcut.ExpandedPath}\""
        }));
    }

    private void ExecuteOpenWithCommand(Shortcut shortcut)
    {
        // rundll32 invokes shell32's OpenAs_RunDLL entry, which shows the Windows Open With dialog
        // for the given path.
        var rundll32Path = Path.Combine(Environment.SystemDirectory, "rundll32.exe");
        _eventAggregator.Publish(new ExecuteShortcutEvent(new Shortcut
        {
            Path = rundll32Path,
            ExpandedPath = rundll32Path,
            Type = ShortcutType.Executable,
            Parameters = $"{Path.Combine(Environment.SystemDirectory, "shell32.dll")},OpenAs_RunDLL {shortcut.ExpandedPath}"
        }));
    }

    private void ExecuteOpenContainedCommand(Shortcut shortcut)
    {
        // Children are published one at a time in order. A null child list, or an exception
        // partway through, silently skips the rest.
        try
        {
            foreach (var item in shortcut.Shortcuts)
            {
                _eventAggregator.Publish(new ExecuteShortcutEvent(item));
            }
        }
        catch { /* Ignore */ }
    }

    private void HotKeysService_HotKeyPressed(object sender, string e)
    {
        // These are independent checks, so a key string equal to several settings triggers every
        // matching action.
        if (e == _dataService.Data.Settings.HotKeyConfig)
        {
            _eventAggregator.Publish(new ShowConfigViewEvent());
        }

        if (e == _dataService.Data.Settings.HotKeyDesktop)
        {
            _eventAggregator.Publish(new OpenContextMenuEvent(false));
        }

        if (e == _dataService.Data.Settings.HotKeyTopMost)
        {
            _dataService.Data.Settings.AlwaysOnTop = !_dataService.Data.Settings.AlwaysOnTop;

            // Switching AlwaysOnTop off also sends the window to the background; switching it on
            // only sets the flag here.
            if (!_dataService.Data.Settings.AlwaysOnTop)
            {
                _eventAggregator.Publish(new SendWindowToBackgroundEvent());
            }
        }

        if (e == _dataService.Data.Settings.HotKeySearch)
        {
            _eventAggregator.Publish(new OpenSearchEvent());
        }
    }
}
