/*
 * Settings panel code-behind that restores and saves which expanders are open. It also records
 * hotkey combinations typed into four text boxes. The expander states are stored as a string of
 * '1' and '0', one character per expander. Key-down builds a "Ctrl+Shift+Alt+Key" string into the
 * view model property chosen by the box's Tag. Key-up clears any combination that is incomplete
 * and then tells the view model to apply the hotkey.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using wellevia.ViewModels;

namespace wellevia.Views;

public partial class SettingsView
{
    private SettingsViewModel _vm;

    public SettingsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Unloaded += OnUnloaded;
    }

    ~SettingsView()
    {
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is SettingsViewModel vm)
        {
            _vm = vm;
            var expanders = MainStackPanel.Children.OfType<Expander>().ToList();
            var sections = _vm.DataService.Data.Settings.Sections;
            // The saved states are applied only when their count equals the number of expanders; a
            // missing or mismatched string leaves the markup defaults.
            if (expanders?.Count == sections?.Length)
            {
                for (var i = 0; i < expanders.Count; i++)
                {
                    // For example, "101" opens the first and third expanders.
                    expanders[i].IsExpanded = sections[i] is '1';
                }
            }
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        var expanders = MainStackPanel.Children.OfType<Expander>().ToList();
        var sb = new StringBuilder();
        
            for (var i = 0; i < expanders.Count; i++)
            {
                // One character per expander in panel order, the format OnDataContextChanged reads
                // back.
                sb.Append(expanders[i].IsExpanded ? '1' : '0');
            }
        _vm.DataService.Data.Settings.Sections = sb.ToString();
        
    }

    private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Windows keys and Tab return without setting Handled, so Tab can still move focus.
        if (key is Key.LWin or Key.RWin or Key.Tab)
        {
            return;
        }

        var sb = new StringBuilder();
        if ((Keyboard.Modifiers & ModifierKeys.Control) is not 0)
        {
            sb.Append("Ctrl+");
        }

        if ((Keyboard.Modifiers & ModifierKeys.Shift) is not 0)
        {
            sb.Append("Shift+");
        }

        if ((Keyboard.Modifiers & ModifierKeys.Alt) is not 0)
        {
            sb.Append("Alt+");
        }

        // When the pressed key is itself a modifier, no name is added, so the string ends in "+"
        // or is empty.
        if (key is not (Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt
            or Key.RightAlt))
        {
            var keyIndex = (int)key;
            // The key's numeric value is matched against the hotkey service's table to get its
            // display name.
            var keyName = _vm.HotKeysService.Keys.FirstOrDefault(x => x.Value == keyIndex).Key;
            sb.Append(keyName);
        }

        var hotKey = sb.ToString();
        // A combination equal to the desktop, search, config or top-most hotkey is refused.
        if (_vm.HotKeyDesktop == hotKey || _vm.HotKeySearch == hotKey || _vm.HotKeyConfig == hotKey || _vm.HotKeyTopMost == hotKey)
        {
            e.Handled = true;
            return;
        }


        // The Tag picks the target: 1 desktop, 2 search, 3 config, 4 top-most. Any other Tag
        // stores nothing.
        switch (Convert.ToInt32(((TextBox)sender).Tag))
        {
            case 1:
                _vm.HotKeyDesktop = hotKey;
                break;
            
            case 2:
                _vm.HotKeySearch = hotKey;
                break;
            
            case 3:
                _vm.HotKeyConfig = hotKey;
                break;
            
            case 4:
                _vm.HotKeyTopMost = hotKey;
                break;
        }
        
        // Marking the event handled stops the typed character from entering the text box.
        e.Handled = true;
        
    }

    private void TextBox_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        switch (Convert.ToInt32(((TextBox)sender).Tag))
        {
            case 1:
            {
                // A string with no "+" has no modifier, and one ending in "+" has no main key.
                // Both are cleared before the update, so "Ctrl+F" is kept while "Ctrl+Shift+" or
                // "F" becomes empty.
                if (!_vm.HotKeyDesktop.Contains('+') || _vm.HotKeyDesktop.EndsWith("+"))
                {
                    _vm.HotKeyDesktop = string.Empty;
                }

                _vm.UpdateHotKeyDesktop();
                break;
            }

            case 2:
            {
                if (!_vm.HotKeySearch.Contains('+') || _vm.HotKeySearch.EndsWith("+"))
                {
                    _vm.HotKeySearch = string.Empty;
                }

                _vm.UpdateHotKeySearch();
                break;
            }

            case 3:
            {
                if (!_vm.HotKeyConfig.Contains('+') || _vm.HotKeyConfig.EndsWith("+"))
                {
                    _vm.HotKeyConfig = string.Empty;
                }

                _vm.UpdateHotKeyConfig();
                break;
            }

            case 4:
            {
                if (!_vm.HotKeyTopMost.Contains('+') || _vm.HotKeyTopMost.EndsWith("+"))
                {
                    _vm.HotKeyTopMost = string.Empty;
                }

                _vm.UpdateHotKeyTopMost();
                break;
            }
        }
    }
}
