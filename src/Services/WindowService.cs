/*
 * Creates and manages the application's desktop, configuration and search windows in response to
 * aggregator events. Each window is built on the first request, reused while it is open and
 * forgotten when it closes, so the next request builds a new one. The configuration and search
 * windows restore their saved positions when their handle is created, and the configuration window
 * saves its bounds when closing. Restored and requested positions pass through RepositionWindow,
 * which keeps a window inside the virtual screen. Theme, accent colour and render mode go to
 * application-wide settings, and closing the desktop view releases services before the application
 * shuts down.
 */
using wellevia.Data;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Logging;
using wellevia.ViewModels;
using wellevia.Views;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace wellevia.Services
{
  internal class WindowService
  {
    #region Private Fields

    private readonly ILogger _log;
    private readonly IEventAggregator _eventAggregator;
    private readonly IDataService _dataService;
    private readonly IDialogService _dialogService;
    private readonly IHotKeysService _hotKeysService;
    private readonly IUtilsService _utilsService;
    private readonly IImageService _imageService;
    private readonly IUsbService _usbService;
    private readonly IRsaService _rsaService;
    private readonly IUpdateService _updateService;

    /// <summary>
    /// Null until the matching window is first shown; each Closed handler resets the config and
    /// search fields to null.
    /// </summary>
    private Window _desktopView;
    private Window _configView;
    private Window _searchView;
    private IViewModel _vmConfig;
    private IViewModel _vmSearch;

    /// <summary>
    /// Win32 calls on the handle from WindowInteropHelper, used by HideWindowFromAltTab and
    /// SendWindowBack.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(nint window, int index, int value);

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, Int32 X, Int32 Y, Int32 cx, Int32 cy, uint uFlags);

    /// <summary>
    /// True until the search window has been shown once; the fade-in runs only then, and Closed
    /// sets it back to true.
    /// </summary>
    private bool _firstLoad = true;

    #endregion Private Fields

    #region Internal Constructors

    internal WindowService(ILogger log, IEventAggregator eventAggregator, IDataService dataService, IDialogService dialogService, IHotKeysService hotKeysService, IUtilsService utilsService, IImageService imageService, IUsbService usbService, IRsaService rsaService, IUpdateService updateService)
    {
      _log = log;
      _eventAggregator = eventAggregator;
      _dataService = dataService;
      _dialogService = dialogService;
      _hotKeysService = hotKeysService;
      _utilsService = utilsService;
      _imageService = imageService;
      _usbService = usbService;
      _rsaService = rsaService;
      _updateService = updateService;

      _eventAggregator.Subscribe<ShowDesktopViewEvent>(OnShowDesktopViewEvent);
      _eventAggregator.Subscribe<CloseDesktopViewEvent>(OnCloseDesktopViewEvent);
      _eventAggregator.Subscribe<ShowConfigViewEvent>(OnShowConfigViewEvent);
      _eventAggregator.Subscribe<RepositionWindowEvent>(OnRepositionWindowEvent);
      _eventAggregator.Subscribe<SendWindowToBackgroundEvent>(OnSendWindowToBackgroundEvent);
      _eventAggregator.Subscribe<AccentColorChanged>(OnAccentColorChanged);
      _eventAggregator.Subscribe<ThemeChanged>(OnThemeChanged);
      _eventAggregator.Subscribe<SetRenderingModeEvent>(OnSetRenderingModeEvent);

      _eventAggregator.Subscribe<OpenSearchEvent>(OnOpenSearchEvent);
      _eventAggregator.Subscribe<CloseSearchEvent>(OnCloseSearchEvent);
    }

    #endregion Internal Constructors

    #region Private Methods

    private void OnShowDesktopViewEvent(object e)
    {
      // Created at most once, so later events do nothing while the desktop view exists.
      if (_desktopView == null)
      {
        var vm = new DesktopViewModel(_eventAggregator, _dataService, _hotKeysService, _utilsService);
        // The window's Left and Top are bound two-way to this stored position.
        _dataService.Data.Settings.Desktop ??= new();

        _desktopView = new DesktopView(_eventAggregator, _dataService)
        {
          DataContext = vm
        };

        // After the first render the window is pulled back inside the screen area in case its
        // stored position is off-screen, and then the working set is trimmed.
        _desktopView.ContentRendered += (s, ev) =>
        {
          RepositionWindow(_desktopView);
          FlushMemory();
        };

        // The window handle exists by Loaded, and the style change in HideWindowFromAltTab needs
        // it.
        _desktopView.Loaded += (s, ex) =>
        {
          HideWindowFromAltTab(_desktopView);
        };

        _desktopView.Show();
      }
    }

    private void OnCloseDesktopViewEvent(object e)
    {
      // Releases the USB service and the hotkeys and asks for the notify icon to close before
      // shutdown is queued.
      _usbService.Dispose();
      _hotKeysService.UnregisterAll();
      _eventAggregator.Publish(new CloseNotifyIconEvent());

      // Shutdown is queued at Background priority, so dispatcher work already pending at a higher
      // priority runs first.
      Application.Current.Dispatcher.BeginInvoke(() =>
      {
        Application.Current.Shutdown();
      }, DispatcherPriority.Background);
    }

    private void OnShowConfigViewEvent(object e)
    {
      if (_configView == null)
      {
        _vmConfig = new ConfigViewModel(_log, _eventAggregator, _dataService, _dialogService, _hotKeysService, _utilsService, _imageService, _rsaService, _updateService);

        _configView = new ConfigView(_eventAggregator)
        {
          DataContext = _vmConfig
        };

        // Saved bounds are applied when the handle is created, before the window is first drawn,
        // so it opens where it was left; the state is cast from the stored integer.
        _configView.SourceInitialized += (s, _) =>
        {
          try
          {
            var position = _dataService.Data.Settings.Position;

            if (position != null)
            {
              _configView.Left = position.Left;
              _configView.Top = position.Top;
              _configView.Width = position.Width;
              _configView.Height = position.Height;
              _configView.WindowState = (WindowState)position.WindowState;
              RepositionWindow(_configView);
            }
          }
          catch (Exception ex)
          {
            // A bad saved position is logged and the window still opens.
            _log.Error(ex);
          }
        };

        // Unsubscribes the view model and then saves the bounds. RestoreBounds holds the
        // normal-state rectangle, so a maximized window stores its restored size along with the
        // maximized state; values are rounded to whole units.
        _configView.Closing += (s, _) =>
        {
          _vmConfig.Unsubscribe();

          if (_dataService.Data.Settings.Position == null)
          {
            _dataService.Data.Settings.Position = new Position();
          }

          _dataService.Data.Settings.Position.Left = Math.Round(_configView.RestoreBounds.Left);
          _dataService.Data.Settings.Position.Top = Math.Round(_configView.RestoreBounds.Top);
          _dataService.Data.Settings.Position.Width = Math.Round(_configView.RestoreBounds.Width);
          _dataService.Data.Settings.Position.Height = Math.Round(_configView.RestoreBounds.Height);
          _dataService.Data.Settings.Position.WindowState = (int)_configView.WindowState;
          _eventAggregator.Publish(new SaveDataEvent());
        };

        // Clearing the fields lets the next ShowConfigViewEvent build a fresh window and view
        // model.
        _configView.Closed += (s, _) =>
        {
          _configView = null;
          _vmConfig = null;
          FlushMemory();
        };
      }

      // Runs for both a new and an existing window: show it if hidden, bring it to the front,
      // leave the minimized state, then take focus.
      if (!_configView.IsVisible)
      {
        _configView.Show();
      }

      _configView.Activate();

      if (_configView.WindowState == WindowState.Minimized)
      {
        _configView.WindowState = WindowState.Normal;
      }

      _configView.Focus();
    }

    private void OnOpenSearchEvent(OpenSearchEvent e)
    {
      if (_searchView == null)
      {
        _vmSearch = new FindViewModel(_eventAggregator, _dataService, _imageService, true);

        _searchView = new SearchView(_eventAggregator, _dataService)
        {
          DataContext = _vmSearch
        };

        // Only the left and top edges are restored for the search window; its size is not stored.
        _searchView.SourceInitialized += (s, _) =>
        {
          try
          {
            var search = _dataService.Data.Settings.Search;
            if (search != null)
            {
              _searchView.Left = search.Left;
              _searchView.Top = search.Top;
              RepositionWindow(_searchView);
            }
          }
          catch (Exception ex)
          {
            _log.Error(ex);
          }
        };

        _searchView.Closed += (s, _) =>
        {
          // Resetting _firstLoad lets the next search window fade in again.
          _firstLoad = true;
          _searchView = null;
          _vmSearch = null;
          FlushMemory();
        };
      }

      if (!_searchView.IsVisible)
      {
        _searchView.Show();
      }

      if (_firstLoad)
      {
        _firstLoad = false;
        // Fades opacity from 0 to 1 over 0.2 seconds.
        var animation = new DoubleAnimation(0.0, 1.0, TimeSpan.FromSeconds(0.2));
        _searchView.BeginAnimation(UIElement.OpacityProperty, animation);
      }

      _searchView.Activate();

      _searchView.Focus();
    }

    private void OnCloseSearchEvent(CloseSearchEvent e)
    {
      if (_searchView != null)
      {
        // Close raises Closed, which resets the search fields.
        _searchView.Close();
      }
    }

    private void OnRepositionWindowEvent(RepositionWindowEvent e)
    {
      RepositionWindow(e.Window);
      // The save follows the clamp, so the corrected position is what gets written.
      _eventAggregator.Publish(new SaveDataEvent());
    }

    private void OnSendWindowToBackgroundEvent(object e)
    {
      // Both windows go to the bottom of the z-order, and SendWindowBack skips a window that is
      // not open.
      SendWindowBack(_desktopView);
      SendWindowBack(_configView);
    }

    private void OnAccentColorChanged(AccentColorChanged accentColorChanged)
    {
      SetAccentColor(accentColorChanged.HexColor);
    }

    private void SetAccentColor(string hexColor)
    {
      try
      {
        // The same hex string, for example "#FF8800", sets both the brush and the colour resource;
        // an invalid string throws and is logged.
        Application.Current.Resources["FocusBrush"] = (SolidColorBrush)new BrushConverter().ConvertFromInvariantString(hexColor);
        Application.Current.Resources["FocusColor"] = (Color)ColorConverter.ConvertFromString(hexColor);
      }
      catch (Exception ex)
      {
        _log.Error("Could not set accent color: " + hexColor, ex);
      }
    }

    private void OnThemeChanged(ThemeChanged themeChanged)
    {
      try
      {
        var file = themeChanged.IsDarkMode ? "DarkTheme" : "LightTheme";
        // Swaps the source of the first merged dictionary, so the theme dictionary must stay at
        // index 0 of the application resources.
        Application.Current.Resources.MergedDictionaries[0].Source = new Uri("Themes/" + file + ".xaml", UriKind.RelativeOrAbsolute);
      }
      catch (Exception ex)
      {
        _log.Error("Could not set theme.", ex);
      }
    }

    private void OnSetRenderingModeEvent(SetRenderingModeEvent e)
    {
      // This is a process-wide setting: SoftwareOnly turns off hardware rendering for every
      // window.
      System.Windows.Media.RenderOptions.ProcessRenderMode = e.UseGpu
          ? System.Windows.Interop.RenderMode.Default
          : System.Windows.Interop.RenderMode.SoftwareOnly;
    }

    /// <summary>
    /// Clamps against the virtual screen, the bounding box of all monitors. Left and top are
    /// checked before right and bottom, so a window wider than the virtual screen ends flush with
    /// the right edge. For example, with left 0 and width 1920, a window 400 wide at Left 1700 ends
    /// at 2100, so Left becomes 1920 + 0 - 400 = 1520.
    /// </summary>
    private static void RepositionWindow(Window window)
    {
      if (window == null) { return; }

      if (window.Top < SystemParameters.VirtualScreenTop)
      {
        window.Top = SystemParameters.VirtualScreenTop;
      }

      if (window.Left < SystemParameters.VirtualScreenLeft)
      {
        window.Left = SystemParameters.VirtualScreenLeft;
      }

      if (window.Left + window.Width > SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth)
      {
        window.Left = SystemParameters.VirtualScreenWidth + SystemParameters.VirtualScreenLeft - window.Width;
      }

      if (window.Top + window.Height > SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
      {
        window.Top = SystemParameters.VirtualScreenHeight + SystemParameters.VirtualScreenTop - window.Height;
      }
    }

    private static void HideWindowFromAltTab(Window window)
    {
      if (window == null) { return; }

      // Reads the extended style and writes it back with one flag ORed in, so the existing style
      // bits are kept.
      var handle = new WindowInteropHelper(window).Handle;
      var extendedStyle = GetWindowLong(handle, -20);
      SetWindowLong(handle, -20, extendedStyle | 0x00000080);
    }

    private static void SendWindowBack(Window window)
    {
      if (window == null) { return; }

      const uint SWP_NOSIZE = 0x0001;
      const uint SWP_NOMOVE = 0x0002;
      const uint SWP_NOACTIVATE = 0x0010;

      // Moves the window to the bottom of the z-order; the flags keep its position and size and
      // don't activate it.
      SetWindowPos(new WindowInteropHelper(window).Handle, new IntPtr(1), 0, 0, 0, 0, SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
    }

    private static void FlushMemory()
    {
      using var process = Process.GetCurrentProcess();
      // Lowers the process's minimum working set to 8192 bytes; called after the desktop view
      // renders and after the config or search window closes.
      process.MinWorkingSet = 8192;
    }

    #endregion Private Methods
  }
}
