using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Serialization;
using wellevia.Data;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Logging;

namespace wellevia.Services
{
    /// <summary>
    /// Holds the shortcuts and settings, reads and writes the configuration file, imports, exports,
    /// adds, removes and moves shortcuts. Only OnDropEvent touches WPF.
    /// </summary>
    internal class DataService : IDataService
    {
        private const string ShortcutsListFormat = "WelleviaRun.ShortcutsList";

        /// <summary>
        /// The tokens of a bookmarks file: list start and end, a folder's name, a link.
        /// </summary>
        private static readonly Regex _bookmarkTokens = new Regex(
            @"<DL[\s>]|</DL>|<H3[^>]*>(?<folder>.*?)</H3>|<A\s[^>]*?HREF\s*=\s*""(?<href>[^""]*)""[^>]*>(?<name>.*?)</A>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly ILogger _log;
        private readonly IEventAggregator _eventAggregator;

        internal DataService(ILogger log, IEventAggregator eventAggregator, IArgsService argsService, HttpClient httpClient)
        {
            _log = log;
            _eventAggregator = eventAggregator;
            ConfigFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                string.IsNullOrEmpty(argsService.InstanceName) ? "brun.xml" : $"brun_{argsService.InstanceName}.xml");

            _eventAggregator.Subscribe<LoadDataEvent>(OnLoadDataEvent);
            _eventAggregator.Subscribe<SaveDataEvent>(OnSaveDataEvent);
            _eventAggregator.Subscribe<ReloadIconsEvent>(OnReloadIconsEvent);
            _eventAggregator.Subscribe<ShortcutAddEvent>(e => AddShortcuts([e.Shortcut], e.Parent, int.MinValue));
            _eventAggregator.Subscribe<ShortcutRemoveEvent>(e => ListOf(e.Shortcut.Parent).Remove(e.Shortcut));
            _eventAggregator.Subscribe<ShortcutMoveEvent>(e => MoveShortcuts(e.Source, e.Target, e.Index));
            _eventAggregator.Subscribe<ShortcutMoveToEvent>(e => MoveShortcutsToDirection(e.Source, e.Direction));
            _eventAggregator.Subscribe<DropEvent>(OnDropEvent);
        }

        public RootData Data { get; private set; } = new RootData();
        public string ConfigFilePath { get; }

