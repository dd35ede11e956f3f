/*
 * Registers system-wide keyboard shortcuts described by strings such as "Ctrl+Shift+F5". When one
 * is pressed, HotKeyPressed is raised with that same string. Register parses the string into
 * modifiers and a key from the Keys table, registers it with Windows under an id built from both,
 * and stores it in _registeredHotKeys. The private OnHotKeyPressed filter watches thread messages
 * for WM_HOTKEY and maps the id back to the stored string. Unregister and UnregisterAll release
 * the Windows registration and drop the entry; UnregisterAll also unhooks the filter.
 */
using wellevia.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;


namespace wellevia.Services
{
    /// <summary>
    /// This class wraps the system calls to create hotkeys.
    /// </summary>
    internal class HotKeysService : IHotKeysService
    {
        private const int WM_HOTKEY = 0x0312;

        #region events

        /// <summary>
        /// Carries the hotkey string exactly as it was passed to Register.
        /// </summary>
        public event EventHandler<string> HotKeyPressed;
        protected virtual void OnHotKeyPressed(string hotKeyString) => HotKeyPressed?.Invoke(this, hotKeyString);

        #endregion


        /// <summary>
        /// Registers a hotkey, with the given hotkeystring; false when it could not be registered
        /// </summary>
        public bool Register(string hotKeyString)
        {
            if (string.IsNullOrWhiteSpace(hotKeyString)) { return false; }

            HotKey hotKey = GetHotKeyFromString(hotKeyString);
            if (hotKey is null) { return false; }

            int virtualKeyCode = KeyInterop.VirtualKeyFromKey(hotKey.Key);
            // Modifier flags go in the upper 16 bits and the virtual-key code in the lower, so
            // each combination gets its own id. For example, modifier value 3 with key code 0x41
            // gives 0x30041. The same modifier value is passed to RegisterHotKey as the native
            // flags, so KeyModifier values must be the Win32 modifier bits.
            hotKey.Id = virtualKeyCode + ((int)hotKey.KeyModifier * 0x10000);

            // A zero window handle sends WM_HOTKEY to this thread's message queue, so the handler
            // below sees it through ComponentDispatcher. Register must run on that UI thread. A key
            // already taken, elsewhere or here, is not added to the list.
            if (!RegisterHotKey(IntPtr.Zero, hotKey.Id, (uint)hotKey.KeyModifier, (uint)virtualKeyCode)) { return false; }

            // Removed first, so the handler is subscribed once however many keys are registered.
            ComponentDispatcher.ThreadFilterMessage -= OnHotKeyPressed;
            ComponentDispatcher.ThreadFilterMessage += OnHotKeyPressed;

            // Stored only after Windows accepted it, so the list matches the live registrations
            // that the filter and Unregister search.
            _registeredHotKeys.Add(hotKey);
            return true;
        }
        /// <summary>
        /// Unregisters a hotkey
        /// </summary>
        public void Unregister(string hotKeyString)
        {
            if (string.IsNullOrWhiteSpace(hotKeyString)) { return; }

            // Matched by exact string, so Unregister("Shift+Ctrl+A") does not find a key
            // registered as "Ctrl+Shift+A".
            HotKey hotKey = _registeredHotKeys.FirstOrDefault(x => x.HotKeyString == hotKeyString);
            if (hotKey == null) { return; }

            UnregisterHotKey(IntPtr.Zero, hotKey.Id);
            _registeredHotKeys.Remove(hotKey);
        }
        /// <summary>
        /// Unregisters all the registered hotkeys
        /// </summary>
        public void UnregisterAll()
        {
            // Releases every registration by its stored id, then empties the list and unhooks the
            // filter.
            foreach (var hotKey in _registeredHotKeys)
            {
                UnregisterHotKey(IntPtr.Zero, hotKey.Id);
            }
            _registeredHotKeys.Clear();
            ComponentDispatcher.ThreadFilterMessage -= OnHotKeyPressed;
        }

