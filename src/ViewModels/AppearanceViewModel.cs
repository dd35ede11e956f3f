/*
 * Backs the appearance settings screen: it lists interface languages by scanning ini files in the
 * lang folder beside the executable, and maps a chosen display name to its code in the shared
 * settings. Theme, language and reset changes are written straight into _dataService.Data.Settings
 * and announced through the event aggregator so other parts can react. Language lookups use the
 * name-to-code map that the Languages getter rebuilds, so Languages has to be read before
 * Language.
 */
using wellevia.Common;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;

namespace wellevia.ViewModels
{
    internal class AppearanceViewModel : ObservableObject
    {
        #region Services

        private readonly IEventAggregator _eventAggregator;
        private readonly IDataService _dataService;
        #endregion
        #region Commands

        private RelayCommand<string> _changeColorCommand;
        private RelayCommand _resetCommand;
        #endregion

        internal AppearanceViewModel(IEventAggregator eventAggregator, IDataService dataService)
        {
            _eventAggregator = eventAggregator;
            _dataService = dataService;
        }

        #region Properties

        public IDataService DataService
        {
            get { return _dataService; }
        }
        /// <summary>
        /// Maps display name to language code; it is null until Languages is read and is rebuilt on
        /// every read.
        /// </summary>
        private Dictionary<string, string> _languagesDictionary;
        public List<string> Languages
        {
            get
            {
                var list = new List<string>();
                _languagesDictionary = new Dictionary<string, string>
                {
                    { "English", "en-US" }
                };
                string langFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang");
                if (Directory.Exists(langFolderPath))
                {
                    // The pattern matches names such as de-DE.ini, and the file name without
                    // extension becomes the stored code.
                    foreach (var langFile in Directory.GetFiles(langFolderPath, "??-??.ini"))
                    {
                        var langName = GetLanguageName(langFile);
                        if (string.IsNullOrWhiteSpace(langName))
                            continue;
                        // When two files give the same display name, the first file found keeps it
                        // and later ones are skipped.
                        if (!_languagesDictionary.ContainsKey(langName))
                        {
                            _languagesDictionary.Add(langName, Path.GetFileNameWithoutExtension(langFile));
                            list.Add(langName);
                        }
                    }
                }
                // Sorts the scanned names, then puts English first, so English always heads the
                // list even though it comes from no file.
                list = list.OrderBy(q => q).ToList();
                list.Insert(0, "English");
                return list;
            }
        }
        public string Language
        {
            get
            {
                // An unknown stored code gives a default pair with a null Key, which falls back to
                // English.
                return _languagesDictionary.FirstOrDefault(x => x.Value == _dataService.Data.Settings.Language).Key ?? "English";
            }
            set
            {
                // Names missing from the map are ignored, leaving settings, TranslationService and
                // the jump list unchanged.
                if (!_languagesDictionary.ContainsKey(value))
                    return;
                _dataService.Data.Settings.Language = _languagesDictionary[value];
                TranslationService.LanguageCode = _languagesDictionary[value];
                _eventAggregator.Publish(new UpdateJumpListEvent());
            }
        }
        public int ThemeIndex
        {
            get { return DataService.Data.Settings.ThemeColor; }
            set
            {
                DataService.Data.Settings.ThemeColor = value;
                OnPropertyChanged("ThemeIndex");
                _eventAggregator.Publish(new ThemeChanged(value));
            }
        }

        #endregion

        #region Commands

        public ICommand ChangeColorCommand
        {
            get { return _changeColorCommand ?? (_changeColorCommand = new RelayCommand<string>(ExecuteChangeColorCommand)); }
        }
        public ICommand ResetCommand
        {
            get { return _resetCommand ?? (_resetCommand = new RelayCommand(ExecuteResetCommand)); }
        }

        private void ExecuteChangeColorCommand(string parameter)
        {
            // Enum.Parse throws if the command parameter is not the name of a UiColor member.
            var viewModel = new ColorSelectorViewModel(_eventAggregator, _dataService, (UiColor)System.Enum.Parse(typeof(UiColor), parameter));
            _eventAggregator.Publish(new ModalOpenEvent(viewModel));
        }
        private void ExecuteResetCommand()
        {
            // Goes through the ThemeIndex setter so the change notification and ThemeChanged event
            // fire; the settings below are written directly with no property notification.
            ThemeIndex = (int)Theme.Dark;
            _dataService.Data.Settings.AccentColor = "#FFFF1848";
            _eventAggregator.Publish(new AccentColorChanged(_dataService.Data.Settings.AccentColor));
            _dataService.Data.Settings.FontSize = 12;
            _dataService.Data.Settings.Color = "#FFFF1848";
            _dataService.Data.Settings.Size = 30;
            _dataService.Data.Settings.Border = 5;
            _dataService.Data.Settings.Opacity = 0.8;
            _eventAggregator.Publish(new UpdateNotifyIconEvent());
        }


        private static string GetLanguageName(string filePath)
        {
            int j = 0;
            // Reads lazily and gives up after ten lines, so LanguageName must appear near the top
            // of the file.
            foreach (var line in File.ReadLines(filePath))
            {
                if (line.StartsWith("LanguageName=", StringComparison.OrdinalIgnoreCase))
                {
                    string[] parts = line.Split('=');
                    // A line like LanguageName=Deutsch splits into two parts and returns Deutsch;
                    // a value containing another equals sign gives more parts and is not accepted.
                    if (parts.Length == 2)
                    {
                        return parts[1].Trim();
                    }
                }
                j++;
                if (j == 10)
                {
                    return null;
                }
            }
            return null;
        }

        #endregion

    }
}
