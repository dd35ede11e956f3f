/*
 * Checks that DesktopViewModel registers the four hot keys from the settings, reacts to the search
 * and top-most keys, and saves before it closes on Exit. FakeHotKeys records each registration and
 * raises HotKeyPressed when the test asks. FakeData serves an in-memory RootData whose file and
 * move operations do nothing. The aggregator events a test cares about are recorded as short
 * names, so their order can be asserted.
 */
using System;
using System.Collections.Generic;
using wellevia.Common;
using wellevia.Data;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.ViewModels;
using Xunit;

namespace wellevia.Tests
{
    public class DesktopTests
    {
        private readonly EventAggregator _events = new EventAggregator();
        private readonly FakeHotKeys _hotKeys = new FakeHotKeys();
        private readonly FakeData _data = new FakeData();
        private readonly List<string> _published = new List<string>();

        public DesktopTests()
        {
            // Each of the four hot-key settings gets a distinct key, so the registration list
            // shows which setting each entry came from.
            _data.Data.Settings.HotKeySearch = "Ctrl+Space";
            _data.Data.Settings.HotKeyTopMost = "Ctrl+T";
            _data.Data.Settings.HotKeyConfig = "Ctrl+C";
            _data.Data.Settings.HotKeyDesktop = "Ctrl+D";
            _events.Subscribe<OpenSearchEvent>(_ => _published.Add("search"));
            _events.Subscribe<SendWindowToBackgroundEvent>(_ => _published.Add("back"));
            _events.Subscribe<SaveDataEvent>(_ => _published.Add("save"));
            _events.Subscribe<CloseDesktopViewEvent>(_ => _published.Add("close"));
        }

        [Fact]
        public void HotKeysOpenSearchAndToggleTopMost()
        {
            new DesktopViewModel(_events, _data, _hotKeys, null);
            // The keys are registered in the order config, desktop, top-most, search.
            Assert.Equal(new[] { "Ctrl+C", "Ctrl+D", "Ctrl+T", "Ctrl+Space" }, _hotKeys.Registered);

            _hotKeys.Press("Ctrl+Space");
            Assert.Equal(new[] { "search" }, _published);

            // On first: nothing to send back; off again: the window goes behind the others.
            _hotKeys.Press("Ctrl+T");
            Assert.True(_data.Data.Settings.AlwaysOnTop);
            Assert.Equal(new[] { "search" }, _published);
            _hotKeys.Press("Ctrl+T");
            Assert.False(_data.Data.Settings.AlwaysOnTop);
            Assert.Equal(new[] { "search", "back" }, _published);
        }

        [Fact]
        public void ExitSavesThenCloses()
        {
            // Exit has to publish SaveDataEvent before CloseDesktopViewEvent.
            new DesktopViewModel(_events, _data, _hotKeys, null).ActionCommand.Execute("Exit");

            Assert.Equal(new[] { "save", "close" }, _published);
        }

        /// <summary>
        /// Press raises HotKeyPressed with the given key string, which lets the test drive the view
        /// model's handler without real keyboard input.
        /// </summary>
        private class FakeHotKeys : IHotKeysService
        {
            public List<string> Registered { get; } = new List<string>();
            public event EventHandler<string> HotKeyPressed;
            public Dictionary<string, int> Keys { get; } = new Dictionary<string, int>();
            public bool Register(string hotKeyString) { Registered.Add(hotKeyString); return true; }
            public void Unregister(string hotKeyString) { }
            public void UnregisterAll() { }
            public void Press(string hotKey) => HotKeyPressed?.Invoke(this, hotKey);
        }

        /// <summary>
        /// Gives the view model a fresh RootData. Its export, import and move operations do nothing
        /// and report false, and GetFileName returns the path unchanged.
        /// </summary>
        private class FakeData : IDataService
        {
            public RootData Data { get; } = new RootData();
            public string ConfigFilePath => null;
            public bool ExportData(string fileName, IEnumerable<Shortcut> shortcuts) => false;
            public bool ImportData(string fileName, IEnumerable<Shortcut> selected) => false;
            public string GetFileName(string path, bool withExtension) => path;
            public void MoveShortcutsToDirection(IEnumerable<Shortcut> shortcuts, Direction direction) { }
        }
    }
}
