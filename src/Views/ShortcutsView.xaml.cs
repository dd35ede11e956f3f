/*
 * Code-behind for a shortcut tree with a configurable toolbar. When a ShortcutsViewModel becomes
 * the DataContext, it restores the saved side-column widths and toolbar button flags from the view
 * model's settings and subscribes to reload and focus events. On unload it writes those values
 * back and removes the subscriptions. Between those points, mouse and key handlers turn gestures
 * into drag data, DropEvent and ExecuteShortcutEvent messages on the event aggregator, and
 * direction names passed to ActionCommand. Focus events clear container selection and then focus
 * the last given shortcut once the dispatcher reaches background priority.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Serialization;
using wellevia.Data;
using wellevia.Enums;
using wellevia.Events;
using wellevia.ViewModels;

namespace wellevia.Views;

/// <summary>
/// Interaction logic for ShortcutsView.xaml
/// </summary>
public partial class ShortcutsView
{
    /// <summary>
    /// Set and cleared by the context menu opened and closed handlers, so that moving the mouse
    /// with the left button held while a menu is open does not start a drag.
    /// </summary>
    private bool _contextMenuIsOpen;
    /// <summary>
    /// Ids returned by Subscribe. Ids from every DataContext change accumulate here, and OnUnloaded
    /// unsubscribes all of them through whichever view model _vm holds at that time.
    /// </summary>
    private List<Guid> _subscribers = new List<Guid>();
    /// <summary>
    /// Captured in PreviewMouseLeftButtonDown relative to the root element (GetPosition(null)), so
    /// TreeView_MouseMove compares it with a point in the same coordinates.
    /// </summary>
    private Point _dragStartPoint;
    private ShortcutsViewModel? _vm;
    /// <summary>
    /// The container that last raised the item-selected event; the move buttons scroll it into view
    /// after moving.
    /// </summary>
    private TreeViewItem? _selectedTreeViewItem;

    public ShortcutsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Unloaded += OnUnloaded;
        SizingGrid.SizeChanged += SizingGrid_SizeChanged;
    }

    ~ShortcutsView()
    {
    }

    /// <summary>
    /// Only a ShortcutsViewModel is acted on; any other new DataContext leaves _vm and the layout
    /// unchanged.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is ShortcutsViewModel vm)
        {
            _vm = vm;
            _subscribers.Add(_vm.EventAggregator.Subscribe<ReloadEvent>(OnReloadEvent));
            _subscribers.Add(_vm.EventAggregator.Subscribe<FocusEvent>(OnFocusEvent));

            if (_vm.DataService.Data.Settings.Position != null)
            {
                MainGrid.ColumnDefinitions[0].Width = new GridLength(_vm.DataService.Data.Settings.Position.TreeLeft, GridUnitType.Pixel);
                MainGrid.ColumnDefinitions[2].Width = new GridLength(_vm.DataService.Data.Settings.Position.TreeRight, GridUnitType.Pixel);
                ScrollViewer?.Focus();
            }

            // Character i drives both context menu item i and toolbar child i, and only '1' means
            // shown. For example, "101" shows and checks entries 0 and 2 and collapses entry 1.
            // The string must not be longer than either collection.
            string toolbarButtons = _vm.DataService.Data.Settings.ToolbarButtons;
            for (int i = 0; i < toolbarButtons.Length; i++)
            {
                if (ToolbarBorder.ContextMenu.Items[i] is MenuItem menuItem)
                {
                    menuItem.IsChecked = toolbarButtons[i] == '1';
                }
                ToolbarWrapPanel.Children[i].Visibility = toolbarButtons[i] == '1' ? Visibility.Visible : Visibility.Collapsed;
            }
        }

    }

    /// <summary>
    /// Requires _vm to have been set by OnDataContextChanged. Widths are stored as ActualWidth
    /// truncated to int, and a missing Position is created first.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_vm!.DataService.Data.Settings.Position == null)
        {
            _vm.DataService.Data.Settings.Position = new Position();
        }
        _vm!.DataService.Data.Settings.Position.TreeLeft = (int)MainGrid.ColumnDefinitions[0].ActualWidth;
        _vm.DataService.Data.Settings.Position.TreeRight = (int)MainGrid.ColumnDefinitions[2].ActualWidth;

        // Only Button children are counted, in panel order, so visible, collapsed, visible yields
        // "101". This is the same format OnDataContextChanged reads.
        List<Button> buttons = ToolbarWrapPanel.Children.OfType<Button>().ToList();
        StringBuilder strBuilder = new StringBuilder();
        for (int i = 0; i < buttons.Count(); i++)
        {
            strBuilder.Append(buttons[i].Visibility == Visibility.Visible ? '1' : '0');
        }
        _vm.DataService.Data.Settings.ToolbarButtons = strBuilder.ToString();

        foreach (var id in _subscribers)
        {
            _vm.EventAggregator.Unsubscribe(id);
        }
    }

    /// <summary>
    /// When the available width drops below MainGrid's current width, both outer columns reset to
    /// 144 pixels. Growing the window never changes them here.
    /// </summary>
    private void SizingGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.NewSize.Width < MainGrid.ActualWidth)
        {
            MainGrid.ColumnDefinitions[0].Width = new GridLength(144, GridUnitType.Pixel);
            MainGrid.ColumnDefinitions[2].Width = new GridLength(144, GridUnitType.Pixel);
        }
    }

    /// <summary>
    /// A drop on empty tree space publishes no parent and int.MinValue. That is the same index
    /// TreeViewItem_Drop sends when dropping onto the body of an item rather than above it.
    /// </summary>
    private void TreeView_Drop(object sender, DragEventArgs e)
    {
        _vm!.EventAggregator.Publish(new DropEvent(e.Data, null, int.MinValue));
    }

    private void TreeView_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_vm!.SelectedNodes.Any())
        {
            // Walks backwards by index so that entries dropping out of SelectedNodes as they are
            // deselected do not shift items not yet visited. An exception on one node is swallowed
            // so the remaining nodes are still processed.
            for (int i = _vm.SelectedNodes.Count - 1; i >= 0; i--)
            {
                try
                {
                    if (_vm.SelectedNodes[i] != null)
                    {
                        _vm.SelectedNodes[i].IsSelected = false;
                    }
                }
                catch { }
            }
        }


        ScrollViewer?.Focus();
    }

    private void TreeView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragStartPoint = e.GetPosition(null);
    }

    private void TreeView_MouseMove(object sender, MouseEventArgs e)
    {
        // A drag starts only when all of these hold: the left button is down, the source is a
        // TextBlock or Image, no context menu is open, the move exceeds the system drag distance
        // on either axis, and the tree's selected value is a Shortcut.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            if (e.OriginalSource is TextBlock || e.OriginalSource is Image)
            {
                if (_contextMenuIsOpen)
                {
                    return;
                }

                Point currentPosition = e.GetPosition(null);
                Vector diff = _dragStartPoint - currentPosition;

                if (!(Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                      Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance))
                {
                    return;
                }

                if (TreeView.SelectedValue is Shortcut)
                {
                    // All of SelectedNodes are dragged, not only the item under the mouse.
                    DataObject dataObject = this.GetDataObject(_vm!.SelectedNodes);
                    DragDrop.DoDragDrop(TreeView, dataObject, DragDropEffects.Move | DragDropEffects.Copy | DragDropEffects.Scroll);
                }
            }
        }
    }

    /// <summary>
    /// Packs the shortcuts three ways: the live List&lt;Shortcut&gt; under its type name, XML text
    /// under a custom format, and, for web links only, temp .url files plus text/x-moz-url entries.
    /// </summary>
    private DataObject GetDataObject(ObservableCollection<Shortcut> shortcuts)
    {
        DataObject dataObject = new DataObject();
        dataObject.SetData(shortcuts.ToList());

        XmlSerializer serializer = new XmlSerializer(typeof(List<Shortcut>));

        using (StringWriter textWriter = new StringWriter())
        {
            serializer.Serialize(textWriter, shortcuts.ToList());
            dataObject.SetData("WelleviaRun.ShortcutsList", textWriter.ToString());
        }

        List<string> paths = new List<string>();
        List<MemoryStream> mozUrls = new List<MemoryStream>();
        foreach (var shortcut in shortcuts)
        {
            string? uriString = (string.IsNullOrWhiteSpace(shortcut.Path)) ? 
                null : Environment.ExpandEnvironmentVariables(shortcut.Path).Trim('\"');

            if (Uri.TryCreate(uriString, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                // Invalid file-name characters are removed, so a name "A/B" becomes "AB.url" in
                // the temp folder. An existing file with that name is overwritten, since append is
                // false.
                string name = string.Join("", shortcut.Name.Split(Path.GetInvalidFileNameChars()));
                var path = Path.Combine(Path.GetTempPath(), name + ".url");

                using (StreamWriter sw = new StreamWriter(path, false, new UTF8Encoding(false))) 
                {
                    sw.WriteLine("[InternetShortcut]");
                    sw.WriteLine("URL=" + uriString);
                }
                // Both lists insert at the front, so both arrays come out in reverse shortcut
                // order but stay aligned index for index.
                paths.Insert(0, path);

                // UTF-16 text of the form "url\nname" with a trailing NUL, the layout of the
                // text/x-moz-url format.
                MemoryStream memory = new MemoryStream(Encoding.Unicode.GetBytes(uriString + "\n" + shortcut.Name + "\0"));
                mozUrls.Insert(0, memory);
            }
        }           

        // The file-drop and moz formats are added only when at least one shortcut had an http or
        // https path.
        if (paths.Any())
        {
            dataObject.SetData(DataFormats.FileDrop, paths.ToArray());
            dataObject.SetData("text/x-moz-url", mozUrls.ToArray());
        }
        return dataObject;
    }

    private void TreeView_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        // Tab with nothing selected selects the first top-level shortcut. With an empty tree,
        // focus moves to the splitter and the next check marks the key handled.
        if (e.Key == Key.Tab && _vm!.SelectedShortcut == null)
        {
            Shortcut? shortcut = _vm.DataService.Data.Shortcuts.FirstOrDefault();
            if (shortcut != null)
            {
                shortcut.IsSelected = true;
                e.Handled = true;
                return;
            }
            else
            {
                TreeViewGridSplitter?.Focus();
            }
        }

        // With no selected shortcut, every key is consumed here and none of the actions below run.
        if (_vm!.SelectedShortcut == null)
        {
            e.Handled = true;
            return;
        }

        TreeViewItem? tvi = e.OriginalSource as TreeViewItem;

        if (e.Key == Key.Return)
        {
            _vm.EventAggregator.Publish(new ExecuteShortcutEvent(_vm.SelectedShortcut));
            tvi?.BringIntoView();
            e.Handled = true;
        }

        if (e.KeyboardDevice.Modifiers == ModifierKeys.Control)
        {
            switch (e.Key)
            {
                case Key.Up:
                {
                    // Direction names are passed as strings, e.g. "Up", and the view model
                    // interprets them. Up and Down also scroll the source container into view;
                    // Left and Right do not.
                    _vm.ActionCommand.Execute(nameof(Direction.Up));
                    tvi?.BringIntoView();
                    e.Handled = true;
                    break;
                }
                case Key.Down:
                {
                    _vm.ActionCommand.Execute(nameof(Direction.Down));
                    tvi?.BringIntoView();
                    e.Handled = true;
                    break;
                }
                case Key.Left:
                {
                    _vm.ActionCommand.Execute(nameof(Direction.Left));
                    e.Handled = true;
                    break;
                }
                case Key.Right:
                {
                    _vm.ActionCommand.Execute(nameof(Direction.Right));
                    e.Handled = true;
                    break;
                }
            }
        }
    }

    private void TreeViewItem_Drop(object sender, DragEventArgs e)
    {
        // The top 10 pixels of an item mean "insert before it". For example, releasing 4 px below
        // the top of the third root item publishes a null parent and index 2. Lower on the item,
        // the drop goes into it with int.MinValue.
        bool top = e.GetPosition(sender as TreeViewItem).Y < 10;

        if (sender is TreeViewItem tvi && tvi.DataContext is Shortcut container)
        {
            if (top)
            {
                if (container.Parent == null)
                {
                    _vm!.EventAggregator.Publish(new DropEvent(e.Data, null, TreeView.Items.IndexOf(container)));
                }
                else
                {
                    _vm!.EventAggregator.Publish(new DropEvent(e.Data, container.Parent, container.Parent.Shortcuts.IndexOf(container)));
                }
            }
            else
            {
                _vm!.EventAggregator.Publish(new DropEvent(e.Data, container, int.MinValue));
            }
        }

        // Marked handled even when the sender is not a Shortcut container, so the bubbling drop
        // does not also reach TreeView_Drop.
        e.Handled = true;
    }

    /// <summary>
    /// Deferred to Background priority so it runs after pending higher-priority work such as
    /// layout, by which time containers for moved items can exist. An empty list gives a null item,
    /// no container, and Keyboard.Focus(null).
    /// </summary>
    private void RestoreSelectionAndFocus(IEnumerable<Shortcut> draggedNodes)
    {
        Dispatcher.BeginInvoke(() =>
        {
            var newFocusedItem = draggedNodes.LastOrDefault();            
            TreeViewItem? tvi = GetTreeViewItem(TreeView, newFocusedItem!);
            tvi?.Focus();
            tvi?.BringIntoView();
            Keyboard.Focus(tvi);
           
        }, DispatcherPriority.Background);

    }

    /// <summary>
    /// Depth-first search over generated containers only. Items whose containers were never
    /// generated (collapsed branches, virtualized rows) are not found, and the result is null.
    /// </summary>
    private static TreeViewItem? GetTreeViewItem(ItemsControl? parent, object item)
    {
        if (parent == null)
        {
            return null;
        }

        if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem container)
        {
            return container;
        }

        foreach (var subItem in parent.Items)
        {
            if (parent.ItemContainerGenerator.ContainerFromItem(subItem) is TreeViewItem parentContainer)
            {
                TreeViewItem? resultContainer = GetTreeViewItem(parentContainer, item);
                if (resultContainer != null)
                {
                    return resultContainer;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Clears IsSelected on every generated container at every depth; parent must not be null.
    /// </summary>
    private void ClearTreeSelection(ItemsControl? parent)
    {
        foreach (var subItem in parent!.Items)
        {
            if (parent.ItemContainerGenerator.ContainerFromItem(subItem) is TreeViewItem parentContainer)
            {
                parentContainer.IsSelected = false;
                ClearTreeSelection(parentContainer);
            }
        }
    }

    /// <summary>
    /// Selects the item and makes it SelectedShortcut before its context menu appears. Handling the
    /// event keeps ancestor TreeViewItems from receiving it as it bubbles.
    /// </summary>
    private void TreeViewItem_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is TreeViewItem tvi && tvi.DataContext is Shortcut shortcut)
        {
            shortcut.IsSelected = true;
            _vm!.SelectedShortcut = shortcut;
        }
        e.Handled = true;
    }

    private void TreeViewItem_OnItemSelected(object sender, RoutedEventArgs e)
    {
        // Any selection change clears the find text.
        _selectedTreeViewItem = e.OriginalSource as TreeViewItem;
        _vm!.FindViewModel.SearchText = string.Empty;
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        _vm!.ActionCommand.Execute(nameof(Direction.Up));
        _selectedTreeViewItem?.BringIntoView();
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        _vm!.ActionCommand.Execute(nameof(Direction.Down));
        _selectedTreeViewItem?.BringIntoView();
    }

    private void UserControl_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyboardDevice.Modifiers == ModifierKeys.Control && e.Key == Key.F)
        {
            FindView.SearchBox.Focus();
        }

        // Escape returns focus to the tree only when the search text is already empty.
        if (e.Key == Key.Escape && string.IsNullOrEmpty(this._vm!.FindViewModel.SearchText))
        {
            TreeView.Focus();
        }
    }

    private void OnReloadEvent(ReloadEvent e)
    {
        // Marshalled to the application dispatcher so the ItemsSource reset runs on the UI thread
        // whatever thread published the event.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            TreeView.ItemsSource = this._vm!.DataService.Data.Shortcuts;
        });
    }

    /// <summary>
    /// A null list only focuses the tree. Otherwise every container is deselected and focus moves
    /// to the last listed shortcut.
    /// </summary>
    private void OnFocusEvent(FocusEvent e)
    {
        if (e.Shortcuts == null)
        {
            TreeView.Focus();
        }
        else
        {
            ClearTreeSelection(TreeView);
            RestoreSelectionAndFocus(e.Shortcuts);
        }
    }

    private void ToolbarMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menuItem)
        {
            if (menuItem.Parent is ContextMenu menu)
            {
                // A menu item's position in the context menu picks the toolbar child at the same
                // index. IsChecked is read as it stands when the click arrives.
                var index = menu.Items.IndexOf(menuItem);
                var isChecked = menuItem.IsChecked;
                this.ToolbarWrapPanel.Children[index].Visibility = isChecked ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    private void ContextMenuOpened(object sender, RoutedEventArgs e)
    {
        _contextMenuIsOpen = true;
    }

    private void ContextMenuClosed(object sender, RoutedEventArgs e)
    {
        _contextMenuIsOpen = false;
    }

    private void OptionsButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            // Opening the menu in code lets a left click show it below the button. DataContext is
            // set explicitly because a ContextMenu does not inherit it from the button through the
            // visual tree.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.DataContext = this._vm!;
            button.ContextMenu.IsOpen = true;
        }
    }

    /// <summary>
    /// Same depth-first search over generated containers as GetTreeViewItem, as an instance method
    /// that accepts a null item.
    /// </summary>
    private TreeViewItem? FindContainer(ItemsControl? parent, object? item)
    {
        if (parent == null)
        {
            return null;
        }

        if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem container)
        {
            return container;
        }

        foreach (var subItem in parent.Items)
        {
            if (parent.ItemContainerGenerator.ContainerFromItem(subItem) is TreeViewItem parentContainer)
            {
                TreeViewItem? resultContainer = FindContainer(parentContainer, item);
                if (resultContainer != null)
                {
                    return resultContainer;
                }
            }
        }

        return null;
    }


}
