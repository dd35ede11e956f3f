/*
 * Keeps SelectedNodes equal to the tree's selected shortcuts by walking the whole tree and
 * subscribing to every shortcut list and every shortcut's property changes, then rebuilding on
 * each change. ActionCommand dispatches toolbar and menu actions by their string parameter. Add,
 * remove, move and sort run as undoable commands through this view model's own undo history. The
 * other actions publish events, open modals or edit the selected shortcuts directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using wellevia.Common;
using wellevia.Data;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Services;

namespace wellevia.ViewModels
{
    /// <summary>
    /// The Shortcuts tab: the tree's selection, the details of the selected shortcut, the toolbar
    /// and the options menu. Adds, removes and moves go through the undo history.
    /// </summary>
    internal class ShortcutsViewModel : ObservableObject
    {
        private readonly IDialogService _dialogService;
        private readonly IImageService _imageService;
        /// <summary>
        /// Created here rather than injected, so the Undo and Redo actions reach only commands run
        /// from this tab.
        /// </summary>
        private readonly IUndoService _undoService = new UndoService();
        private Shortcut _selectedShortcut;
        private RelayCommand<string> _actionCommand;

        internal ShortcutsViewModel(IEventAggregator eventAggregator, IDataService dataService, IDialogService dialogService, IImageService imageService)
        {
            EventAggregator = eventAggregator;
            DataService = dataService;
            _dialogService = dialogService;
            _imageService = imageService;
            FindViewModel = new FindViewModel(eventAggregator, dataService, imageService, false);

            // Refresh runs once at construction to subscribe to the whole tree and pick the
            // starting selection.
            Refresh();
        }

        public IEventAggregator EventAggregator { get; }
        public IDataService DataService { get; }
        public FindViewModel FindViewModel { get; }

        /// <summary>
        /// The shortcuts whose IsSelected is true, in tree order.
        /// </summary>
        public ObservableCollection<Shortcut> SelectedNodes { get; } = new ObservableCollection<Shortcut>();

        public Shortcut SelectedShortcut
        {
            get => _selectedShortcut;
            // Raises a change even for the same value, and also for ShortcutPath, which is read
            // from the selected shortcut.
            set
            {
                _selectedShortcut = value;
                OnPropertyChanged(nameof(SelectedShortcut));
                OnPropertyChanged(nameof(ShortcutPath));
            }
        }

        /// <summary>
        /// The selected shortcut's path; a new one reloads its image.
        /// </summary>
        public string ShortcutPath
        {
            get => _selectedShortcut?.Path;
            set
            {
                // With no selection, or an unchanged path, nothing is set and no image reload is
                // published.
                if (_selectedShortcut == null || _selectedShortcut.Path == value)
                {
                    return;
                }

                _selectedShortcut.Path = value;
                OnPropertyChanged(nameof(ShortcutPath));
                EventAggregator.Publish(new LoadImageEvent(_selectedShortcut));
            }
        }

        /// <summary>
        /// Created on first use and reused after that.
        /// </summary>
        public ICommand ActionCommand => _actionCommand ??= new RelayCommand<string>(ExecuteActionCommand);

        private void ExecuteActionCommand(string parameter)
        {
            // A copy of the selection at the time of the click, so later selection changes can't
            // alter what a command or the pending confirmation acts on.
            List<Shortcut> selected = SelectedNodes.ToList();

            switch (parameter)
            {
                case "Add":
                    // The new shortcut has an empty name and goes under the selected shortcut's
                    // parent, which is null when nothing is selected.
                    _undoService.Execute(new AddShortcutCommand(EventAggregator, new Shortcut { Name = string.Empty }, _selectedShortcut?.Parent, DataService.Data.Settings.AutoSelect));
                    break;

                case "Remove":
                    if (!selected.Any())
                    {
                        break;
                    }

                    // Without the confirmation setting, removal runs at once.
                    if (!DataService.Data.Settings.ConfirmDeletion)
                    {
                        _undoService.Execute(new RemoveShortcutsCommand(EventAggregator, DataService, selected));
                        break;
                    }

                    // Listens only while the question is open; Yes removes what was selected when
                    // it was asked.
                    var confirmation = new ConfirmationViewModel(EventAggregator, DataService, ConfirmationType.DeleteShortcut);
                    Guid id = Guid.Empty;
                    // id is declared before subscribing so the handler can unsubscribe itself, and
                    // the subscription is made before the modal opens so the handler is registered
                    // before it can close.
                    id = EventAggregator.Subscribe<ModalCloseEvent>(e =>
                    {
                        // Close events of other modals are ignored; the handler stays subscribed
                        // until this confirmation closes, whether the answer is yes or no.
                        if (e.ViewModel == confirmation)
                        {
                            EventAggregator.Unsubscribe(id);
                            if (e.Result)
                            {
                                _undoService.Execute(new RemoveShortcutsCommand(EventAggregator, DataService, selected));
                            }
                        }
                    });
                    EventAggregator.Publish(new ModalOpenEvent(confirmation));
                    break;

                // The parameter is the Direction member's name, so Enum.Parse turns it back into
                // the value.
                case nameof(Direction.Up):
                case nameof(Direction.Down):
                case nameof(Direction.Left):
                case nameof(Direction.Right):
                    if (selected.Any())
                    {
                        _undoService.Execute(MoveShortcutsCommand.ToDirection(EventAggregator, DataService, selected, Enum.Parse<Direction>(parameter)));
                    }
                    break;

                case "Sort":
                    if (_selectedShortcut != null)
                    {
                        Shortcut parent = _selectedShortcut.Parent;
                        // Sorts the selected shortcut's siblings by name, culture-aware and
                        // ignoring case; OrderBy is stable, so "beta", "Alpha", "alpha" become
                        // "Alpha", "alpha", "beta".
                        List<Shortcut> sorted = (parent?.Shortcuts ?? DataService.Data.Shortcuts).OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                        // The sorted list is both what the command records positions for and what
                        // it moves, while only the selected shortcut gets focus afterwards.
                        _undoService.Execute(new MoveShortcutsCommand(EventAggregator, DataService, sorted, new[] { _selectedShortcut }, () =>
                        {
                            // Publishes index i for sorted[i], from the first index upward.
                            for (int i = 0; i < sorted.Count; i++)
                            {
                                EventAggregator.Publish(new ShortcutMoveEvent(new[] { sorted[i] }, parent, i));
                            }
                        }));
                    }
                    break;

                case "Undo":
                    _undoService.Undo();
                    break;

                case "Redo":
                    _undoService.Redo();
                    break;

                case "ChangeIcon":
                    if (selected.Any())
                    {
                        EventAggregator.Publish(new ModalOpenEvent(new ImageSelectorViewModel(EventAggregator, DataService, _imageService, _dialogService, selected)));
                    }
                    break;

                case "ResetIcon":
                    // Clearing Icon and publishing a load request makes each shortcut's image load
                    // again without its custom icon.
                    foreach (Shortcut shortcut in selected)
                    {
                        shortcut.Icon = null;
                        EventAggregator.Publish(new LoadImageEvent(shortcut));
                    }
                    break;

                // ConfigViewModel runs the import or export when the selection closes.
                case "Import":
                    ShowSelection(selected, SelectionType.ImportXml, SelectionType.ImportCfg, SelectionType.ImportHtml);
                    break;

                case "Export":
                    ShowSelection(selected, SelectionType.ExportXml, SelectionType.ExportHtml);
                    break;

                case "ExpandAll":
                case "CollapseAll":
                    // Covers the whole tree from its roots, not only the selection.
                    SetExpanded(DataService.Data.Shortcuts, parameter == "ExpandAll");
                    break;

                case "ReloadIcons":
                    EventAggregator.Publish(new ReloadIconsEvent());
                    break;

                case "Execute":
                    if (_selectedShortcut != null)
                    {
                        EventAggregator.Publish(new ExecuteShortcutEvent(_selectedShortcut));
                    }
                    break;

                case "ExecuteAll":
                    // Runs only the selected shortcut's direct children; the copy is taken before
                    // any event is published.
                    _selectedShortcut?.Shortcuts.ToList().ForEach(x => EventAggregator.Publish(new ExecuteShortcutEvent(x)));
                    break;

                case "BrowseFile":
                    // A cancelled dialog returns null, so the current path is set back and the
                    // setter, seeing no change, does nothing.
                    ShortcutPath = _dialogService.BrowseForFile(TranslationService.GetValue("AllFiles") + " (*.*)|*.*", TranslationService.GetValue("BrowseFileTitle"), string.Empty) ?? ShortcutPath;
                    break;

                case "BrowseFolder":
                    ShortcutPath = _dialogService.BrowseForFolder(TranslationService.GetValue("BrowseFolderTitle")) ?? ShortcutPath;
                    break;
            }
        }

        private void ShowSelection(List<Shortcut> selected, params SelectionType[] types)
        {
            // Each option's label is the translation whose key is the SelectionType member's name.
            var options = types.Select(x => new SelectionData(x, TranslationService.GetValue(x.ToString()))).ToList();
            EventAggregator.Publish(new ModalOpenEvent(new SelectionViewModel(EventAggregator, selected, options)));
        }

        /// <summary>
        /// Depth-first over every level below the given shortcuts.
        /// </summary>
        private static void SetExpanded(IEnumerable<Shortcut> shortcuts, bool isExpanded)
        {
            foreach (Shortcut shortcut in shortcuts)
            {
                shortcut.IsExpanded = isExpanded;
                SetExpanded(shortcut.Shortcuts, isExpanded);
            }
        }

        /// <summary>
        /// Gathers the selected shortcuts again and watches every shortcut and list of the tree, so
        /// a later selection or change calls it once more.
        /// </summary>
        private void Refresh()
        {
            var selected = new List<Shortcut>();
            Watch(DataService.Data.Shortcuts, selected);

            // SelectedNodes is rebuilt only when the members or their order differ, so an
            // unchanged selection raises no collection change.
            if (!selected.SequenceEqual(SelectedNodes))
            {
                SelectedNodes.Clear();
                selected.ForEach(SelectedNodes.Add);
            }

            // When the current shortcut is no longer selected, the last selected in tree order
            // takes its place, or null if nothing is selected.
            if (!SelectedNodes.Contains(_selectedShortcut))
            {
                SelectedShortcut = SelectedNodes.LastOrDefault();
            }
        }

        private void Watch(ObservableCollection<Shortcut> shortcuts, List<Shortcut> selected)
        {
            // Removing before adding keeps one handler per list even though Refresh walks the tree
            // many times.
            shortcuts.CollectionChanged -= OnShortcutsChanged;
            shortcuts.CollectionChanged += OnShortcutsChanged;

            foreach (Shortcut shortcut in shortcuts)
            {
                shortcut.PropertyChanged -= OnShortcutPropertyChanged;
                shortcut.PropertyChanged += OnShortcutPropertyChanged;

                if (shortcut.IsSelected)
                {
                    selected.Add(shortcut);
                }
                // Each shortcut is visited before its children, which gives the tree order
                // SelectedNodes keeps.
                Watch(shortcut.Shortcuts, selected);
            }
        }

        /// <summary>
        /// Any change to any list in the tree rebuilds the selection, which also subscribes
        /// shortcuts that were just added.
        /// </summary>
        private void OnShortcutsChanged(object sender, NotifyCollectionChangedEventArgs e) => Refresh();

        private void OnShortcutPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Shortcut.IsSelected))
            {
                // Refresh alone keeps an earlier current shortcut that is still selected; with A
                // selected and B then selected too, it keeps A, and the next step makes B current.
                Refresh();

                // The last shortcut selected is the one the details show.
                if (sender is Shortcut { IsSelected: true } shortcut && SelectedNodes.Contains(shortcut))
                {
                    SelectedShortcut = shortcut;
                }
            }
        }
    }
}
