/*
 * Starts the WPF application. It reads the command-line arguments, opens a log file and lets only
 * the first instance continue; any later instance exits at once. The first instance installs
 * global exception handlers that log the error and restart, deletes leftover .bak files, and
 * builds the services around one shared event aggregator and one HttpClient. It then publishes a
 * load event and applies settings from the loaded data, mostly by publishing further events: log
 * level, license-limited icon size, language, theme, tray icon, update check and GPU rendering.
 * Arguments that later instances send arrive through the single-instance service and are
 * republished on the UI thread.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using wellevia.Logging;
using wellevia.Common;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Services;
using System.Threading;
using System.Text;
using System.Diagnostics;
using System.Windows.Threading;
using System.Net.Http;
using System.Linq;

namespace wellevia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        #region Members

        /// <summary>
        /// One client with a 10-second timeout is shared by the data and utils services.
        /// </summary>
        private HttpClient _httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(10) };

        private ILogger _log;
        private IEventAggregator _eventAggregator;
        private IArgsService _argsService;
        private IDataService _dataService;
        private IImageService _imageService;
        private IUtilsService _utilsService;
        private IDialogService _dialogService;
        private IHotKeysService _hotKeysService;
        private IUsbService _usbService;
        private IRsaService _rsaService;
        private IUpdateService _updateService;

        private WindowService _windowService;
        #endregion

        #region Startup

        protected override void OnStartup(StartupEventArgs e)
        {
            // Arguments are parsed first because the instance name chooses the log file and is
            // handed to the single-instance check.
            _argsService = new ArgsService(e.Args);

            //Logger
            string logFileName = string.IsNullOrEmpty(_argsService.InstanceName) ? "brun.log" : "brun_" + _argsService.InstanceName + ".log";
            // The log sits next to the executable, e.g. instance name "work" gives
            // "brun_work.log", and no name gives "brun.log".
            _log = new Logger(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logFileName));
            // Log failures can happen before the event aggregator exists, which is why the handler
            // uses a null-conditional call.
            _log.LogFailure += OnLogFailure;

            //Single App Check
            var single = new SingleInstanceService(_log, _argsService);

            if (single.IsFirstInstance())
            {
                // The application ends when its main window closes, even if other windows remain
                // open.
                Current.ShutdownMode = ShutdownMode.OnMainWindowClose;

                //Register code page encodings
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                //Process arguments sent by other instances
                single.OnArgumentsReceived += this.OnArgumentsReceived;

                //App exception handling
                Current.DispatcherUnhandledException += CurrentDispatcherUnhandledException;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;
                TaskScheduler.UnobservedTaskException += TaskSchedulerUnobservedTaskException;

                //Remove previous version files
                RemovePreviousVersionFiles();

                //Services initialization
                _eventAggregator = new EventAggregator();
                // Services are built in dependency order; UpdateService needs data, utils and RSA,
                // and WindowService takes nearly all of them, so they must already exist.
                _dataService = new DataService(_log, _eventAggregator, _argsService, _httpClient);
                _imageService = new ImageService(_log, _eventAggregator);
                _utilsService = new UtilsService(_log, _eventAggregator, _argsService, _httpClient);
                _dialogService = new DialogService();
                _hotKeysService = new HotKeysService();
                _usbService = new UsbService(_eventAggregator);
                _rsaService = new RsaService(_log);
                _updateService = new UpdateService(_log, _eventAggregator, _dataService, _utilsService, _rsaService);
                _windowService = new WindowService(_log, _eventAggregator,
                    _dataService, _dialogService, _hotKeysService,
                    _utilsService, _imageService, _usbService, _rsaService, _updateService);
                var trayService = new TrayService(_log, _eventAggregator,
                    _dataService, _imageService, _argsService);

                //Load data
                _eventAggregator.Publish(new LoadDataEvent());

                //Log level
                if (Enum.IsDefined(typeof(LogLevel), _dataService.Data.Settings.LogLevel))
                {
                    // The stored integer is cast only after Enum.IsDefined confirms it names a
                    // LogLevel member; otherwise the logger keeps its current level.
                    _log.LogLevel = (LogLevel)_dataService.Data.Settings.LogLevel;
                }

                //License
                _rsaService.ValidateLicense(_dataService.Data.License);

                //Limit icon size
                if (!_rsaService.IsLicensed)
                {
                    // This runs after ValidateLicense so IsLicensed reflects the loaded license;
                    // unlicensed copies get icon size 16 whatever was saved.
                    _dataService.Data.Settings.IconSize = 16;
                }
                _log.Info($"{_utilsService.CurrentProduct} v.{_utilsService.CurrentVersion} started. {string.Join(" ", e.Args)}");

                //Set language
                TranslationService.LanguageCode = _dataService.Data.Settings.Language;

                //Set accent color
                _eventAggregator.Publish(new AccentColorChanged(_dataService.Data.Settings.AccentColor));
                // Theme and accent events come before the desktop view is shown, and startup
                // arguments are processed last in this group.
                _eventAggregator.Publish(new ThemeChanged(_dataService.Data.Settings.DarkMode));
                _eventAggregator.Publish(new ShowDesktopViewEvent());
                _eventAggregator.Publish(new UpdateJumpListEvent());
                _eventAggregator.Publish(new ProcessArgsEvent(e.Args));

                //Show notifications
                if (_dataService.Data.Settings.TrayIcon)
                {
                    _eventAggregator.Publish(new ShowNotifyIconEvent());
                }
                else
                {
                    _eventAggregator.Publish(new CloseNotifyIconEvent());
                }

                //Check for new version
                if (_dataService.Data.Settings.CheckUpdates)
                {
                    _updateService.CheckNewVersion(5000);
                }

                //Render mode
                _eventAggregator.Publish(new SetRenderingModeEvent(_dataService.Data.Settings.UseGpu));
            }
            else
            {
                // Exit ends the process immediately, so base.OnStartup below is reached only by
                // the first instance.
                Environment.Exit(0);
            }
            base.OnStartup(e);
        }

        #endregion

        #region Error Handling

        /// <summary>
        /// A log failure raised before the aggregator is created is dropped rather than shown.
        /// </summary>
        private void OnLogFailure(object sender, LogFailureEventArgs e)
        {
            _eventAggregator?.Publish(new ShowDesktopError(e.Error));
        }

        /// <summary>
        /// The exception's message, source, stack trace and target site are joined into one log
        /// entry before the application restarts.
        /// </summary>
        private void TaskSchedulerUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Message --- {e.Exception.Message}");
            sb.AppendLine($"Source --- {e.Exception.Source}");
            sb.AppendLine($"StackTrace --- {e.Exception.StackTrace}");
            sb.AppendLine($"TargetSite --- {e.Exception.TargetSite}");
            _log.Error($"Restarting due to an unexpected TaskSchedulerUnobservedTaskException during execution. {sb.ToString()}");
            _utilsService.Restart(1, string.Empty);
        }

        private void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is an object, not an Exception, so its ToString output is logged as
            // is.
            _log.Error($"Restarting due to an unexpected CurrentDomainUnhandledException during execution. {e.ExceptionObject.ToString()}");
            _utilsService.Restart(1, string.Empty);
        }

        private void CurrentDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Message --- {e.Exception.Message}");
            sb.AppendLine($"Source --- {e.Exception.Source}");
            sb.AppendLine($"StackTrace --- {e.Exception.StackTrace}");
            sb.AppendLine($"TargetSite --- {e.Exception.TargetSite}");
            // Marking it handled stops WPF from treating the exception as fatal, so logging and
            // restart run instead of the process terminating.
            e.Handled = true;
            _log.Error($"Restarting due to an unexpected CurrentDispatcherUnhandledException during execution. {sb.ToString()}");
            _utilsService.Restart(1, string.Empty);
        }

        #endregion

        #region Others

        private void RemovePreviousVersionFiles()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Only the top folder is searched; a file that cannot be deleted is logged and the
            // loop goes on to the next one.
            foreach (string filePath in Directory.GetFiles(folder, "*.bak", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch (Exception ex)
                {
                    _log.Error($"Could not remove file: {filePath}", ex);
                }
            }
        }

        private void OnArgumentsReceived(string args)
        {
            // BeginInvoke queues the work on the UI dispatcher without waiting, so event
            // subscribers run on the UI thread.
            Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Splitting on single spaces with StringSplitOptions.None keeps empty entries,
                // e.g. "a  b" gives "a", "" and "b", and an argument that contains spaces is
                // broken into pieces.
                _eventAggregator.Publish(new ProcessArgsEvent(args.Split(' ', StringSplitOptions.None)));
            }));
        }

        #endregion
    }
}
