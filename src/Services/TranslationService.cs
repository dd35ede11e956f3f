/*
 * Serves interface text by key from a dictionary that is built on first use and shared by all
 * callers. The first GetValue call, at start-up or after a LanguageCode change, fills the
 * dictionary with built-in English defaults. It then lays values from the matching lang\<code>.ini
 * file under the application base folder over those defaults. Setting LanguageCode drops the
 * cached dictionary and asks the translator instance to refresh, so the next lookup reloads from
 * the new file. All state is static, so a language switch affects every caller at once.
 */
using System.IO;

namespace wellevia.Services
{
    internal class TranslationService
    {
        /// <summary>
        /// Backing store for LanguageCode. It starts as "en-US", the same text as the default
        /// LanguageCode entry, and it names the .ini file read on the next load.
        /// </summary>
        private static string _languageCode = "en-US";
        internal static string LanguageCode
        {
            get
            {
                return _languageCode;
            }

            // The value is not checked, so any string is accepted. A code with no matching file
            // leaves the English defaults in effect after the reload.
            set
            {
                // The new code is stored before the cache is cleared and the translator refreshed,
                // because the next load builds the file path from this field.
                _languageCode = value;

                // Invalidate the dictionary cache so it reloads with the new language
                _dictionary = null;

                // Tell the translator instance to refresh its bindings
                Converters.Translator.Instance.Invalidate();
            }
        }

