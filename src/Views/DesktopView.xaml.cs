/*
 * A small desktop window that opens shortcut menus when clicked and, while something is dragged
 * over it, shows a popup tree of the shortcuts to drop onto. Drops, help, configuration, image
 * loads and window moves are published as events on the shared aggregator rather than handled
 * here. The view also reacts to context-menu and error events. Folder-backed entries are filled in
 * on a background task when their menu item gets focus. Closing the left menu removes those
 * entries again, so each opening reads the folders afresh. A one-second, one-shot timer closes the
 * drop popup: every drag enter stops it, and every leave or drop restarts it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using wellevia.Data;
using wellevia.Events;
using wellevia.Interfaces;

namespace wellevia.Views;

public partial class DesktopView : Window
{
    private readonly IEventAggregator _eventAggregator;
    private readonly IDataService _dataService;

    /// <summary>
    /// ShowDesktopError handlers marshal to the dispatcher themselves, so that event can be
    /// published from any thread.
    /// </summary>
    internal DesktopView(IEventAggregator eventAggregator, IDataService dataService)
    {
        _eventAggregator = eventAggregator;
        _dataService = dataService;

        InitializeComponent();

        _eventAggregator.Subscribe<OpenContextMenuEvent>(OnOpenContextMenuEvent);
        _eventAggregator.Subscribe<ShowDesktopError>(OnShowDesktopError);
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // F1 publishes a help request with a fixed fragment for the help document.
        if (e.Key == Key.F1)
            _eventAggregator.Publish(new OpenHelpEvent("#page=6"));

        base.OnKeyDown(e);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Only a close made while Alt and F4 are both held is cancelled; closes from code or other
        // routes still go through.
        if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            if (Keyboard.IsKeyDown(Key.F4))
                e.Cancel = true;

        base.OnClosing(e);
    }

    private void TreeViewItem_Drop(object sender, DragEventArgs e)
    {
        // A drop in the top 10 pixels of an item inserts before it; anything lower drops into the
        // item. For example, Y = 4 gives top, and Y = 15 drops into the shortcut.
        var top = e.GetPosition(sender as IInputElement).Y < 10;

        // Restores the opacity saved by Window_DragEnter and starts the countdown that closes the
        // popup.
        _dataService.Data.Settings.Opacity = _previousOpacityValue;
        DropPopupTimer.Start();
        
        if (sender is TreeViewItem treeViewItem)
            if (treeViewItem.DataContext is Shortcut shortcut)
            {
                if (top)
                {
                    // Top-level shortcuts have no parent, so their position is taken from the
                    // tree's own items rather than from a parent's Shortcuts list.
                    if (shortcut.Parent == null)
                        _eventAggregator.Publish(new DropEvent(e.Data, null, TreeView.Items.IndexOf(shortcut)));
                    else
                        _eventAggregator.Publish(new DropEvent(e.Data, shortcut.Parent, shortcut.Parent.Shortcuts.IndexOf(shortcut)));
                }
                else
                    _eventAggregator.Publish(new DropEvent(e.Data, shortcut, int.MinValue));
            }

        e.Handled = true;
    }

    private void TreeView_DragEnter(object sender, DragEventArgs e)
    {
        // While the pointer is over the popup's tree, the close countdown is held off.
        DropPopupTimer.Stop();
    }

    private void TreeView_DragLeave(object sender, DragEventArgs e)
    {
        // Leaving the tree restarts the countdown; entering the window or tree again within the
        // second stops it.
        DropPopupTimer.Start();
    }

    private void DropPopup_Close()
    {
        DropPopup.IsOpen = false;
        // Clearing ItemsSource detaches the tree from the shortcut collection; Window_DragEnter
        // binds it again on the next drag.
        TreeView.ItemsSource = null;
    }

    private void DropPopup_TimerOnElapsed(object sender, ElapsedEventArgs e)
    {
        // System.Timers.Timer raises Elapsed on a thread-pool thread, so the popup is closed
        // through the UI dispatcher.
        Application.Current.Dispatcher.Invoke(DropPopup_Close);
    }

    private Timer DropPopupTimer
    {
        get
        {
            // Created once on first use. AutoReset false makes it fire a single time per Start,
            // 1000 ms after the last start.
            if (_dropPopupTimer == null)
            {
                _dropPopupTimer = new Timer();
                _dropPopupTimer.Interval = 1000;
                _dropPopupTimer.Elapsed += DropPopup_TimerOnElapsed;
                _dropPopupTimer.AutoReset = false;
            }

            return _dropPopupTimer;
        }
    }

    public void OpenRightContextMenu()
    {
        // If the menu is already open, a repeated request only releases mouse capture and leaves
        // the menu as it is.
        if (RightContextMenu.IsOpen)
        {
            RightContextMenu.ReleaseMouseCapture();
            return;
        }

        // Activate brings the window forward before the menu opens at the mouse pointer.
        Activate();

        RightContextMenu.PlacementTarget = this;
        RightContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        RightContextMenu.IsOpen = true;
    }

    public void OpenLeftContextMenu()
    {
        // With no shortcuts configured, the configuration view is requested instead of showing an
        // empty menu.
        if (!_dataService.Data.Shortcuts.Any())
        {
            _eventAggregator.Publish(new ShowConfigViewEvent());
            return;
        }

        if (LeftContextMenu.IsOpen)
        {
            LeftContextMenu.ReleaseMouseCapture();
            return;
        }

        Activate();

        LeftContextMenu.PlacementTarget = this;
        LeftContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        LeftContextMenu.IsOpen = true;
        // Subscribed on each opening; LeftContextMenu_Closed unsubscribes itself, so only one
        // subscription is active per opening.
        LeftContextMenu.Closed += LeftContextMenu_Closed;
    }

    private void LeftContextMenu_Closed(object sender, RoutedEventArgs e)
    {
        LeftContextMenu.Closed -= LeftContextMenu_Closed;
        LeftContextMenu.ReleaseMouseCapture();
        // Drops every temporary folder entry and resets loaded flags, so the next opening lists
        // folder contents again.
        UnloadDynamicContent(_dataService.Data.Shortcuts);
        // Sets the process's minimum working set to 8192 bytes once the menu's entries are
        // dropped.
        Process.GetCurrentProcess().MinWorkingSet = new IntPtr(8192);
    }

    /// <summary>
    /// Both menus are looked up in the window's resources once and then cached in their backing
    /// fields.
    /// </summary>
    private ContextMenu LeftContextMenu => _leftContextMenu ?? (_leftContextMenu = FindResource("LeftContextMenu") as ContextMenu);
    private ContextMenu RightContextMenu => _rightContextMenu ?? (_rightContextMenu = FindResource("RightContextMenu") as ContextMenu);

    private void OnOpenContextMenuEvent(OpenContextMenuEvent e)
    {
        if (e.IsRightClick)
            OpenRightContextMenu();
        else
            OpenLeftContextMenu();
    }

    private void OnShowDesktopError(ShowDesktopError showDesktopError)
    {
        // Errors are shown only when the DesktopIcon setting is on.
        if (_dataService.Data.Settings.DesktopIcon)
            Application.Current.Dispatcher.Invoke(() =>
            {
                var toolTip = new System.Windows.Controls.ToolTip {
                    Content = showDesktopError.Error,
                    PlacementTarget = MainGrid,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Right
                };
                MainGrid.ToolTip = toolTip;

                // The tooltip closes itself 2 seconds after opening and is detached from MainGrid,
                // so it does not return on hover.
                toolTip.Opened += async (obj, args) =>
                {
                    var t = obj as System.Windows.Controls.ToolTip;
                    if (t != null)
                    {
                        await Task.Delay(2000);
                        t.IsOpen = false;
                        MainGrid.ToolTip = null;
                    }
                };
                toolTip.IsOpen = true;
            });
    }

    private void MenuItem_GotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menuItem)
            if (menuItem.DataContext is Shortcut { Dynamic: true } shortcut)
            {
                var task = Task.Run(() => LoadDynamicContent(shortcut));

                task.ContinueWith(t =>
                {
                    // A null result means nothing new was loaded (already loaded, missing folder
                    // or failure), so the menu is left untouched.
                    if (t.Result != null)
                    {
                        if (menuItem.IsMouseOver)
                            menuItem.IsSubmenuOpen = true;

                        // Children are added on the UI thread because Shortcuts is the collection
                        // the menu binds to.
                        foreach (var s in t.Result)
                            shortcut.Shortcuts.Add(s);
                        _eventAggregator.Publish(new LoadImageEvent(shortcut, false));
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
    }

    // One load at a time, so two quick focuses of the same entry can't both pass the not-loaded check.
    [MethodImpl(MethodImplOptions.Synchronized)]
    private List<Shortcut> LoadDynamicContent(Shortcut shortcut)
    {
        // Blank paths are kept unexpanded; Directory.Exists is false for them, so nothing is
        // loaded.
        var path = string.IsNullOrWhiteSpace(shortcut.Path) ? shortcut.Path : Environment.ExpandEnvironmentVariables(shortcut.Path);
        if (shortcut.Dynamic && !shortcut.DynamicLoaded && Directory.Exists(path))
            try
            {
                var loaded = new List<Shortcut>();

                // Set before enumerating, so a failed load stays marked as loaded until
                // UnloadDynamicContent resets it.
                shortcut.DynamicLoaded = true;

                if (_dataService.Data.Settings.MaxFolders > 0)
                {
                    var folders = Directory.EnumerateDirectories(path).OrderBy(x => x).ToList();
                    // Takes the smaller of the count and the limit. For example, 30 folders with
                    // MaxFolders 20 gives the first 20 in sorted order. Hidden ones among those 20
                    // are skipped unless HiddenFolders is set, so fewer may appear.
                    var max = folders.Count <= _dataService.Data.Settings.MaxFolders ? folders.Count : _dataService.Data.Settings.MaxFolders;
                    
                    for (var i = 0; i < max; i++)
                    {
                        var isHidden = new DirectoryInfo(folders[i]).Attributes.HasFlag(FileAttributes.Hidden);
                        if (!isHidden || _dataService.Data.Settings.HiddenFolders)
                        {
                            // Folders always pass true here, where files pass the
                            // DisplayExtensions setting.
                            var name = _dataService.GetFileName(folders[i], true);
                            // Subfolders inherit Dynamic, so they expand lazily in turn.
                            // IsTemporary lets UnloadDynamicContent remove them, and hidden ones
                            // are shown dimmed.
                            var temp = new Shortcut
                            {
                                Path = folders[i],
                                Name = name,
                                Dynamic = shortcut.Dynamic,
                                IsTemporary = true,
                                IsDimmed = isHidden
                            };
                            loaded.Add(temp);
                            _eventAggregator.Publish(new LoadImageEvent(temp, false));
                        }
                    }
                }

                if (_dataService.Data.Settings.MaxFiles > 0)
                {
                    var files = Directory.EnumerateFiles(path).OrderBy(x => x).ToList();
                    var max = files.Count <= _dataService.Data.Settings.MaxFiles ? files.Count : _dataService.Data.Settings.MaxFiles;
                    var displayExtensions = _dataService.Data.Settings.DisplayExtensions;
                    
                    for (var i = 0; i < max; i++)
                    {
                        var isHidden = new FileInfo(files[i]).Attributes.HasFlag(FileAttributes.Hidden);
                        if (!isHidden || _dataService.Data.Settings.HiddenFiles)
                        {
                            var ext = Path.GetExtension(files[i]).ToLower();
                            var name = _dataService.GetFileName(files[i], displayExtensions);
                            string parameters = null;
                            string startIn = null;
                            string icon = null;

                            var targetPath = files[i];
                            // A .lnk file with a target becomes an entry for that target, with its
                            // arguments, working folder and icon. A link without a target points
                            // at the .lnk file itself. The display name always comes from the link
                            // file.
                            if (string.Equals(ext, ".lnk", StringComparison.OrdinalIgnoreCase))
                            {
                                var shell = new IWshRuntimeLibrary.WshShell();
                                var link = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(files[i]);
                                if (!string.IsNullOrWhiteSpace(link.TargetPath))
                                {
                                    targetPath = link.TargetPath;
                                    parameters = link.Arguments;
                                    startIn = link.WorkingDirectory;
                                    icon = link.IconLocation;
                                }
                            }

                            var temp = new Shortcut
                            {
                                Name = name,
                                Path = targetPath,
                                Parameters = parameters,
                                StartIn = startIn,
                                Icon = icon,
                                IsTemporary = true,
                                IsDimmed = isHidden
                            };
                            loaded.Add(temp);
                            _eventAggregator.Publish(new LoadImageEvent(temp, false));
                        }
                    }
                }

                return loaded;
            }
            catch
            {
                // Any failure marks the folder as access-denied and returns null, discarding
                // entries collected so far.
                shortcut.AccessDenied = true;
            }

        return null;
    }

    private void UnloadDynamicContent(ObservableCollection<Shortcut> shortcuts)
    {
        var unload = new List<Shortcut>();
        // Every entry at every level has its loaded flag reset. Permanent entries are searched
        // recursively, while temporary ones are removed whole.
        foreach (var s in shortcuts)
        {
            s.DynamicLoaded = false;
            if (s.IsTemporary)
                unload.Add(s);
            else
                UnloadDynamicContent(s.Shortcuts);
        }

        // Removal happens after the loop, because changing an ObservableCollection while
        // enumerating it throws.
        foreach (var s in unload)
            shortcuts.Remove(s);
    }
    
    /// <summary>
    /// The opacity setting as it was before a drag forced full opacity; leave and drop handlers
    /// write it back.
    /// </summary>
    private double _previousOpacityValue { get; set; }

    private void Window_DragEnter(object sender, DragEventArgs e)
    {
        // A drag that comes back within the second keeps the popup open.
        DropPopupTimer.Stop();
        // The current opacity is saved before the window is shown fully opaque, and the popup tree
        // is bound to the shortcuts.
        _previousOpacityValue = _dataService.Data.Settings.Opacity;
        _dataService.Data.Settings.Opacity = 1.0;
        TreeView.ItemsSource = _dataService.Data.Shortcuts;
        DropPopup.IsOpen = true;
    }

    private void Window_DragLeave(object sender, DragEventArgs e)
    {
        _dataService.Data.Settings.Opacity = _previousOpacityValue;
        DropPopupTimer.Start();
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        _dataService.Data.Settings.Opacity = _previousOpacityValue;
        DropPopupTimer.Start();

        // A drop on the window itself, not on a tree item, is published with no target shortcut
        // and int.MinValue as the position.
        _eventAggregator.Publish(new DropEvent(e.Data, null, int.MinValue));
    }

    private void Window_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click opens the left menu whatever the UseDoubleClick setting is.
        OpenLeftContextMenu();
    }

    // we use window's mouse up event because of drag and drop and to prevent two popups - one from the control and two from the window
    private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The button release that ends a window drag is swallowed once, so moving the window does
        // not also open the menu.
        if (_wasMoved)
        {
            _wasMoved = false;
            return;
        }

        // With UseDoubleClick on, a single click does nothing here and the menu waits for
        // Window_MouseDoubleClick.
        if (!_dataService.Data.Settings.UseDoubleClick)
        {
            OpenLeftContextMenu();
            e.Handled = true;
        }
    }

    private void Window_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed && _dataService.Data.Settings.AllowMovement)
        {
            // The flag is set before DragMove, which returns only once the button is released. The
            // new position is then published.
            _wasMoved = true;
            DragMove();
            _eventAggregator.Publish(new RepositionWindowEvent(this));
        }
    }

    private Timer _dropPopupTimer;
    private ContextMenu _leftContextMenu;
    private ContextMenu _rightContextMenu;
    private bool _wasMoved;
}
