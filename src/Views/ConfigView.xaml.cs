/*
 * Configuration window that opens help and shows or hides a busy animation through an event
 * aggregator. F1 and the user manual button publish an OpenHelpEvent carrying the selected tab's
 * help section. The window subscribes to SetBusyStateEvent in its constructor, keeps the
 * subscription id, and unsubscribes in OnClosing. F2 toggles a local flag and publishes it, so the
 * busy animation is driven back to this window through the aggregator. Title-bar buttons minimize,
 * maximize or restore, and close the window.
 */
using wellevia.ViewModels;
using wellevia.Events;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Input;
using wellevia.Interfaces;
using System;

namespace wellevia.Views
{
  public partial class ConfigView : Window
  {
    private readonly IEventAggregator _eventAggregator;
    private readonly Guid _subscriber;

    internal ConfigView(IEventAggregator eventAggregator)
    {
      _eventAggregator = eventAggregator;
      // The returned id is the only handle used to unsubscribe in OnClosing.
      _subscriber = _eventAggregator.Subscribe<SetBusyStateEvent>(this.OnSetBusyStateEvent);
      InitializeComponent();
    }

    ~ConfigView()
    {
    }

    private bool _busyState = false;

    protected override void OnKeyDown(KeyEventArgs e)
    {
      if (e.Key == Key.F1)
      {
        // Requires DataContext to be a ConfigViewModel with a selected tab.
        _eventAggregator.Publish(new OpenHelpEvent(((ConfigViewModel)DataContext).SelectedTab.HelpSection));
      }

      if (e.Key == Key.F2)
      {
        // Tracks only F2 presses; busy events published elsewhere do not change this flag.
        _busyState = !_busyState;
        _eventAggregator.Publish(new SetBusyStateEvent(_busyState));
      }

      base.OnKeyDown(e);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
      _eventAggregator.Unsubscribe(_subscriber);
      base.OnClosing(e);
    }

    private void OnSetBusyStateEvent(SetBusyStateEvent e)
    {
      // TryFindResource yields null when BusyAnimation is absent, so both branches check for null.
      Storyboard sb = (Storyboard)TryFindResource("BusyAnimation");

      if (e.IsBusy)
      {
        if (sb != null)
        {
          // A controllable begin lets Remove later stop the animation and clear its effect on
          // BusyStackPanel.
          sb.Begin(BusyStackPanel, true);
        }
      }
      else
      {
        sb?.Remove(BusyStackPanel);
      }
    }

    private void OnUserManualButtonClick(object sender, RoutedEventArgs e)
    {
      _eventAggregator.Publish(new OpenHelpEvent(((ConfigViewModel)DataContext).SelectedTab.HelpSection));
    }

    private void OnMinimizeButtonClick(object sender, RoutedEventArgs e)
    {
      this.WindowState = WindowState.Minimized;
    }

    private void OnMaximizeRestoreButtonClick(object sender, RoutedEventArgs e)
    {
      // Any state other than Normal, including Minimized, becomes Normal.
      this.WindowState = this.WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
    }

    private void OnCloseButtonClick(object sender, RoutedEventArgs e)
    {
      Close();
    }
  }
}
