/*
 * Exercises DataService on real files. The tests save and reload the configuration by instance
 * name, import XML, .cfg and Netscape bookmark HTML, export and reimport, and move shortcuts
 * through the tree directly and through add, remove and move events. Each test gets its own
 * temporary folder, which Dispose deletes, and a service whose LoadImageEvent requests are
 * collected so a test can count them. Render flattens a tree into a string such as G(I),T, so one
 * assertion checks both order and nesting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using wellevia.Common;
using wellevia.Data;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Services;
using Xunit;

namespace wellevia.Tests
{
    public class DataServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds the class anew for each test, so every test gets its own folder. Dispose
        /// removes it with its contents.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly EventAggregator _events = new EventAggregator();
        private readonly FakeLog _log = new FakeLog();
        private readonly List<Shortcut> _imagesAsked = new List<Shortcut>();
        private readonly DataService _service;

        public DataServiceTests()
        {
            _service = new DataService(_log, _events, new ArgsService([]), null);
            // Shortcuts added by the service ask for their image through LoadImageEvent. The
            // import and add tests check these requests.
            _events.Subscribe<LoadImageEvent>(x => _imagesAsked.Add(x.Shortcut));
        }

        public void Dispose() => Directory.Delete(_folder, true);

        [Fact]
        public void SavedShortcutsAndSettingsLoadInAFreshService()
        {
            // A unique instance name gives this test its own config file, brun_<instance>.xml
            // beside the test binaries. The finally block deletes it.
            var instance = Guid.NewGuid().ToString();
            // Each service gets its own aggregator, so this save does not reach the second service
            // and the later loads do not reach the first.
            var saving = new EventAggregator();
            var first = new DataService(_log, saving, new ArgsService([$"-i={instance}"]), null);
            var group = new Shortcut { Name = "Tools", Icon = "tools.png" };
            group.Shortcuts.Add(new Shortcut { Name = "Editor", Path = @"C:\ed.exe", Parameters = "-n", StartIn = @"C:\", Style = 2, RunAs = true });
            first.Data.Shortcuts.Add(group);
            first.Data.Settings.FontSize = 14;
            first.Data.Settings.DarkMode = false;
            first.Data.License = "key";
            try
            {
                saving.Publish(new SaveDataEvent());
                Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"brun_{instance}.xml"), first.ConfigFilePath);

                var events = new EventAggregator();
                var reloads = 0;
                events.Subscribe<ReloadEvent>(x => reloads++);
                // Loading into a new service has to rebuild the nested tree, the Parent link of
                // the child, the settings and the licence, and publish exactly one ReloadEvent.
                var second = new DataService(_log, events, new ArgsService([$"-i={instance}"]), null);
                events.Publish(new LoadDataEvent());

                var editor = second.Data.Shortcuts.Single().Shortcuts.Single();
                Assert.Equal(("Tools", "tools.png"), (second.Data.Shortcuts[0].Name, second.Data.Shortcuts[0].Icon));
                Assert.Equal(("Editor", @"C:\ed.exe", "-n", @"C:\", 2, true), (editor.Name, editor.Path, editor.Parameters, editor.StartIn, editor.Style, editor.RunAs));
                Assert.Same(second.Data.Shortcuts[0], editor.Parent);
                Assert.Equal((14.0, false, "key"), (second.Data.Settings.FontSize, second.Data.Settings.DarkMode, second.Data.License));
                Assert.Equal(1, reloads);

                // A file that is not XML makes the next load fall back to the defaults: font size
                // 12 and no shortcuts. It also logs one error.
                File.WriteAllText(second.ConfigFilePath, "not xml");
                events.Publish(new LoadDataEvent());
                Assert.Equal((12.0, 0, 1), (second.Data.Settings.FontSize, second.Data.Shortcuts.Count, _log.Errors));
            }
            finally
            {
                File.Delete(first.ConfigFilePath);
            }
        }

        /// <summary>
        /// These are the same two entries in the three import formats. In the XML and HTML the
        /// &amp; is escaped as &amp;amp; and has to come back as a plain &amp; in the path. The
        /// .cfg comment and blank line must not become entries.
        /// </summary>
        [Theory]
        [InlineData("a.xml", "<?xml version=\"1.0\"?><ArrayOfShortcut><Shortcut><Name>Docs</Name><Path>C:\\Docs</Path></Shortcut><Shortcut><Name>Mail</Name><Path>https://mail.example/?a=1&amp;b=2</Path></Shortcut></ArrayOfShortcut>")]
        [InlineData("a.cfg", "; comment\n\nDocs = C:\\Docs\nMail=https://mail.example/?a=1&b=2\n")]
        [InlineData("a.html", "<!DOCTYPE NETSCAPE-Bookmark-file-1>\n<H1>Bookmarks</H1>\n<DL><p>\n<DT><A HREF=\"C:\\Docs\" ADD_DATE=\"1\">Docs</A>\n<DT><a href=\"https://mail.example/?a=1&amp;b=2\" ICON=\"data:x\">Mail</a>\n</DL><p>")]
        public void ImportAddsUnderTheSelectedShortcutOrAtTheTop(string name, string content)
        {
            var file = Path.Combine(_folder, name);
            File.WriteAllText(file, content);
            var selected = new Shortcut { Name = "Selected" };
            _service.Data.Shortcuts.Add(selected);

            // The first import goes under the selected shortcut and the second, with no selection,
            // at the top level. Together they give Selected(Docs,Mail),Docs,Mail.
            Assert.True(_service.ImportData(file, [selected]));
            Assert.True(_service.ImportData(file, []));

            Assert.Equal("Selected(Docs,Mail),Docs,Mail", Render(_service.Data.Shortcuts));
            Assert.Equal(["C:\\Docs", "https://mail.example/?a=1&b=2"], selected.Shortcuts.Select(x => x.Path));
            Assert.Same(selected, selected.Shortcuts[1].Parent);
            // Two imports of two entries each make four image requests.
            Assert.Equal(4, _imagesAsked.Count);
        }

        /// <summary>
        /// A missing file, truncated XML, a .cfg with no name=value pair and HTML without links all
        /// give false and leave the tree empty.
        /// </summary>
        [Theory]
        [InlineData("missing.xml", null)]
        [InlineData("bad.xml", "<ArrayOfShortcut><Shortcut>")]
        [InlineData("bad.cfg", "; only a comment\nno pair here")]
        [InlineData("bad.html", "<html><body>no links</body></html>")]
        public void ImportOfAMissingOrMalformedFileGivesFalse(string name, string? content)
        {
            var file = Path.Combine(_folder, name);
            if (content != null)
                File.WriteAllText(file, content);

            Assert.False(_service.ImportData(file, []));
            Assert.Empty(_service.Data.Shortcuts);
        }

        [Theory]
        [InlineData("export.html")]
        [InlineData("export.xml")]
        public void ExportIsReadBackByTheImport(string name)
        {
            var file = Path.Combine(_folder, name);
            // The names and paths contain &, <, >, quotes and a space, so a round trip only passes
            // if the export escapes them and the import restores them.
            var group = new Shortcut { Name = "A & <B>" };
            var sub = new Shortcut { Name = "Sub" };
            sub.Shortcuts.Add(new Shortcut { Name = "Item", Path = @"C:\x y\item.exe" });
            group.Shortcuts.Add(new Shortcut { Name = "\"Quote\"", Path = "https://e.example/?q=1&r=\"2\"" });
            group.Shortcuts.Add(sub);
            // These shortcuts are added through events, so they end up in the service's own tree,
            // where Shortcuts[1] is Top.
            _events.Publish(new ShortcutAddEvent(group, null));
            _events.Publish(new ShortcutAddEvent(new Shortcut { Name = "Top", Path = "https://top.example" }, null));

            // The selection is Top, the group and the group's own child Sub. The reimported A &
            // <B>("Quote",Sub(Item)),Top shows that Sub is written only once, inside its parent,
            // and that the output follows the tree order rather than the selection order.
            Assert.True(_service.ExportData(file, [_service.Data.Shortcuts[1], group, sub]));
            var other = new DataService(_log, new EventAggregator(), new ArgsService([]), null);
            Assert.True(other.ImportData(file, []));

            Assert.Equal("A & <B>(\"Quote\",Sub(Item)),Top", Render(other.Data.Shortcuts));
            // Lists each top-level shortcut followed by its direct children, so the paths of both
            // trees can be compared in order.
            var paths = other.Data.Shortcuts.SelectMany(x => x.Shortcuts.Prepend(x)).Select(x => x.Path);
            Assert.Equal(_service.Data.Shortcuts.SelectMany(x => x.Shortcuts.Prepend(x)).Select(x => x.Path), paths);
            Assert.Equal(@"C:\x y\item.exe", other.Data.Shortcuts[0].Shortcuts[1].Shortcuts[0].Path);

            // An empty selection exports the whole tree, which reimports to the same rendering.
            Assert.True(_service.ExportData(file, []));
            var all = new DataService(_log, new EventAggregator(), new ArgsService([]), null);
            Assert.True(all.ImportData(file, []));
            Assert.Equal(Render(_service.Data.Shortcuts), Render(all.Data.Shortcuts));
        }

        [Fact]
        public void ShortcutsMoveInEachDirectionAndBack()
        {
            // These two imports build A,B(B1,B2),C. WriteCfg writes each argument as one
            // name=value line.
            _service.ImportData(WriteCfg("A=a", "B=b", "C=c"), []);
            var (a, b, c) = (_service.Data.Shortcuts[0], _service.Data.Shortcuts[1], _service.Data.Shortcuts[2]);
            _service.ImportData(WriteCfg("B1=1", "B2=2"), [b]);
            var (b1, b2) = (b.Shortcuts[0], b.Shortcuts[1]);

            // Up moves C before B.
            _service.MoveShortcutsToDirection([c], Direction.Up);
            Assert.Equal("A,C,B(B1,B2)", Render(_service.Data.Shortcuts));
            // Up on the first item, A, leaves the order unchanged.
            _service.MoveShortcutsToDirection([a], Direction.Up);
            Assert.Equal("A,C,B(B1,B2)", Render(_service.Data.Shortcuts));
            // Down swaps A with the sibling after it, C.
            _service.MoveShortcutsToDirection([a], Direction.Down);
            Assert.Equal("C,A,B(B1,B2)", Render(_service.Data.Shortcuts));
            // Left lifts B1 and B2 out of B to the level just after B, in tree order rather than
            // the order given, and clears their Parent.
            _service.MoveShortcutsToDirection([b2, b1], Direction.Left);
            Assert.Equal("C,A,B,B1,B2", Render(_service.Data.Shortcuts));
            Assert.Null(b1.Parent);

            // A move with target B and index 0 puts them back inside B.
            _events.Publish(new ShortcutMoveEvent([b1, b2], b, 0));
            Assert.Equal("C,A,B(B1,B2)", Render(_service.Data.Shortcuts));
            // Right makes A a child of the sibling before it, C.
            _events.Publish(new ShortcutMoveToEvent([a], Direction.Right));
            Assert.Equal("C(A),B(B1,B2)", Render(_service.Data.Shortcuts));
            Assert.Same(c, a.Parent);
            // Moving B under its own child B1 leaves the tree unchanged.
            _events.Publish(new ShortcutMoveEvent([b], b1, int.MinValue));
            Assert.Equal("C(A),B(B1,B2)", Render(_service.Data.Shortcuts));
            // Index 0 inserts B, together with its children, as the first child of C, ahead of A.
            _events.Publish(new ShortcutMoveEvent([b], c, 0));
            Assert.Equal("C(B(B1,B2),A)", Render(_service.Data.Shortcuts));
        }

        [Fact]
        public void ShortcutsAreAddedAndRemovedThroughTheirEvents()
        {
            var group = new Shortcut { Name = "G" };
            var item = new Shortcut { Name = "I" };
            _events.Publish(new ShortcutAddEvent(group, null));
            _events.Publish(new ShortcutAddEvent(item, group));
            _events.Publish(new ShortcutAddEvent(new Shortcut { Name = "T" }, null));

            Assert.Equal("G(I),T", Render(_service.Data.Shortcuts));
            Assert.Same(group, item.Parent);
            Assert.Contains(item, _imagesAsked);

            _events.Publish(new ShortcutRemoveEvent(item));
            _events.Publish(new ShortcutRemoveEvent(group));
            Assert.Equal("T", Render(_service.Data.Shortcuts));
        }

        [Fact]
        public void GetFileNameNamesFoldersFilesAndRoots()
        {
            // A folder whose name contains a dot must keep the part after the dot, with or without
            // a trailing separator.
            var folder = Directory.CreateDirectory(Path.Combine(_folder, "my.folder")).FullName;
            var file = Path.Combine(folder, "a.b.txt");
            var root = Path.GetPathRoot(_folder);

            Assert.Equal("my.folder", _service.GetFileName(folder, false));
            Assert.Equal("my.folder", _service.GetFileName(folder + Path.DirectorySeparatorChar, true));
            Assert.Equal("a.b.txt", _service.GetFileName(file, true));
            // For a file, withExtension false drops only the last extension, so a.b.txt gives a.b.
            Assert.Equal("a.b", _service.GetFileName(file, false));
            // A root path has no file name part and comes back as it is.
            Assert.Equal(root, _service.GetFileName(root, true));
        }

        /// <summary>
        /// Writes the lines to a uniquely named .cfg file in the test folder and returns its path.
        /// </summary>
        private string WriteCfg(params string[] lines)
        {
            var file = Path.Combine(_folder, Guid.NewGuid() + ".cfg");
            File.WriteAllLines(file, lines);
            return file;
        }

        /// <summary>
        /// Writes each name, followed by its children in parentheses when it has any, for example
        /// C(B(B1,B2),A).
        /// </summary>
        private static string Render(IEnumerable<Shortcut> shortcuts)
        {
            return string.Join(",", shortcuts.Select(x => x.Shortcuts.Count > 0 ? $"{x.Name}({Render(x.Shortcuts)})" : x.Name));
        }
    }
}