        /// <summary>
        /// Null means not loaded. It is null at start-up and again after every LanguageCode change,
        /// and GetValue rebuilds it on demand.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> _dictionary;
        /// <summary>
        /// Returns the text for key, or null when the key is not one of the built-in defaults. A
        /// name that appears only in the .ini file is never returned, because the loader ignores
        /// names that are not already present.
        /// </summary>
        internal static string GetValue(string key)
        {
            if (_dictionary == null)
            {
                _dictionary = [];
                // The defaults must be added before the file is read, because the file loop only
                // replaces keys that already exist. In the reverse order every file value would be
                // skipped and then overwritten by the defaults.
                AddDefaultItems();
                // For LanguageCode "de-DE" this resolves to <base folder>\lang\de-DE.ini. A
                // missing file is not an error and leaves the English defaults in place.
                string path = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "lang", _languageCode + ".ini");
                if (File.Exists(path))
                {
                    // The file is read with StreamReader's default encoding handling: UTF-8 unless
                    // a byte order mark says otherwise.
                    using (StreamReader sr = new(path))
                    {
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            // Blank lines and lines whose very first character is ';' are skipped
                            // as comments. The test is on the untrimmed line, so an indented ';'
                            // line is parsed like any other, though its name then starts with ';'
                            // and matches no key.
                            if (!string.IsNullOrWhiteSpace(line) && line[0] != ';')
                            {
                                // Splitting into at most two parts keeps any later '=' inside the
                                // value. For example, "SearchPrefix = a=b" gives the name
                                // "SearchPrefix" and the value "a=b". A line with no '=' yields
                                // one part and is dropped.
                                var nameValue = line.Split('=', 2);
                                if (nameValue.Length == 2)
                                {
                                    string name = nameValue[0].Trim();
                                    string value = nameValue[1].Trim();
                                    // Only known keys with a non-empty value are overridden, so
                                    // "Close =" keeps the default "Close". When a key is repeated
                                    // in the file, its last occurrence wins.
                                    if (_dictionary.ContainsKey(name) && value.Length > 0)
                                    {
                                        _dictionary[name] = value;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // A missing key returns null instead of throwing, so a caller that concatenates the
            // result gets empty text for an unknown key.
            return _dictionary.ContainsKey(key) ? _dictionary[key] : null;
        }

        /// <summary>
        /// Built-in English texts; this list is also the complete set of keys that a translation
        /// file can set. Underscores inside values are kept as written and returned unchanged, just
        /// like texts from the file. Dictionary.Add throws on a key added twice, so a new key must
        /// appear here only once.
        /// </summary>
        private static void AddDefaultItems()
        {
            _dictionary.Add("LanguageName", "English");
            // The file may override this entry. GetValue("LanguageCode") then reports what the
            // loaded file says, while the LanguageCode property still holds the code that chose
            // the file.
            _dictionary.Add("LanguageCode", "en-US");
            _dictionary.Add("Configure", "_Configure");
            _dictionary.Add("UserManual", "User manual");
            _dictionary.Add("OpenProgramDataFolder", "Open program data folder");
            _dictionary.Add("SwitchTheme", "Switch theme");
            _dictionary.Add("Minimize", "Minimize");
            _dictionary.Add("Maximize", "Maximize");
            _dictionary.Add("Close", "Close");
            _dictionary.Add("Restart", "_Restart");
            _dictionary.Add("Exit", "E_xit");
            _dictionary.Add("Yes", "_Yes");
            _dictionary.Add("No", "_No");
            _dictionary.Add("OK", "_OK");
            _dictionary.Add("Cancel", "_Cancel");
            _dictionary.Add("Error", "Error");
            _dictionary.Add("Shortcuts", "Shortcuts");
            _dictionary.Add("Search", "Search");
            _dictionary.Add("Clear", "Clear");
            _dictionary.Add("Import", "Import");
            _dictionary.Add("ImportXml", "Import from XML file");
            _dictionary.Add("ImportCfg", "Import from CFG file");
            _dictionary.Add("ImportHtml", "Import bookmarks from HTML file");
            _dictionary.Add("ImportTitle", "Import from file...");
            _dictionary.Add("Export", "Export");
            _dictionary.Add("ExportXml", "Export to XML file");
            _dictionary.Add("ExportHtml", "Export bookmarks to HTML file");
            _dictionary.Add("ExportTitle", "Export to file...");
            _dictionary.Add("Add", "Add");
            _dictionary.Add("Remove", "Remove");
            _dictionary.Add("MoreOptions", "More options");
            _dictionary.Add("ChangeIcon", "Change icon");
            _dictionary.Add("ResetIcon", "Reset icon");
            _dictionary.Add("SelectFrom", "Select from");
            _dictionary.Add("IconsSubfolder", "Icons _subfolder");
            _dictionary.Add("Or", "or");
            _dictionary.Add("ShowNames", "Show _names");
            _dictionary.Add("BrowseFolder", "Browse f_older");
            _dictionary.Add("BrowseFolderTitle", "Please select a folder");
            _dictionary.Add("BrowseFile", "Browse fi_le");
            _dictionary.Add("BrowseFileTitle", "Please select a file");
            _dictionary.Add("AllFiles", "All files");
            _dictionary.Add("Name", "_Name");
            _dictionary.Add("Path", "_Path");
            _dictionary.Add("Parameters", "Para_meters");
            _dictionary.Add("StartIn", "S_tart in");
            _dictionary.Add("RunAsAdministrator", "Run as _administrator");
            _dictionary.Add("DynamicContent", "_Dynamic content");
            _dictionary.Add("WindowStyle", "_Window style");
            _dictionary.Add("StyleNormal", "Normal");
            _dictionary.Add("StyleMinimized", "Minimized");
            _dictionary.Add("StyleMaximized", "Maximized");
            _dictionary.Add("StyleHidden", "Hidden");
            _dictionary.Add("Execute", "Execute");
            _dictionary.Add("ExecuteAll", "Execute all contained");
            _dictionary.Add("OpenWith", "Open with...");
            _dictionary.Add("OpenContainingFolder", "Open containing folder");
            _dictionary.Add("Sort", "Sort");
            _dictionary.Add("Cut", "Cut");
            _dictionary.Add("Copy", "Copy");
            _dictionary.Add("Paste", "Paste");
            _dictionary.Add("SelectAll", "Select all");
            _dictionary.Add("ExpandAll", "Expand all");
            _dictionary.Add("CollapseAll", "Collapse all");
            _dictionary.Add("MoveUp", "Move up");
            _dictionary.Add("MoveDown", "Move down");
            _dictionary.Add("MoveOneLevelUp", "Move one level up");
            _dictionary.Add("MoveOneLevelDown", "Move one level down");
            _dictionary.Add("ReloadIcons", "Reload icons");
            _dictionary.Add("ToolbarPosition", "Toolbar position");
            _dictionary.Add("ToolbarTop", "Top");
            _dictionary.Add("ToolbarLeft", "Left");
            _dictionary.Add("ToolbarHidden", "Hidden");
            _dictionary.Add("Undo", "Undo");
            _dictionary.Add("Redo", "Redo");
            _dictionary.Add("Settings", "Settings");
            _dictionary.Add("GeneralSettings", "_General");
            _dictionary.Add("AutoStart", "Auto start at _user logon");
            _dictionary.Add("AutoCheckUpdates", "Automatically chec_k for updates");
            _dictionary.Add("AlwaysOnTop", "Always on _top");
            _dictionary.Add("Language", "Language");
            _dictionary.Add("LogLevel", "Log level");
            _dictionary.Add("LogLevelNone", "None");
            _dictionary.Add("LogLevelErrors", "Errors only");
            _dictionary.Add("LogLevelAll", "All messages");
            _dictionary.Add("UseGpu", "Use _hardware acceleration to render the user interface");
            _dictionary.Add("AppearanceSettings", "_Appearance");
            _dictionary.Add("ShowTrayIcon", "Show _notification tray icon");
            _dictionary.Add("ShowDesktopIcon", "Show _desktop icon");
            _dictionary.Add("AllowMovement", "Allow desktop icon _movement");
            _dictionary.Add("Size", "Si_ze");
            _dictionary.Add("Border", "_Border");
            _dictionary.Add("Opacity", "_Opacity");
            _dictionary.Add("AccentColor", "_Accent color");
            _dictionary.Add("ChangeColor", "Change color");
            _dictionary.Add("FontFamily", "_Font family");
            _dictionary.Add("FontSize", "_Font size");
            _dictionary.Add("IconSize", "_Icon size");
            _dictionary.Add("Red", "_Red");
            _dictionary.Add("Green", "_Green");
            _dictionary.Add("Blue", "_Blue");
            _dictionary.Add("Alpha", "_Alpha");
            _dictionary.Add("HexColor", "_Hex Color");
            _dictionary.Add("SearchSettings", "_Search");
            _dictionary.Add("SearchPrefix", "Search provider URL prefix");
            _dictionary.Add("SearchTheInternet", "Search the Internet...");
            _dictionary.Add("ShortcutsSettings", "_Shortcuts");
            _dictionary.Add("AutoSelect", "Auto select a n_ew shortcut");
            _dictionary.Add("ConfirmDeletion", "Confirm shortcut de_letion");
            _dictionary.Add("TextWrapping", "Use text _wrapping");
            _dictionary.Add("ContextMenuSettings", "_Context menu");
            _dictionary.Add("AutoAccessKeys", "Auto assign access _keys");
            _dictionary.Add("DisplayTooltips", "Dis_play context menu tooltips");
            _dictionary.Add("UseDoubleClick", "Double click to open the conte_xt menu");
            _dictionary.Add("UseAccentColor", "Use _accent color in context menu");
            _dictionary.Add("DynamicContentSettings", "_Dynamic content");
            _dictionary.Add("DisplayExtensions", "Displa_y file extensions");
            _dictionary.Add("HiddenFiles", "Include hidden f_iles");
            _dictionary.Add("HiddenFolders", "Include hidden f_olders");
            _dictionary.Add("DynamicContentMaxFolders", "Maximum dynamically loaded subfolde_rs in a folder");
            _dictionary.Add("DynamicContentMaxFiles", "Maximum dynamically loaded _files from a folder");
            _dictionary.Add("GlobalHotkeys", "Global _hotkeys");
            _dictionary.Add("OpenSearchBox", "Open global shortcuts search box");
            _dictionary.Add("OpenOnCursorPosition", "Open shortcuts context menu on mouse cursor position");
            _dictionary.Add("OpenConfigurationWindow", "Open configuration window");
            _dictionary.Add("ToggleAlwaysOnTop", "Toggle always on top");
            _dictionary.Add("Updates", "Updates");
            _dictionary.Add("NewVersionAvailable", "New version available");
            _dictionary.Add("NewVersionAvailableMessage", "There is a newer version available for download. Please use the Updates tab to get the latest version.");
            _dictionary.Add("CheckForUpdates", "_Check for updates");
            _dictionary.Add("DownloadSelectedFiles", "_Download selected files");
            _dictionary.Add("WhatIsNew", "What's _new in recent versions");
            _dictionary.Add("File", "File");
            _dictionary.Add("FileSize", "Size");
            _dictionary.Add("ServerVersion", "Server version");
            _dictionary.Add("LocalVersion", "Local version");
            _dictionary.Add("Description", "Description");
            _dictionary.Add("NotInstalled", "Not installed");
            _dictionary.Add("MainExecutableFile", "Main executable file");
            _dictionary.Add("TranslationFileFor", "Translation file for");
            _dictionary.Add("CheckFailureFormat", "The returned response is a captive portal/DNS/VPN redirect which does not match the expected format.");
            // The update check appends a space and the numeric HTTP status code to this text.
            _dictionary.Add("CheckFailureStatus", "The check for updates was not successful. Response status code was:");
            _dictionary.Add("About", "About");
            _dictionary.Add("AllRightsReserved", "All rights reserved.");
            _dictionary.Add("PublishedBy", "Published by");
            _dictionary.Add("LicensedTo", "This product is licensed to");
            _dictionary.Add("ExpiresOn", "Expires on");
            _dictionary.Add("ApplyLicense", "_Apply license");
            _dictionary.Add("RenewLicense", "_Renew license");
            _dictionary.Add("EnterLicense", "Enter your license data");
            _dictionary.Add("LicenseNotice", "Development is supported by user donations. If this software is useful to you, please consider becoming a registered user by making a one time donation. Paste here your license data available in My Account area of the website. Thank you for your support.");
            _dictionary.Add("MyAccount", "_My Account");
            _dictionary.Add("DoNotShowAgain", "_Do not show again");
            _dictionary.Add("Confirmation", "Confirmation");
            _dictionary.Add("RemoveShortcutMessage", "Are you sure you want to remove this shortcut?");
        }
    }
}
