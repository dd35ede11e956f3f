/*
 * Builds a flat, name-sorted list of the shortcuts in the data service's tree and filters it as
 * the user types. The constructor flattens the tree once into Shortcuts.Source. Each change to
 * SearchText reapplies a case-insensitive filter to the default view of that source, selects the
 * first match and refreshes the flag behind IsSearchResultsVisible. The ClearSearch command resets
 * the text and selection by the same path.
 */
using wellevia.Common;
using wellevia.Extensions;
using wellevia.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace wellevia.ViewModels
{
    internal class SearchViewModel : ObservableObject, IViewModel
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDataService _dataService;

        private CollectionViewSource _shortcuts = new CollectionViewSource();
        private RelayCommand<string> _actionCommand;
        private string _searchText = string.Empty;
        /// <summary>
        /// True only while non-blank search text has at least one match.
        /// </summary>
        private bool _hasResults;
        private Data.Shortcut _selectedShortcut;

        internal SearchViewModel(IDataService dataService)
        {
            _dataService = dataService;
            FlattenTree(_dataService.Data.Shortcuts);
        }


        // Properties
        public IDataService DataService => _dataService;
        public CollectionViewSource Shortcuts => _shortcuts;

        public Data.Shortcut SelectedShortcut
        {
            get => _selectedShortcut;
            set
            {
                _selectedShortcut = value;
                OnPropertyChanged("SelectedShortcut");
            }
        }

        public string SearchText
        {
            get => _searchText;
            // FilterTree must run before IsSearchResultsVisible is raised, since it updates
            // _hasResults, which that property reads.
            set
            {
                _searchText = value;
                OnPropertyChanged("SearchText");
                FilterTree();
                OnPropertyChanged("IsSearchResultsVisible");
            }
        }
        public ICommand ActionCommand => _actionCommand ?? (_actionCommand = new RelayCommand<string>(ExecuteActionCommand));
        /// <summary>
        /// Whitespace-only text has a length above zero, but FilterTree sets _hasResults to false
        /// for it, so the results stay hidden.
        /// </summary>
        public bool IsSearchResultsVisible => _searchText?.Length > 0 && _hasResults;

        public void Unsubscribe()
        {
            // Does nothing
        }

        private void ExecuteActionCommand(string parameter)
        {
            // Any other parameter is ignored.
            if (parameter == "ClearSearch")
            {
                SearchText = string.Empty;
                SelectedShortcut = null;
            }
        }

        /// <summary>
        /// Depth-first walk with an explicit stack: a node is kept if it has a non-blank Path and a
        /// Name that is non-blank and not "-", and its children are pushed whether or not it was
        /// kept, so items under a pathless folder still appear.
        /// </summary>
        private void FlattenTree(IEnumerable<Data.Shortcut> shortcuts)
        {
            // With null input Source stays unset, so FilterTree gets no view and does nothing.
            if (shortcuts != null)
            {
                var result = new List<Data.Shortcut>();
                var stack = new Stack<Data.Shortcut>();
                shortcuts.ForEach(x => stack.Push(x));

                while (stack.Count > 0)
                {
                    var current = stack.Pop();

                    if (!string.IsNullOrWhiteSpace(current.Path) && !string.IsNullOrWhiteSpace(current.Name) && current.Name != "-")
                    {
                        result.Add(current);
                    }

                    if (current.Shortcuts != null)
                    {
                        current.Shortcuts.ForEach(x => stack.Push(x));
                    }
                }

                Shortcuts.Source = result.OrderBy(x => x.Name);
            }
        }

        private void FilterTree()
        {
            var view = CollectionViewSource.GetDefaultView(Shortcuts.Source);

            if (view != null)
            {
                // Blank text removes the filter so the whole list shows again.
                if (string.IsNullOrWhiteSpace(_searchText.Trim()))
                {
                    view.Filter = null;
                    SelectedShortcut = null;
                    view.Refresh();

                    _hasResults = false;
                }
                else
                {
                    // look in Name and Path
                    var nameCheck = new Predicate<object>((x) => { return ((Data.Shortcut)x).Name.IndexOf(_searchText, 0, StringComparison.OrdinalIgnoreCase) >= 0; });
                    // Both checks use the untrimmed text, so " doc" with a leading space matches
                    // only where that space also occurs, while "doc" matches "My Documents".
                    var pathCheck = new Predicate<object>((x) => { return ((Data.Shortcut)x).Path.IndexOf(_searchText, 0, StringComparison.OrdinalIgnoreCase) >= 0; });
                    view.Filter = (c) => { return nameCheck(c) || pathCheck(c); };

                    // Selects the first match, or null when none, and moves the view's current
                    // item to it.
                    SelectedShortcut = view.Cast<Data.Shortcut>().FirstOrDefault();
                    view.MoveCurrentToFirst();

                    if (view.Cast<object>().Count() > 0)
                    {
                        _hasResults = true;
                    }
                    else
                    {
                        _hasResults = false;
                    }
                }
            }
        }
    }
}
