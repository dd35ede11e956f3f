/*
 * Filters a tree of shortcuts by free text and acts on the chosen result. Each change to
 * SearchText runs SearchShortcuts over the data service's shortcut tree. The search stores the
 * sorted matches as the CollectionViewSource's source and sets the flag that
 * IsSearchResultsVisible reads. ActionCommand then either hands the selected shortcut on through
 * the event aggregator or reveals it in the tree by expanding its ancestors. OpenFolderCommand and
 * OpenWithCommand publish one-off executable shortcuts, and IsExternal switches both the match
 * rule and what Execute does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Data;
using System.Windows.Input;
using wellevia.Common;
using wellevia.Data;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Extensions;
using wellevia.Interfaces;
using wellevia.Services;

namespace wellevia.ViewModels
{
    internal class FindViewModel : ObservableObject, IViewModel
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDataService _dataService;
        private readonly IImageService _imageService;

        /// <summary>
        /// Holds the filtered results; its Source is replaced as a whole on each search rather than
        /// changed in place.
        /// </summary>
        private readonly CollectionViewSource _shortcuts = new CollectionViewSource();
        private string _searchText;
        private Shortcut _selectedShortcut;
        /// <summary>
        /// Set only by SearchShortcuts; it is left as it was when the shortcut list is null, and
        /// set false when the text is blank.
        /// </summary>
        private bool _hasResults;
        private ICommand _actionCommand;
        private RelayCommand<Shortcut> _openFolderCommand;
        private RelayCommand<Shortcut> _openWithCommand;

        //constructor
        #region Constructor

        internal FindViewModel(IEventAggregator eventAggregator, IDataService dataService, IImageService imageService, bool isExternal)
        {
            _eventAggregator = eventAggregator;
            _dataService = dataService;
            _imageService = imageService;
            IsExternal = isExternal;
        }

        #endregion

        //properties
        #region Properties

        public IDataService DataService => _dataService;

        public string SearchText
        {
            get { return _searchText; }
            // Order matters: the search runs after the new text is stored, and
            // IsSearchResultsVisible is raised afterwards because it depends on the freshly set
            // _hasResults.
            set
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));

                SearchShortcuts(_dataService.Data.Shortcuts);
                OnPropertyChanged(nameof(IsSearchResultsVisible));
            }
        }
        public Shortcut SelectedShortcut
        {
            get { return _selectedShortcut; }
            set
            {
                // Clears the highlight on the outgoing item only; the new item's IsSelected is set
                // by the Execute action, not here.
                if (_selectedShortcut != null)
                    _selectedShortcut.IsSelected = false;
                _selectedShortcut = value;
                OnPropertyChanged(nameof(SelectedShortcut));
            }
        }
        public CollectionViewSource Shortcuts => _shortcuts;
        
        /// <summary>
        /// True only with non-empty text and at least one result; with null text the ?. yields
        /// null, which compares as false.
        /// </summary>
        public bool IsSearchResultsVisible => _searchText?.Length > 0 && _hasResults;

        public bool IsExternal { get; set; }
        
        public ICommand ActionCommand => _actionCommand ??= new RelayCommand<string>(ExecuteActionCommand);
        public ICommand OpenFolderCommand => _openFolderCommand ??= new RelayCommand<Shortcut>(ExecuteOpenFolderCommand);
        public ICommand OpenWithCommand => _openWithCommand ??= new RelayCommand<Shortcut>(ExecuteOpenWithCommand);

        #endregion

        //public methods
        #region Public

        public void Unsubscribe()
        {
        }

        #endregion

        //private methods
        #region Private

        private void SearchShortcuts(IEnumerable<Shortcut> shortcuts)
        {
            // A null list leaves both the results and _hasResults as they were.
            if (shortcuts != null)
            {
                // Blank text, e.g. three spaces, hides the results by clearing _hasResults but
                // keeps the previous Source in place.
                if (string.IsNullOrWhiteSpace(_searchText.Trim()))
                {
                    _hasResults = false;
                    return;
                }

                List<Shortcut> filteredNodes = new List<Shortcut>();
                // Walks the tree depth-first with an explicit stack instead of recursion.
                Stack<Shortcut> workItems = new Stack<Shortcut>();
                shortcuts.ForEach(workItems.Push);

                while (workItems.Count > 0)
                {
                    Shortcut item = workItems.Pop();

                    // External mode needs both a non-blank Path and a non-blank Name, and excludes
                    // items named "-" before testing either field. The normal mode accepts a Path
                    // match alone and applies the "-" exclusion only to the Name test.
                    if (IsExternal)
                    {
                        // Matching is an ordinal, case-insensitive substring test, so "NOTE" finds
                        // "Notepad".
                        if (!string.IsNullOrWhiteSpace(item.Path) &&
                            !string.IsNullOrWhiteSpace(item.Name) &&
                            item.Name != "-" &&
                            (item.Path.IndexOf(_searchText, 0, StringComparison.OrdinalIgnoreCase) != -1 ||
                             item.Name.IndexOf(_searchText, 0, StringComparison.OrdinalIgnoreCase) != -1))
                        {
                            filteredNodes.Add(item);
                        }
                    }
                    else if ((!string.IsNullOrWhiteSpace(item.Path) &&
                              item.Path.IndexOf(_searchText, 0, StringComparison.OrdinalIgnoreCase) != -1) ||
                             (!string.IsNullOrWhiteSpace(item.Name) &&
                              item.Name.IndexOf(_searchText, 0, StringComparison.OrdinalIgnoreCase) != -1 &&
                              item.Name != "-"))
                    {
                        filteredNodes.Add(item);
                    }

                    if (item.Shortcuts != null)
                    {
                        // Children are pushed whether or not the parent matched, so a match deep
                        // inside a non-matching folder is still found.
                        item.Shortcuts.ForEach(workItems.Push);
                    }
                }

                // Matches are sorted by Name; the internet-search entry is added after sorting, so
                // it always sits last.
                List<Shortcut> results = filteredNodes.OrderBy(x => x.Name).ToList();

                if (!string.IsNullOrWhiteSpace(_dataService.Data.Settings.SearchPrefix))
                {
                    // The SearchText is URL-encoded and appended to the configured prefix; for
                    // example, "a b" becomes "a+b".
                    string url = _dataService.Data.Settings.SearchPrefix + WebUtility.UrlEncode(SearchText);
                    Shortcut searchShortcut = new Shortcut
                    {
                        Name = TranslationService.GetValue("SearchTheInternet"),
                        Path = url,
                        ExpandedPath = url,
                        Type = ShortcutType.Search,
                        Image = _imageService.LoadIconFromResource("search")
                    };
                    results.Add(searchShortcut);
                }

                _shortcuts.Source = results;
                // True whenever the search entry was added, even if no shortcut matched.
                _hasResults = results.Any();
            }
        }

        internal void ExecuteActionCommand(string parameter)
        {
            switch (parameter)
            {
                case "Execute":

                    // Nothing happens when no result is selected.
                    if (SelectedShortcut != null)
                    {
                        // In external mode the selected shortcut is executed and the search is
                        // closed, without touching the tree.
                        if (IsExternal)
                        {
                            _eventAggregator.Publish(new ExecuteShortcutEvent(SelectedShortcut));
                            _eventAggregator.Publish(new CloseSearchEvent());
                            return;
                        }

                        // A search entry is launched and the search reset; SelectedShortcut is
                        // cleared first, so the old item's highlight is removed.
                        if (SelectedShortcut.Type == ShortcutType.Search)
                        {
                            _eventAggregator.Publish(new ExecuteShortcutEvent(SelectedShortcut));
                            SelectedShortcut = null;
                            SearchText = string.Empty;
                        }
                        else
                        {
                            // Other shortcuts are not launched here: their ancestors are expanded
                            // and they are marked selected, which reveals them in the tree.
                            ExpandParent(SelectedShortcut);
                            SelectedShortcut.IsSelected = true;
                        }
                    }

                    break;
                case "ClearSearch":
                    // Clearing goes through the SearchText setter, so the results are hidden by
                    // the blank-text branch of SearchShortcuts.
                    SearchText = string.Empty;
                    break;
            }
        }

        private void ExecuteOpenFolderCommand(Shortcut shortcut)
        {
            // Runs Explorer from the Windows folder with /select, which opens the containing
            // folder with the item highlighted; the expanded path is quoted so spaces survive.
            string explorerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");

            _eventAggregator.Publish(new ExecuteShortcutEvent(new Shortcut
            {
                Path = explorerPath,
                ExpandedPath = explorerPath,
                Type = ShortcutType.Executable,
                Parameters = "/select, \"" + shortcut.ExpandedPath + "\""
            }));
        }

        private void ExecuteOpenWithCommand(Shortcut shortcut)
        {
            // Runs rundll32 with shell32's OpenAs_RunDLL entry, which shows the Open With dialog
            // for the file; the path is passed without quotes.
            string rundll32Path = Path.Combine(Environment.SystemDirectory, "rundll32.exe");

            _eventAggregator.Publish(new ExecuteShortcutEvent(new Shortcut
            {
                Path = rundll32Path,
                ExpandedPath = rundll32Path,
                Type = ShortcutType.Executable,
                Parameters = Path.Combine(Environment.SystemDirectory, "shell32.dll") + ",OpenAs_RunDLL " + shortcut.ExpandedPath
            }));
        }

        /// <summary>
        /// Recurses up the Parent chain, expanding every ancestor up to the root; a root-level
        /// shortcut changes nothing.
        /// </summary>
        private static void ExpandParent(Shortcut shortcut)
        {
            if (shortcut.Parent != null)
            {
                shortcut.Parent.IsExpanded = true;
                ExpandParent(shortcut.Parent);
            }
        }

        #endregion
    }
}
