using System.Collections.Generic;
using System.Xml.Serialization;
using wellevia.Common;
using wellevia.Enums;

namespace wellevia.Data
{
    /// <summary>
    /// The user's settings, kept in the configuration file. Views bind to them, so each change is
    /// announced.
    /// </summary>
    public class Settings : ObservableObject
    {
        private string _accentColor = "#FFFF1848";
        public string AccentColor { get => _accentColor; set => Set(ref _accentColor, value, nameof(AccentColor)); }
        private string _color = "#FFFF1848";
        public string Color { get => _color; set => Set(ref _color, value, nameof(Color)); }
        private bool _darkMode = true;
        public bool DarkMode { get => _darkMode; set => Set(ref _darkMode, value, nameof(DarkMode)); }
        private string _fontFamily = "Segoe UI";
        public string FontFamily { get => _fontFamily; set => Set(ref _fontFamily, value, nameof(FontFamily)); }
        private double _fontSize = 12;
        public double FontSize { get => _fontSize; set => Set(ref _fontSize, value, nameof(FontSize)); }
        private int _size = 30;
        public int Size { get => _size; set => Set(ref _size, value, nameof(Size)); }
        private int _border = 5;
        public int Border { get => _border; set => Set(ref _border, value, nameof(Border)); }
        private double _opacity = 0.8;
        public double Opacity { get => _opacity; set => Set(ref _opacity, value, nameof(Opacity)); }
        private string _language = "en-US";
        public string Language { get => _language; set => Set(ref _language, value, nameof(Language)); }
        private int _logLevel = 1;
        public int LogLevel { get => _logLevel; set => Set(ref _logLevel, value, nameof(LogLevel)); }
        private double _scale = 1;
        public double Scale { get => _scale; set => Set(ref _scale, value, nameof(Scale)); }
        private int _iconSize = 16;
        public int IconSize { get => _iconSize; set => Set(ref _iconSize, value, nameof(IconSize)); }
        private bool _trayIcon = true;
        public bool TrayIcon { get => _trayIcon; set => Set(ref _trayIcon, value, nameof(TrayIcon)); }
        private bool _desktopIcon = true;
        public bool DesktopIcon { get => _desktopIcon; set => Set(ref _desktopIcon, value, nameof(DesktopIcon)); }
        private bool _checkUpdates = true;
        public bool CheckUpdates { get => _checkUpdates; set => Set(ref _checkUpdates, value, nameof(CheckUpdates)); }
        private bool _useGpu = true;
        public bool UseGpu { get => _useGpu; set => Set(ref _useGpu, value, nameof(UseGpu)); }
        private bool _confirmDeletion = true;
        public bool ConfirmDeletion { get => _confirmDeletion; set => Set(ref _confirmDeletion, value, nameof(ConfirmDeletion)); }
        private bool _alwaysOnTop;
        public bool AlwaysOnTop { get => _alwaysOnTop; set => Set(ref _alwaysOnTop, value, nameof(AlwaysOnTop)); }
        private bool _allowMovement;
        public bool AllowMovement { get => _allowMovement; set => Set(ref _allowMovement, value, nameof(AllowMovement)); }
        private bool _useDoubleClick;
        public bool UseDoubleClick { get => _useDoubleClick; set => Set(ref _useDoubleClick, value, nameof(UseDoubleClick)); }
        private bool _displayExtensions;
        public bool DisplayExtensions { get => _displayExtensions; set => Set(ref _displayExtensions, value, nameof(DisplayExtensions)); }
        private bool _hiddenFiles;
        public bool HiddenFiles { get => _hiddenFiles; set => Set(ref _hiddenFiles, value, nameof(HiddenFiles)); }
        private bool _hiddenFolders;
        public bool HiddenFolders { get => _hiddenFolders; set => Set(ref _hiddenFolders, value, nameof(HiddenFolders)); }
        private int _maxFiles = 100;
        public int MaxFiles { get => _maxFiles; set => Set(ref _maxFiles, value, nameof(MaxFiles)); }
        private int _maxFolders = 100;
        public int MaxFolders { get => _maxFolders; set => Set(ref _maxFolders, value, nameof(MaxFolders)); }
        private bool _showNames;
        public bool ShowNames { get => _showNames; set => Set(ref _showNames, value, nameof(ShowNames)); }
        private bool _autoSelect;
        public bool AutoSelect { get => _autoSelect; set => Set(ref _autoSelect, value, nameof(AutoSelect)); }
        private bool _textWrapping;
        public bool TextWrapping { get => _textWrapping; set => Set(ref _textWrapping, value, nameof(TextWrapping)); }
        private bool _autoAccessKeys;
        public bool AutoAccessKeys { get => _autoAccessKeys; set => Set(ref _autoAccessKeys, value, nameof(AutoAccessKeys)); }
        private bool _displayTooltips;
        public bool DisplayTooltips { get => _displayTooltips; set => Set(ref _displayTooltips, value, nameof(DisplayTooltips)); }
        private bool _useAccentColor;
        public bool UseAccentColor { get => _useAccentColor; set => Set(ref _useAccentColor, value, nameof(UseAccentColor)); }
        private string _hotKeyDesktop = "";
        public string HotKeyDesktop { get => _hotKeyDesktop; set => Set(ref _hotKeyDesktop, value, nameof(HotKeyDesktop)); }
        private string _hotKeySearch = "";
        public string HotKeySearch { get => _hotKeySearch; set => Set(ref _hotKeySearch, value, nameof(HotKeySearch)); }
        private string _hotKeyConfig = "";
        public string HotKeyConfig { get => _hotKeyConfig; set => Set(ref _hotKeyConfig, value, nameof(HotKeyConfig)); }
        private string _hotKeyTopMost = "";
        public string HotKeyTopMost { get => _hotKeyTopMost; set => Set(ref _hotKeyTopMost, value, nameof(HotKeyTopMost)); }
        private string _searchPrefix = "";
        public string SearchPrefix { get => _searchPrefix; set => Set(ref _searchPrefix, value, nameof(SearchPrefix)); }
        private string _sections = "";
        public string Sections { get => _sections; set => Set(ref _sections, value, nameof(Sections)); }
        private string _toolbarButtons = "11111111111";
        public string ToolbarButtons { get => _toolbarButtons; set => Set(ref _toolbarButtons, value, nameof(ToolbarButtons)); }
        private string _updateUrl = "https://vendor.example/updates";
        public string UpdateUrl { get => _updateUrl; set => Set(ref _updateUrl, value, nameof(UpdateUrl)); }
        private Position _position;
        public Position Position { get => _position; set => Set(ref _position, value, nameof(Position)); }
        private Position _search;
        public Position Search { get => _search; set => Set(ref _search, value, nameof(Search)); }
        private Position _desktop;
        public Position Desktop { get => _desktop; set => Set(ref _desktop, value, nameof(Desktop)); }

        /// <summary>
        /// The theme as a Theme index; it is DarkMode under another name and is not stored twice.
        /// </summary>
        [XmlIgnore]
        public int ThemeColor
        {
            get => DarkMode ? (int)Theme.Dark : (int)Theme.Light;
            set
            {
                DarkMode = value == (int)Theme.Dark;
                OnPropertyChanged(nameof(ThemeColor));
            }
        }
        private void Set<T>(ref T field, T value, string propertyName)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
            }
        }
    }
}
