/*
 * Owns the optional notification-area icon and drives it entirely from aggregator events. A show
 * event creates the icon once, an update swaps its image for the current accent color, a close
 * tears it down, and desktop errors appear as balloon tips. Mouse clicks on the icon are published
 * back as OpenContextMenuEvent. The UseDoubleClick setting decides whether a single or a double
 * left click opens the menu.
 */
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Logging;
using System;
using System.Windows.Forms;

namespace wellevia.Services
{
    internal class TrayService
    {
        private readonly ILogger _log;
        private readonly IEventAggregator _eventAggregator;
        private readonly IDataService _dataService;
        private readonly IImageService _imageService;
        private readonly IArgsService _argsService;

        /// <summary>
        /// Null whenever the icon is not shown. Every handler checks it, so events that arrive
        /// before show or after close do nothing.
        /// </summary>
        private NotifyIcon _notifyIcon;

        internal TrayService(ILogger log, IEventAggregator eventAggregator, IDataService dataService, IImageService imageService, IArgsService argsService)
        {
            _log = log;
            _eventAggregator = eventAggregator;
            _dataService = dataService;
            _imageService = imageService;
            _argsService = argsService;
            _eventAggregator.Subscribe<ShowNotifyIconEvent>(OnShowNotifyIconEvent);
            _eventAggregator.Subscribe<CloseNotifyIconEvent>(OnCloseNotifyIconEvent);
            _eventAggregator.Subscribe<UpdateNotifyIconEvent>(OnUpdateNotifyIconEvent);
            _eventAggregator.Subscribe<ShowDesktopError>(OnShowDesktopError);
        }

        private void OnShowDesktopError(ShowDesktopError e)
        {
            // Shows the error for a requested 2000 ms with an empty title.
            _notifyIcon?.ShowBalloonTip(2000, string.Empty, e.Error, ToolTipIcon.None);
        }

        private void OnShowNotifyIconEvent(ShowNotifyIconEvent e)
        {
            try
            {
                // A second show event while the icon exists does nothing, so repeated events never
                // create a second icon.
                if (_notifyIcon == null)
                {
                    _notifyIcon = new NotifyIcon
                    {
                        Icon = _imageService.GetTrayIcon(_dataService.Data.Settings.AccentColor),
                        Text = string.IsNullOrWhiteSpace(_argsService.InstanceName) ? "Wellevia Run" : "Wellevia Run" + Environment.NewLine + _argsService.InstanceName,
                        Visible = true,
                    };
                    _notifyIcon.MouseClick += NotifyIcon_MouseClick;
                    _notifyIcon.MouseDoubleClick += NotifyIcon_MouseDoubleClick;
                }
            }
            catch (Exception ex)
            {
                // The field is assigned only after the initializer completes. A failure while
                // building the icon therefore leaves it null, and a later show event tries again.
                _log.Error($"Could not display the system tray icon.", ex);
            }
        }

        private void OnCloseNotifyIconEvent(CloseNotifyIconEvent e)
        {
            if (_notifyIcon != null)
            {
                _notifyIcon.MouseClick -= NotifyIcon_MouseClick;
                _notifyIcon.MouseDoubleClick -= NotifyIcon_MouseDoubleClick;
                _notifyIcon.Visible = false;
                // Handlers are removed and the icon is hidden before its image and the NotifyIcon
                // itself are disposed. Clearing the field afterwards lets a later show event
                // create a fresh icon.
                _notifyIcon.Icon.Dispose();
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }
        }

        private void OnUpdateNotifyIconEvent(UpdateNotifyIconEvent e)
        {
            if (_notifyIcon != null)
            {
                // The old image is disposed only after the new one has been assigned, so the icon
                // never refers to a disposed image.
                var oldIcon = _notifyIcon.Icon;
                _notifyIcon.Icon = _imageService.GetTrayIcon(_dataService.Data.Settings.AccentColor);
                oldIcon?.Dispose();
            }
        }

        private void NotifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (!_dataService.Data.Settings.UseDoubleClick)
                {
                    // Left clicks pass false and right clicks pass true; what the flag means is
                    // left to the event's handlers.
                    _eventAggregator.Publish(new OpenContextMenuEvent(false));
                }
            }
            else if (e.Button == MouseButtons.Right)
            {
                _eventAggregator.Publish(new OpenContextMenuEvent(true));
            }
        }

        /// <summary>
        /// With UseDoubleClick on, the single-click handler ignores left clicks and this handler
        /// opens the menu instead. With it off, only the single-click path opens the menu.
        /// </summary>
        private void NotifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && _dataService.Data.Settings.UseDoubleClick)
            {
                _eventAggregator.Publish(new OpenContextMenuEvent(false));
            }
        }
    }
}