        /// <summary>
        /// Writes the shortcuts (all of them when none is given), with their children, as XML (a List
        /// of Shortcut, as the drag data holds them) or as a bookmarks file.
        /// </summary>
        public bool ExportData(string fileName, IEnumerable<Shortcut> shortcuts)
        {
            try
            {
                var list = shortcuts.Any() ? TopMost(shortcuts) : Data.Shortcuts.ToList();
                if (string.Equals(Path.GetExtension(fileName), ".html", StringComparison.OrdinalIgnoreCase))
                {
                    var html = new StringBuilder("<!DOCTYPE NETSCAPE-Bookmark-file-1>\n<META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=UTF-8\">\n<TITLE>Bookmarks</TITLE>\n<H1>Bookmarks</H1>\n");
                    WriteBookmarks(html, list, string.Empty);
                    File.WriteAllText(fileName, html.ToString());
                }
                else
                {
                    using var stream = File.Create(fileName);
                    new XmlSerializer(typeof(List<Shortcut>)).Serialize(stream, list);
                }
                return true;
            }
            catch (Exception ex)
            {
                _log.Error($"Export to {fileName} failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Adds the shortcuts of an .xml, .cfg (Name=Path lines) or .html bookmarks file under the
        /// first selected shortcut, or at the top level. True when at least one was added.
        /// </summary>
        public bool ImportData(string fileName, IEnumerable<Shortcut> selected)
        {
            try
            {
                var shortcuts = Path.GetExtension(fileName).ToLowerInvariant() switch
                {
                    ".xml" => FromXml(File.ReadAllText(fileName)),
                    ".cfg" => File.ReadAllLines(fileName)
                        .Where(x => !string.IsNullOrWhiteSpace(x) && x[0] != ';')
                        .Select(x => x.Split('=', 2)).Where(x => x.Length == 2)
                        .Select(x => new Shortcut { Name = x[0].Trim(), Path = x[1].Trim() }).ToList(),
                    ".html" => FromBookmarks(File.ReadAllText(fileName)),
                    _ => []
                };
                AddShortcuts(shortcuts, selected?.FirstOrDefault(), int.MinValue);
                return shortcuts.Count > 0;
            }
            catch (Exception ex)
            {
                _log.Error($"Import of {fileName} failed", ex);
                return false;
            }
        }

        /// <summary>
        /// A folder's name, a file's name with or without its extension, a drive root as it stands.
        /// </summary>
        public string GetFileName(string path, bool withExtension)
        {
            if (string.IsNullOrEmpty(path) || Path.GetPathRoot(path) == path)
                return path;
            if (Directory.Exists(path))
                return Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
            return withExtension ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path);
        }

        /// <summary>
        /// Up and Down swap with the sibling before or after, Left moves out of the parent to just
        /// after it, Right into the sibling above, at its end. Nothing moves at an edge; several
        /// shortcuts of one parent move together in their order.
        /// </summary>
        public void MoveShortcutsToDirection(IEnumerable<Shortcut> shortcuts, Direction direction)
        {
            foreach (var group in TopMost(shortcuts).GroupBy(x => x.Parent).ToList())
            {
                var list = ListOf(group.Key);
                var items = group.Where(list.Contains).OrderBy(list.IndexOf).ToList();
                if (items.Count == 0)
                    continue;
                var first = list.IndexOf(items[0]);

                switch (direction)
                {
                    case Direction.Up when first > 0:
                        items.ForEach(x => list.Move(list.IndexOf(x), list.IndexOf(x) - 1));
                        break;
                    case Direction.Down when list.IndexOf(items[^1]) < list.Count - 1:
                        Enumerable.Reverse(items).ToList().ForEach(x => list.Move(list.IndexOf(x), list.IndexOf(x) + 1));
                        break;
                    case Direction.Left when group.Key != null:
                        MoveShortcuts(items, group.Key.Parent, ListOf(group.Key.Parent).IndexOf(group.Key) + 1);
                        break;
                    case Direction.Right when first > 0:
                        MoveShortcuts(items, list[first - 1], int.MinValue);
                        break;
                }
            }
        }

        private void OnLoadDataEvent(LoadDataEvent e)
        {
            var data = new RootData();
            if (File.Exists(ConfigFilePath))
            {
                try
                {
                    using var stream = File.OpenRead(ConfigFilePath);
                    data = (RootData)new XmlSerializer(typeof(RootData)).Deserialize(stream);
                }
                catch (Exception ex)
                {
                    _log.Error($"Reading {ConfigFilePath} failed, the defaults are used", ex);
                }
            }

            Data = data;
            foreach (var shortcut in Data.Shortcuts)
                SetParent(shortcut, null);
            OnReloadIconsEvent(null);
            _eventAggregator.Publish(new ReloadEvent());
        }

        private void OnSaveDataEvent(SaveDataEvent e)
        {
            try
            {
                // Serialised first, so a failure leaves the old file whole.
                using var stream = new MemoryStream();
                new XmlSerializer(typeof(RootData)).Serialize(stream, Data);
                File.WriteAllBytes(ConfigFilePath, stream.ToArray());
            }
            catch (Exception ex)
            {
                _log.Error($"Writing {ConfigFilePath} failed", ex);
            }
        }

        private void OnReloadIconsEvent(ReloadIconsEvent e)
        {
            foreach (var shortcut in Data.Shortcuts)
                _eventAggregator.Publish(new LoadImageEvent(shortcut));
        }

        /// <summary>
        /// Reads the dropped data: the program's own shortcuts are moved, its XML list is added as
        /// copies, files, folders and links are added as new shortcuts.
        /// </summary>
        private void OnDropEvent(DropEvent e)
        {
            try
            {
                var data = e.Data;
                if (data.GetDataPresent(typeof(List<Shortcut>)))
                {
                    DropShortcuts((List<Shortcut>)data.GetData(typeof(List<Shortcut>)), e.Target, e.Index);
                }
                else if (data.GetDataPresent(ShortcutsListFormat))
                {
                    AddShortcuts(FromXml((string)data.GetData(ShortcutsListFormat)), e.Target, e.Index);
                }
                else if (data.GetDataPresent("text/x-moz-url"))
                {
                    // UTF-16 "URL\nTitle", ending in a null character.
                    var moz = data.GetData("text/x-moz-url");
                    var streams = moz as MemoryStream[] ?? (moz is MemoryStream stream ? [stream] : []);
                    AddShortcuts(streams.Select(x => Encoding.Unicode.GetString(x.ToArray()).TrimEnd('\0').Split('\n'))
                        .Select(x => new Shortcut { Path = x[0].Trim(), Name = x.Length > 1 ? x[1].Trim() : x[0].Trim() }).ToList(), e.Target, e.Index);
                }
                else if (data.GetDataPresent(DataFormats.FileDrop))
                {
                    AddShortcuts(FromPaths((string[])data.GetData(DataFormats.FileDrop)), e.Target, e.Index);
                }
                else if (data.GetData(DataFormats.UnicodeText) is string text && IsLink(text.Trim()))
                {
                    AddShortcuts([new Shortcut { Name = text.Trim(), Path = text.Trim() }], e.Target, e.Index);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Drop failed", ex);
            }
        }

        private static bool IsLink(string text)
        {
            return Uri.TryCreate(text, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// A shortcut per path; a .lnk file is replaced by its target, arguments, working folder and
        /// icon, as the desktop's dynamic folders do.
        /// </summary>
        private List<Shortcut> FromPaths(IEnumerable<string> paths)
        {
            var shortcuts = new List<Shortcut>();
            foreach (var path in paths)
            {
                var shortcut = new Shortcut { Name = GetFileName(path, Data.Settings.DisplayExtensions), Path = path };
                if (string.Equals(Path.GetExtension(path), ".lnk", StringComparison.OrdinalIgnoreCase))
                {
                    var shell = new IWshRuntimeLibrary.WshShell();
                    var link = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(path);
                    if (!string.IsNullOrWhiteSpace(link.TargetPath))
                    {
                        shortcut.Path = link.TargetPath;
                        shortcut.Parameters = link.Arguments;
                        shortcut.StartIn = link.WorkingDirectory;
                        shortcut.Icon = link.IconLocation;
                    }
                }
                shortcuts.Add(shortcut);
            }
            return shortcuts;
        }

        private static List<Shortcut> FromXml(string xml)
        {
            using var reader = new StringReader(xml);
            return (List<Shortcut>)new XmlSerializer(typeof(List<Shortcut>)).Deserialize(reader);
        }

        /// <summary>
        /// Walks the tokens of a Netscape bookmarks file: an H3 folder's children are in the DL
        /// that follows it.
        /// </summary>
        private static List<Shortcut> FromBookmarks(string html)
        {
            var result = new List<Shortcut>();
            var lists = new Stack<IList<Shortcut>>();
            lists.Push(result);
            var next = lists.Peek();

            foreach (Match match in _bookmarkTokens.Matches(html))
            {
                if (match.Groups["folder"].Success)
                {
                    var folder = new Shortcut { Name = WebUtility.HtmlDecode(match.Groups["folder"].Value).Trim() };
                    lists.Peek().Add(folder);
                    next = folder.Shortcuts;
                    continue;
                }

                if (match.Groups["href"].Success)
                    lists.Peek().Add(new Shortcut { Name = WebUtility.HtmlDecode(match.Groups["name"].Value).Trim(), Path = WebUtility.HtmlDecode(match.Groups["href"].Value) });
                else if (match.Value[1] != '/')
                    lists.Push(next);
                else if (lists.Count > 1)
                    lists.Pop();
                next = lists.Peek();
            }
            return result;
        }

        private static void WriteBookmarks(StringBuilder html, IEnumerable<Shortcut> shortcuts, string indent)
        {
            html.Append(indent).Append("<DL><p>\n");
            foreach (var shortcut in shortcuts)
            {
                if (shortcut.Shortcuts.Count > 0 || string.IsNullOrEmpty(shortcut.Path))
                {
                    html.Append($"{indent}    <DT><H3>{WebUtility.HtmlEncode(shortcut.Name)}</H3>\n");
                    WriteBookmarks(html, shortcut.Shortcuts, indent + "    ");
                }
                else
                {
                    html.Append($"{indent}    <DT><A HREF=\"{WebUtility.HtmlEncode(shortcut.Path)}\">{WebUtility.HtmlEncode(shortcut.Name)}</A>\n");
                }
            }
            html.Append(indent).Append("</DL><p>\n");
        }

        private ObservableCollection<Shortcut> ListOf(Shortcut parent)
        {
            return parent == null ? Data.Shortcuts : parent.Shortcuts;
        }

        private static void SetParent(Shortcut shortcut, Shortcut parent)
        {
            shortcut.Parent = parent;
            foreach (var child in shortcut.Shortcuts)
                SetParent(child, shortcut);
        }

        /// <summary>
        /// True when inner is outer or lies below it.
        /// </summary>
        private static bool IsWithin(Shortcut inner, Shortcut outer)
        {
            for (var s = inner; s != null; s = s.Parent)
                if (s == outer)
                    return true;
            return false;
        }

        /// <summary>
        /// The shortcuts without those that lie below another of them, in tree order.
        /// </summary>
        private List<Shortcut> TopMost(IEnumerable<Shortcut> shortcuts)
        {
            var all = shortcuts.Where(x => x != null).Distinct().ToList();
            var order = Flatten(Data.Shortcuts).ToList();
            return all.Where(x => !all.Any(y => y != x && IsWithin(x, y))).OrderBy(order.IndexOf).ToList();
        }

        private static IEnumerable<Shortcut> Flatten(IEnumerable<Shortcut> shortcuts)
        {
            return shortcuts.SelectMany(x => Flatten(x.Shortcuts).Prepend(x));
        }

        /// <summary>
        /// Adds the shortcuts under parent (null: the top level) from index on (int.MinValue: at
        /// the end) and asks for their images.
        /// </summary>
        private void AddShortcuts(IList<Shortcut> shortcuts, Shortcut parent, int index)
        {
            Insert(shortcuts, parent, index);
            foreach (var shortcut in shortcuts)
                _eventAggregator.Publish(new LoadImageEvent(shortcut));
        }

        private void Insert(IEnumerable<Shortcut> shortcuts, Shortcut parent, int index)
        {
            var list = ListOf(parent);
            var position = index == int.MinValue ? list.Count : Math.Clamp(index, 0, list.Count);
            foreach (var shortcut in shortcuts)
            {
                list.Insert(position++, shortcut);
                SetParent(shortcut, parent);
            }
        }

        /// <summary>
        /// Moves the shortcuts under target (null: the top level) so that the first one ends at
        /// index of the target's list (int.MinValue: at the end), which puts a shortcut moved back
        /// to its former parent and index where it was. None moves into itself.
        /// </summary>
        private void MoveShortcuts(IEnumerable<Shortcut> shortcuts, Shortcut target, int index)
        {
            var moved = TopMost(shortcuts).Where(x => !IsWithin(target, x)).ToList();
            foreach (var shortcut in moved)
                ListOf(shortcut.Parent).Remove(shortcut);
            Insert(moved, target, index);
        }

        /// <summary>
        /// A drop's index counts the target's list as it stands, with the moved shortcuts still in
        /// it: those before the index are taken off so they land before the shortcut dropped on.
        /// </summary>
        private void DropShortcuts(List<Shortcut> shortcuts, Shortcut target, int index)
        {
            if (index != int.MinValue)
                index -= ListOf(target).Take(index).Count(shortcuts.Contains);
            MoveShortcuts(shortcuts, target, index);
        }
    }
}