        /// <summary>
        /// Creates a HotKey object given the HotKeyModifier, KeyString (for key), and the symbol representation of the hotkey
        /// </summary>
        private HotKey GetHotKeyFromString(string hotKeyString)
        {
            // A string containing none of "Alt", "Shift" or "Ctrl" gives None and is rejected, so
            // every hotkey needs at least one modifier.
            KeyModifier keyModifier = GetKeyModifier(hotKeyString);
            if (keyModifier == KeyModifier.None) { return null; }

            // The key is the text after the last '+': "Ctrl+Shift+F5" gives "F5". It must equal a
            // Keys entry exactly, spaces included. Because "Num + " itself contains '+', a string
            // ending in "Num + " or in a bare '+' is mapped back to that entry.
            string keyDescriptor = hotKeyString.Split('+').Last();
            if (string.IsNullOrEmpty(keyDescriptor) || hotKeyString.EndsWith("Num + "))
            {
                keyDescriptor = "Num + ";
            }
            if (Keys.TryGetValue(keyDescriptor, out int key))
            {
                return new HotKey
                {
                    KeyModifier = keyModifier,
                    Key = (Key)key,
                    HotKeyString = hotKeyString
                };
            }

            return null;
        }
        private static KeyModifier GetKeyModifier(string input)
        {
            KeyModifier keyModifier = KeyModifier.None;
            // Substring tests, so the modifier words may appear in any order and with any
            // separator.
            if (input.Contains("Alt")) { keyModifier |= KeyModifier.Alt; }
            if (input.Contains("Shift")) { keyModifier |= KeyModifier.Shift; }
            if (input.Contains("Ctrl")) { keyModifier |= KeyModifier.Ctrl; }
            return keyModifier;
        }

        /// <summary>
        /// For WM_HOTKEY, the id arrives in wParam and is looked up to find the string to report.
        /// </summary>
        private void OnHotKeyPressed(ref MSG msg, ref bool handled)
        {
            if (handled) { return; }
            if (msg.message != WM_HOTKEY) { return; }

            int id = (int)msg.wParam;

            var foundHotKey = _registeredHotKeys.FirstOrDefault(x => x.Id == id);
            if (foundHotKey != null)
            {
                OnHotKeyPressed(foundHotKey.HotKeyString);
            }

            // Every WM_HOTKEY is marked handled, including ids not in the list. Messages another
            // filter already handled are left alone.
            handled = true;
        }

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vlc);
        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        /// <summary>
        /// Key names accepted after the last '+' of a hotkey string, mapped to values of the WPF
        /// Key enum.
        /// </summary>
        public Dictionary<string, int> Keys { get; } = new Dictionary<string, int>()
        {
            { "None", 0 },
            { "Backspace", 2 },
            { "Tab", 3 },
            { "Enter", 6 },
            { "Esc", 13 },
            { "Space", 18 },
            { "Page Up", 19 },
            { "Page Down", 20 },
            { "End", 21 },
            { "Home", 22 },
            { "Left", 23 },
            { "Up", 24 },
            { "Right", 25 },
            { "Down", 26 },
            { "Insert", 31 },
            { "Delete", 32 },
            { "0", 34 },
            { "1", 35 },
            { "2", 36 },
            { "3", 37 },
            { "4", 38 },
            { "5", 39 },
            { "6", 40 },
            { "7", 41 },
            { "8", 42 },
            { "9", 43 },
            { "A", 44 },
            { "B", 45 },
            { "C", 46 },
            { "D", 47 },
            { "E", 48 },
            { "F", 49 },
            { "G", 50 },
            { "H", 51 },
            { "I", 52 },
            { "J", 53 },
            { "K", 54 },
            { "L", 55 },
            { "M", 56 },
            { "N", 57 },
            { "O", 58 },
            { "P", 59 },
            { "Q", 60 },
            { "R", 61 },
            { "S", 62 },
            { "T", 63 },
            { "U", 64 },
            { "V", 65 },
            { "W", 66 },
            { "X", 67 },
            { "Y", 68 },
            { "Z", 69 },
            { "Num 0", 74 },
            { "Num 1", 75 },
            { "Num 2", 76 },
            { "Num 3", 77 },
            { "Num 4", 78 },
            { "Num 5", 79 },
            { "Num 6", 80 },
            { "Num 7", 81 },
            { "Num 8", 82 },
            { "Num 9", 83 },
            { "Num *", 84 },
            { "Num + ", 85 },
            { "Num -", 87 },
            { "Num .", 88 },
            { "Num /", 89 },
            { "F1", 90 },
            { "F2", 91 },
            { "F3", 92 },
            { "F4", 93 },
            { "F5", 94 },
            { "F6", 95 },
            { "F7", 96 },
            { "F8", 97 },
            { "F9", 98 },
            { "F10", 99 },
            { "F11", 100 },
            { "F12", 101 },
            { ";", 140 },
            { "=", 141 },
            { ",", 142 },
            { "-", 143 },
            { ".", 144 },
            { "/", 145 },
            { "`", 146 },
            { "[", 149 },
            { "\\", 150 },
            { "]", 151 },
            { "'", 152 }
        };

        private Collection<HotKey> _registeredHotKeys = [];
    }


    /// <summary>
    /// One registration: the parsed key and modifiers, the string it was registered with, and the
    /// id passed to RegisterHotKey.
    /// </summary>
    internal class HotKey
    {
        public Key Key { get; set; }
        public KeyModifier KeyModifier { get; set; }
        public string HotKeyString { get; set; }
        public int Id { get; set; }
    }
}
