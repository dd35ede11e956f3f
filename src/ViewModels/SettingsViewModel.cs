/*
 * Exposes the application settings to the settings screen and applies changes as they are made.
 * Most properties read and write the shared settings object directly and publish events so other
 * parts react, such as the tray icon, rendering mode and jump list; the log level is set on the
 * logger directly. Hot keys are the exception: edits go into local fields and take effect only
 * when the matching UpdateHotKey method unregisters the old key and registers the new one.
 * Start-up with Windows is kept in the per-user Run registry key, and languages are read from ini
 * files in a lang folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Microsoft.Win32;
using wellevia.Common;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Logging;
using wellevia.Services;

namespace wellevia.ViewModels
{
    internal class SettingsViewModel : ObservableObject
    {
        private readonly ILogger _log;
        private readonly IEventAggregator _eventAggregator;
        private readonly IDataService _dataService;
        private readonly IHotKeysService _hotKeysService;
        private readonly IUtilsService _utilsService;
        private readonly IRsaService _rsaService;
        private readonly IUpdateService _updateService;

        /// <summary>
        /// The per-user Run key, whose values Windows launches at sign-in.
        /// </summary>
        private readonly string _hkcuKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private List<string> _fonts;
        private string _hotKeyDesktop;
        private string _hotKeySearch;
        private string _hotKeyConfig;
        private string _hotKeyTopMost;
        private RelayCommand<string> _actionCommand;
        /// <summary>
        /// Maps display name to language code; it is rebuilt on every read of Languages and used by
        /// Language, so Languages has to be read first.
        /// </summary>
        private Dictionary<string, string> _languagesDictionary;

        //constructor
        #region Constructor

        internal SettingsViewModel(ILogger log, IEventAggregator eventAggregator, IDataService dataService, IHotKeysService hotKeysService, IUtilsService utilsService, IRsaService rsaService, IUpdateService updateService)
        {
            _log = log;
            _eventAggregator = eventAggregator;
            _dataService = dataService;
            _hotKeysService = hotKeysService;
            _utilsService = utilsService;
            _rsaService = rsaService;
            _updateService = updateService;

            // Hot keys are copied out, so edits stay pending until the UpdateHotKey methods run.
            _hotKeyDesktop = _dataService.Data.Settings.HotKeyDesktop;
            _hotKeySearch = _dataService.Data.Settings.HotKeySearch;
            _hotKeyConfig = _dataService.Data.Settings.HotKeyConfig;
            _hotKeyTopMost = _dataService.Data.Settings.HotKeyTopMost;
        }

        #endregion

        //properties
        #region Properties

        internal IEventAggregator EventAggregator => _eventAggregator;

        public IDataService DataService => _dataService;

        public IHotKeysService HotKeysService => _hotKeysService;

        public List<string> Languages
        {
            get
            {
                List<string> langList = new List<string>();
                // English is built in with the code en-US and needs no file.
                _languagesDictionary = new Dictionary<string, string> { { "English", "en-US" } };

                string langFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang");

                if (Directory.Exists(langFolderPath))
                {
                    // Only file names containing a dash are considered, e.g. "de-DE.ini", whose
                    // name without extension, "de-DE", becomes the stored code.
                    string[] files = Directory.EnumerateFiles(langFolderPath, "*-*.ini").ToArray();
                    foreach (string file in files)
                    {
                        string langName = GetLanguageName(file);
                        // Files without a LanguageName line are skipped, and for a repeated
                        // display name the first file found is kept; a file calling itself English
                        // is ignored because that key already exists.
                        if (!string.IsNullOrWhiteSpace(langName) && !_languagesDictionary.ContainsKey(langName))
                        {
                            _languagesDictionary.Add(langName, Path.GetFileNameWithoutExtension(file));
                            langList.Add(langName);
                        }
                    }
                }

                // The discovered names are sorted, and English is placed first whatever the sort
                // order.
                langList = langList.OrderBy(q => q).ToList();
                langList.Insert(0, "English");
                return langList;
            }
        }

        public string Language
        {
            // Reverse lookup by code; if no entry matches, the default pair has a null Key and
            // English is shown.
            get => _languagesDictionary.FirstOrDefault(x => x.Value == _dataService.Data.Settings.Language).Key ?? "English";
            set
            {
                // Names not in the dictionary are ignored. A valid choice updates the stored code,
                // the live translation code and the jump list, without raising a change
                // notification.
                if (_languagesDictionary.ContainsKey(value))
                {
                    _dataService.Data.Settings.Language = _languagesDictionary[value];
                    TranslationService.LanguageCode = _languagesDictionary[value];
                    _eventAggregator.Publish(new UpdateJumpListEvent());
                }
            }
        }

        public List<string> Fonts
        {
            get
            {
                if(_fonts == null)
                {
                    // The font list is built once and cached; if the stored font is not installed,
                    // the setting is reset to Segoe UI on the first read.
                    _fonts = FontEnumerator.GetInstalledFonts();
                    _fonts = _fonts.OrderBy(q => q).ToList();
                    if (!_fonts.Contains(_dataService.Data.Settings.FontFamily))
                    {
                        _dataService.Data.Settings.FontFamily = "Segoe UI";
                    }
                }
                
                return _fonts;
            }
        }

        public string FontFamily
        {
            get => _dataService.Data.Settings.FontFamily;
            set
            {
                _dataService.Data.Settings.FontFamily = value;
                OnPropertyChanged(nameof(FontFamily));
            }
        }

        public string HotKeyDesktop
        {
            get => _hotKeyDesktop;
            set
            {
                _hotKeyDesktop = value;
                OnPropertyChanged(nameof(HotKeyDesktop));
            }
        }

        public string HotKeySearch
        {
            get => _hotKeySearch;
            set
            {
                _hotKeySearch = value;
                OnPropertyChanged(nameof(HotKeySearch));
            }
        }

        public string HotKeyConfig
        {
            get => _hotKeyConfig;
            set
            {
                _hotKeyConfig = value;
                OnPropertyChanged(nameof(HotKeyConfig));
            }
        }

        public string HotKeyTopMost
        {
            get => _hotKeyTopMost;
            set
            {
                _hotKeyTopMost = value;
                OnPropertyChanged(nameof(HotKeyTopMost));
            }
        }

        public bool StartWithWindows
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_hkcuKey))
                {
                    if (key == null)
                        return false;

                    // The command line is the quoted program path, plus " -i=" and the instance
                    // when one is set; for example, app.exe with instance 2 gives "app.exe" -i=2,
                    // with the path in quotes.
                    string file = string.IsNullOrEmpty(_utilsService.CurrentInstance) ? "\"" + _utilsService.CurrentFile + "\"" : "\"" + _utilsService.CurrentFile + "\" -i=" + _utilsService.CurrentInstance;
                    string[] valueNames = key.GetValueNames();

                    // A value whose data matches, ignoring case, counts whatever its name.
                    foreach (string valueName in valueNames)
                    {
                        if (string.Equals(key.GetValue(valueName, string.Empty).ToString(), file, StringComparison.InvariantCultureIgnoreCase))
                            return true;
                    }
                }

                return false;
            }
            set
            {
                string file = string.IsNullOrEmpty(_utilsService.CurrentInstance) ? "\"" + _utilsService.CurrentFile + "\"" : "\"" + _utilsService.CurrentFile + "\" -i=" + _utilsService.CurrentInstance;

                if (value)
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(_hkcuKey))
                    {
                        if (key == null)
                            return;

                        // The command line serves as both value name and data, and that same name
                        // is what the other branch deletes.
                        key.SetValue(file, file, RegistryValueKind.String);
                    }
                }
                else
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_hkcuKey, true))
                    {
                        if (key == null)
                            return;

                        // Passing false makes a missing value a no-op instead of an error.
                        key.DeleteValue(file, false);
                    }
                }
            }
        }

        public bool ShowTrayIcon
        {
            get => _dataService.Data.Settings.TrayIcon;
            set
            {
                // The setting is stored before the event, so handlers see the new value.
                _dataService.Data.Settings.TrayIcon = value;

                if (value)
                {
                    _eventAggregator.Publish(new ShowNotifyIconEvent());
                }
                else
                {
                    _eventAggregator.Publish(new CloseNotifyIconEvent());
                }
            }
        }

        public bool UseGpu
        {
            get => _dataService.Data.Settings.UseGpu;
            set
            {
                _dataService.Data.Settings.UseGpu = value;
                // The rendering mode is switched at once through the event.
                _eventAggregator.Publish(new SetRenderingModeEvent(value));
            }
        }

        public int LogLevelIndex
        {
            get => DataService.Data.Settings.LogLevel;
            set
            {
                DataService.Data.Settings.LogLevel = value;
                OnPropertyChanged(nameof(LogLevelIndex));
                // The index is cast straight to LogLevel, so the list positions must match the
                // enum's values.
                _log.LogLevel = (LogLevel)value;
            }
        }

        /// <summary>
        /// Computed from the RSA service, so bindings see a change only when Refresh raises the
        /// notification.
        /// </summary>
        public bool IsLicensed => _rsaService.IsLicensed;
        public ICommand ActionCommand => _actionCommand ??= new RelayCommand<string>(ExecuteActionCommand);

        #endregion

        //public methods
        #region Public 

        public void UpdateHotKeyDesktop()
        {
            // The old key is unregistered using the stored value before that value is overwritten;
            // reversing the order would leave the old key registered.
            _hotKeysService.Unregister(_dataService.Data.Settings.HotKeyDesktop);
            _dataService.Data.Settings.HotKeyDesktop = _hotKeyDesktop;
            _hotKeysService.Register(_dataService.Data.Settings.HotKeyDesktop);
        }

        public void UpdateHotKeySearch()
        {
            _hotKeysService.Unregister(_dataService.Data.Settings.HotKeySearch);
            _dataService.Data.Settings.HotKeySearch = _hotKeySearch;
            _hotKeysService.Register(_dataService.Data.Settings.HotKeySearch);
        }

        public void UpdateHotKeyConfig()
        {
            _hotKeysService.Unregister(_dataService.Data.Settings.HotKeyConfig);
            _dataService.Data.Settings.HotKeyConfig = _hotKeyConfig;
            _hotKeysService.Register(_dataService.Data.Settings.HotKeyConfig);
        }

        public void UpdateHotKeyTopMost()
        {
            _hotKeysService.Unregister(_dataService.Data.Settings.HotKeyTopMost);
            _dataService.Data.Settings.HotKeyTopMost = _hotKeyTopMost;
            _hotKeysService.Register(_dataService.Data.Settings.HotKeyTopMost);
        }

        public void Refresh()
        {
            OnPropertyChanged(nameof(IsLicensed));
        }

        #endregion

        //private method
        #region Private

        private void ExecuteActionCommand(string parameter)
        {                
            switch (parameter)
            {
                case "license":
                    // Opens the license dialog as a modal, passing on the shared services.
                    _eventAggregator.Publish(new ModalOpenEvent(new LicenseViewModel(_eventAggregator, _dataService, _hotKeysService, _rsaService, _utilsService, _updateService)));
                    break;
                case "color":
                    _eventAggregator.Publish(new ModalOpenEvent(new ColorSelectorViewModel(_eventAggregator, _dataService)));
                    break;
            }
        }

        private static string GetLanguageName(string filePath)
        {
            int i = 0;

            // Only the first 10 lines are examined; the counter rises after each line has been
            // checked.
            foreach (string line in File.ReadLines(filePath))
            {
                if (line.StartsWith("LanguageName", StringComparison.OrdinalIgnoreCase))
                {
                    // The prefix test ignores case, and the line must split on '=' into exactly
                    // two parts. So "LanguageName = Deutsch" yields "Deutsch", while a value
                    // containing '=' is rejected.
                    string[] values = line.Split('=');

                    if (values.Length == 2)
                    {
                        return values[1].Trim();
                    }
                }
                i++;
                if (i == 10) break;
            }
            // Null tells Languages to skip the file.
            return null;
        }
        #endregion
    }
}
