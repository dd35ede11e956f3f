/*
 * Shows the search window scaled from the saved settings and closes it on Escape, on losing focus,
 * or on a normal close. Closing is delayed by a fade-out, and the window's rounded position is
 * saved at the end of it. Ctrl plus the mouse wheel zooms the content in steps of 0.1 and writes
 * the new scale straight into the shared settings. Dragging with the left button moves the window
 * and announces each move through the event aggregator.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using wellevia.Events;
using wellevia.Interfaces;

namespace wellevia.Views;

public partial class SearchView : Window
{
    /// <summary>
    /// The search window fades out instead of closing at once, and saves its position only if
    /// the user moved or zoomed it.
    /// </summary>
    private readonly IEventAggregator _eventAggregator;
    private readonly IDataService _dataService;
    /// <summary>
    /// Set by wheel zoom and by dragging; read only when the fade-out finishes, to decide whether
    /// to publish a save.
    /// </summary>
    private bool _scaleChanged;
    private bool _positionChanged;

    internal SearchView(IEventAggregator eventAggregator, IDataService dataService)
    {
        _eventAggregator = eventAggregator;
        _dataService = dataService;
        InitializeComponent();

        SetScale(_dataService.Data.Settings.Scale);
        // Preview events reach this window before its children, so Escape and Ctrl+wheel are
        // caught wherever focus is.
        PreviewKeyDown += OnPreviewKeyDown;
        Closing += OnClosing;
        Deactivated += OnDeactivated;
        PreviewMouseWheel += OnPreviewMouseWheel;
    }

    ~SearchView()
    {
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the window only while the search box has focus.
        if (e.Key == Key.Escape && FindView.SearchBox.IsFocused)
        {
            Close();
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Both handlers are detached first so the Close() call after the fade passes through
        // without being cancelled again. Losing focus during the fade also cannot start a second
        // animation.
        Closing -= OnClosing;
        Deactivated -= OnDeactivated;
        
        e.Cancel = true;
        var listAnimation=new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.2));
        var windowAnimation=new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.2));
        windowAnimation.Completed += (_, _) =>
        {
            if (_scaleChanged || _positionChanged)
            {
                _dataService.Data.Settings.Search ??= new();
                // RestoreBounds gives the normal-state position, so this holds even if the window
                // is not in its normal state.
                _dataService.Data.Settings.Search.Left = Math.Round(RestoreBounds.Left);
                _dataService.Data.Settings.Search.Top = Math.Round(RestoreBounds.Top);
                
                _eventAggregator.Publish(new SaveDataEvent());
            }

            Close();
        };
        
        // Only windowAnimation's completion closes the window; the list fade runs alongside with the
        // same 0.2 second duration.
        BeginAnimation(OpacityProperty, windowAnimation);
        FindView.BorderListBox.BeginAnimation(OpacityProperty, listAnimation);
        
    }

    private void OnDeactivated(object? sender, EventArgs e)
    {
        Close();
    }

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Zoom works only with Ctrl alone held and with the result popup closed.
        if (Keyboard.Modifiers != ModifierKeys.Control || FindView.PopupListbox.IsOpen)
        {
            return;
        }
        
        if (e.Delta < 0)
        {
            if (_dataService.Data.Settings.Scale <= 1)
            {
                return;
            }

            _scaleChanged = true;
            // Rounding to two places keeps repeated 0.1 steps exact, for example 1.3 - 0.1 gives
            // 1.2 rather than 1.2000000000000002. A scale at or below 1 is never reduced further.
            _dataService.Data.Settings.Scale = Math.Round(_dataService.Data.Settings.Scale - 0.1, 2, MidpointRounding.ToEven);
            SetScale(_dataService.Data.Settings.Scale);
        }
        else if (e.Delta > 0)
        {
            if (_dataService.Data.Settings.Scale >= 3)
            {
                return;
            }

            _scaleChanged = true;
            // Scale grows until it reaches 3. For example, 2.9 + 0.1 rounds to 3.0, and the next
            // step up is refused.
            _dataService.Data.Settings.Scale = Math.Round(_dataService.Data.Settings.Scale + 0.1, 2, MidpointRounding.AwayFromZero);
            SetScale(_dataService.Data.Settings.Scale);
        }
    }

    private void SetScale(double scale)
    {
        // Focus returns to the search box so typing continues after a zoom.
        FindView.SearchBox.Focus();
        SearchGrid.LayoutTransform = new ScaleTransform(scale, scale);
    }

    private void Window_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || FindView.PopupListbox.IsOpen)
        {
            return;
        }
        
        // DragMove keeps control until the mouse button is released. The reposition event and the
        // flag follow the finished drag.
        DragMove();
        _eventAggregator.Publish(new RepositionWindowEvent(this));
        _positionChanged = true;
    }
}
