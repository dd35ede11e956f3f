/*
 * Resolves what a shortcut points at and picks the picture shown for it, and builds the app's tray
 * and window icons in a given color. A LoadImageEvent drives the main path. LoadIcon classifies
 * the shortcut's path with GetShortcutType, then takes its image from one of four sources: an
 * explicit icon setting, a site picture in the icons folder, the file's associated icon or a
 * built-in resource. It also walks child shortcuts when asked. Loaded bitmaps are frozen and kept
 * in one dictionary shared by resource names, extensions and path-with-index keys, so repeat
 * requests reuse them.
 */
using wellevia.Data;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brush = System.Windows.Media.Brush;
using ColorTranslator = System.Drawing.ColorTranslator;
using Icon = System.Drawing.Icon;
using Image = System.Windows.Controls.Image;
using SmoothingMode = System.Drawing.Drawing2D.SmoothingMode;

namespace wellevia.Services
{
    using Logging;

    internal class ImageService : IImageService
    {
        private readonly ILogger _log;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Folder beside the executable that holds user icon files and per-site pictures named
        /// after a host.
        /// </summary>
        private string _iconsFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"icons");
        /// <summary>
        /// Cache used by every loader here. Its keys are resource names, file extensions with their
        /// dot, or "lowercased path,index" strings, and entries are never removed.
        /// </summary>
        private Dictionary<string, BitmapSource> _resourceBitmaps = new Dictionary<string, BitmapSource>();
        /// <summary>
        /// LoadAssociatedIcon does not cache files with these extensions by extension, so each such
        /// file has its associated icon fetched on its own.
        /// </summary>
        private readonly string[] _skipExtensions = { ".exe", ".lnk", ".msc", ".ico", ".scr", ".cur", ".cpl" };
        /// <summary>
        /// Lowercase extensions that GetShortcutTypeFromExtension counts as executable. The lookup
        /// is ordinal, so callers must pass lowercased extensions.
        /// </summary>
        private readonly string[] _executableExtensions = { ".exe", ".cmd", ".bat", ".msc" };
        /// <summary>
        /// PATH folders, filled once per process by GetEnvironmentPaths and shared by all
        /// instances.
        /// </summary>
        private static Collection<string> _paths;

        internal ImageService(ILogger log, IEventAggregator eventAggregator)
        {
            _log = log;
            _eventAggregator = eventAggregator;
            // Images are loaded in reply to LoadImageEvent rather than by a direct call.
            _eventAggregator.Subscribe<LoadImageEvent>(OnLoadImageEvent);
        }
        /// <summary>
        /// Draws a 32x32 ring with a 6-pixel pen in the given HTML color, for example "#FF0000",
        /// plus a short line at its left edge, and returns it as an icon.
        /// </summary>
        public Icon GetTrayIcon(string hexColor)
        {
            var bmp = new Bitmap(32, 32);
            var g = Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var p = new System.Drawing.Pen(ColorTranslator.FromHtml(hexColor), 6);
            p.Alignment = System.Drawing.Drawing2D.PenAlignment.Center;
            g.DrawEllipse(p, new System.Drawing.Rectangle(2, 2, 27, 27));
            g.DrawLine(p, new System.Drawing.Point(2, -2), new System.Drawing.Point(2, 10));

            // GetHicon makes an unmanaged icon handle that the Icon from FromHandle does not own.
            // The clone holds its own copy, so the original handle can be destroyed before
            // returning.
            var handle = bmp.GetHicon();
            var icon = Icon.FromHandle(handle);
            var result = (Icon)icon.Clone();
            bmp.Dispose();
            g.Dispose();
            p.Dispose();
            icon.Dispose();
            DestroyIcon(handle);
            return result;
        }

        /// <summary>
        /// Builds a WPF image of a circle and a stroke in the given color. The path element is not
        /// in a visual tree, so it is measured and arranged by hand before it is rendered.
        /// </summary>
        public System.Windows.Media.ImageSource GetWindowIcon(string hexColor)
        {
            // The data draws two arcs between (0,16) and (32,16), one for each sweep direction,
            // which together close a circle, then a vertical segment from (0,16).
            var path = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 0,16 A 1,1 0 0 1 32,16 M 0,16 A 1,1 1 0 0 32,16 M 0,16 V 0,1"),
                Stroke = new BrushConverter().ConvertFrom(hexColor) as Brush,
                StrokeThickness = 5,
                ClipToBounds = true,
                SnapsToDevicePixels = true,
                Stretch = Stretch.UniformToFill
            };
            // With a null pen the bounds cover the geometry alone, not the 5-unit stroke;
            // ClipToBounds cuts whatever reaches past them.
            var svgRect = path.Data.GetRenderBounds(null);
            path.Measure(svgRect.Size);
            path.Arrange(svgRect);
            // Rendered at 96 DPI, so the pixel size equals the bounds in device-independent units.
            var renderTarget = new RenderTargetBitmap((int)svgRect.Width, (int)svgRect.Height, 96, 96, PixelFormats.Default);
            renderTarget.Render(path);
            return renderTarget;
        }

        /// <summary>
        /// Returns null when the file is missing or cannot be decoded; a decoding error is logged.
        /// </summary>
        public BitmapSource LoadImageFromPath(string path)
        {
            if (!System.IO.File.Exists(path))
            {
                return null;
            }

            try
            {
                var bitmap = new BitmapImage();
                using (var stream = System.IO.File.OpenRead(path))
                {
                    bitmap.BeginInit();
                    bitmap.StreamSource = stream;
                    // OnLoad reads the whole stream during EndInit, so the image stays usable
                    // after the using block closes the file.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    // Freezing makes the bitmap read-only and usable from threads other than the
                    // one that made it.
                    bitmap.Freeze();
                }
                return bitmap;
            }
            catch (Exception e)
            {
                _log.Error(e);
                return null;
            }
        }
        /// <summary>
        /// Returns the icon at the given index inside a file, or null. The cache key is the whole
        /// path, so two files of the same name in different folders keep their own icons.
        /// </summary>
        public BitmapSource LoadIconFromFileAndIndex(string path, int index)
        {
            // For example "C:\Tools\App.dll" with index 3 gives "c:\tools\app.dll,3", so paths
            // that differ only in case share an entry.
            var key = $"{path.ToLowerInvariant()},{index}";
            if (_resourceBitmaps.ContainsKey(key))
            {
                return _resourceBitmaps[key];
            }

            // Stays null when extraction fails, and nothing is cached then, so a later call tries
            // again.
            BitmapSource result = null;
            try
            {
                nint large = 0, small = 0;
                // A return of 0 means success. The last argument asks for a 32-pixel large icon,
                // and only the large one is used.
                if (SHDefExtractIcon(path, index, 0, ref large, ref small, 32) == 0)
                {
                    var icon = Icon.FromHandle(large);
                    if (icon != null)
                    {
                        var bitmap = icon.ToBitmap();
                        // GetHbitmap makes a GDI bitmap owned by the caller, which DeleteObject
                        // frees once WPF has its own copy.
                        var hBitmap = bitmap.GetHbitmap();
                        var bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, nint.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                        bitmapSource.Freeze();
                        // The frozen clone is what gets cached and returned.
                        result = bitmapSource.Clone();
                        result.Freeze();

                        bitmap.Dispose();
                        icon.Dispose();
                        DeleteObject(hBitmap);

                        _resourceBitmaps.Add(key, result);
                    }
                    // An icon made from a handle does not own it, so both handles are destroyed here.
                    DestroyIcon(large);
                    DestroyIcon(small);
                }
            }
            catch (Exception e)
            {
                _log.Error(e);
            }

            return result;
        }

        /// <summary>
        /// LoadSubLevels decides whether child shortcuts are walked too.
        /// </summary>
        private void OnLoadImageEvent(LoadImageEvent e)
        {
            LoadIcon(e.Shortcut, e.LoadSubLevels);
        }

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool DeleteObject(nint hObject);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        extern static bool DestroyIcon(nint handle);

        /// <summary>
        /// Returns an HRESULT, 0 on success, and fills the handles with icons the caller must
        /// destroy.
        /// </summary>
        [DllImport("Shell32.dll")]
        public static extern int SHDefExtractIcon(string iconFile, int iconIndex, uint flags, ref nint hiconLarge, ref nint hiconSmall, uint iconSize);

        /// <summary>
        /// Returns the icon Windows associates with an existing file, or null. The cache is checked
        /// by extension first, so every ".txt" file after the first gets the stored picture without
        /// its file being read.
        /// </summary>
        private BitmapSource LoadAssociatedIcon(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            var extension = Path.GetExtension(path);
            if (_resourceBitmaps.ContainsKey(extension))
            {
                return _resourceBitmaps[extension];
            }

            BitmapSource result = null;
            try
            {
                var icon = Icon.ExtractAssociatedIcon(path);
                if (icon != null)
                {
                    var bitmap = icon.ToBitmap();
                    var hBitmap = bitmap.GetHbitmap();
                    var bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, nint.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    bitmapSource.Freeze();
                    result = bitmapSource.Clone();
                    result.Freeze();

                    bitmap.Dispose();
                    icon.Dispose();
                    DeleteObject(hBitmap);

                    // Only extensions outside _skipExtensions are stored, and the second check
                    // keeps an existing entry from being added twice.
                    if (!_skipExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase) && !_resourceBitmaps.ContainsKey(extension))
                    {
                        _resourceBitmaps.Add(extension, result);
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
            return result;
        }

        /// <summary>
        /// Loads "&lt;name&gt;.png" from the Icons folder of the application's resources and caches
        /// it by name. Blank names give null.
        /// </summary>
        public BitmapSource LoadIconFromResource(string resourceName)
        {
            if (string.IsNullOrWhiteSpace(resourceName))
            {
                return null;
            }

            if (_resourceBitmaps.ContainsKey(resourceName))
            {
                return _resourceBitmaps[resourceName];
            }
            var bitmap = new BitmapImage(new Uri($"pack://application:,,,/Icons/{resourceName}.png", UriKind.Absolute));
            bitmap.Freeze();
            _resourceBitmaps.Add(resourceName, bitmap);

            return _resourceBitmaps[resourceName];
        }

        /// <summary>
        /// Sets the shortcut's type, expanded path and image. The Icon setting, when present, is
        /// tried first. If it yields nothing, groups fall back to a site picture or "items", and
        /// single entries to a picture chosen by type.
        /// </summary>
        private void LoadIcon(Shortcut shortcut, bool loadSubLevels)
        {
            shortcut.Type = GetShortcutType(shortcut.Path, out var expandedPath);
            shortcut.ExpandedPath = expandedPath;

            // Empty means no icon file. File.Exists("") is false, so the icon-file branches below
            // are skipped.
            var iconPath = string.Empty;

            var iconIndex = -1;
            if (!string.IsNullOrEmpty(shortcut.Icon))
            {
                // The "path,index" form: "%SystemRoot%\system32\shell32.dll,4" expands to the real
                // folder with index 4. A blank path, as in ",2", takes icon 2 from the shortcut's
                // own target.
                var iconSplit = shortcut.Icon.Split(',');
                if (iconSplit.Length == 2)
                {
                    var iconPathToUse = string.IsNullOrWhiteSpace(iconSplit[0]) ? null : Environment.ExpandEnvironmentVariables(iconSplit[0]).Trim('"');
                    iconPath = string.IsNullOrWhiteSpace(iconPathToUse) ? shortcut.ExpandedPath : iconPathToUse;
                    iconIndex = int.Parse(iconSplit[1]);
                }
                else
                {
                    // Any other value, with no comma or more than one, is a file name in the icons
                    // folder. Because the index stays -1, it is read as an image.
                    iconPath = Path.Combine(_iconsFolder, shortcut.Icon);
                }
            }

            // A shortcut with children is treated as a group.
            if (shortcut.Shortcuts != null && shortcut.Shortcuts.Any())
            {
                if (File.Exists(iconPath))
                {
                    shortcut.Image = LoadFrom(iconPath, iconIndex) ?? LoadIconFromResource("items");
                }
                else
                {
                    if (shortcut.Type == ShortcutType.Url)
                    {
                        var uriBuilder = new UriBuilder(expandedPath);
                        var site = uriBuilder.Host.Replace("www.", string.Empty);
                        var siteIcon = Path.Combine(_iconsFolder, $"{site}.png");
                        shortcut.Image = LoadImageFromPath(siteIcon) ?? LoadIconFromResource("items");
                    }
                    else
                    {
                        shortcut.Image = LoadIconFromResource("items");
                    }
                }

                // Children get their parent set and are always walked with sub-levels, so one call
                // covers the whole tree below.
                if (loadSubLevels)
                {
                    foreach (var subShortcut in shortcut.Shortcuts)
                    {
                        subShortcut.Parent = shortcut;
                        LoadIcon(subShortcut, true);
                    }
                }
            }
            else
            {
                if (File.Exists(iconPath))
                {
                    // A found image ends the method; a null one falls through to the defaults for
                    // the type.
                    shortcut.Image = LoadFrom(iconPath, iconIndex);
                    if (shortcut.Image != null)
                    {
                        return;
                    }
                }

                // Network targets get the generic picture rather than their associated icon, as do
                // unresolved ones.
                switch (shortcut.Type)
                {
                    case ShortcutType.None:
                    case ShortcutType.NetworkExecutable:
                    case ShortcutType.NetworkFile:
                    case ShortcutType.Unknown:
                        shortcut.Image = LoadIconFromResource("undefined");
                        break;
                    case ShortcutType.Executable:
                    case ShortcutType.File:
                        // May be null when the file is missing or its icon cannot be read.
                        shortcut.Image = LoadAssociatedIcon(shortcut.ExpandedPath);
                        break;
                    case ShortcutType.Folder:
                    case ShortcutType.NetworkFolder:
                        shortcut.Image = LoadIconFromResource("folder");
                        break;
                    case ShortcutType.Url:
                        var uriBuilder = new UriBuilder(expandedPath);
                        var site = uriBuilder.Host.Replace("www.", string.Empty);
                        var siteIcon = Path.Combine(_iconsFolder, $"{site}.png");
                        shortcut.Image = LoadImageFromPath(siteIcon) ?? LoadIconFromResource("undefined");
                        break;
                }
            }
        }

        /// <summary>
        /// An index of 0 or more means an icon inside a file; -1 means the file itself is an image.
        /// </summary>
        private BitmapSource LoadFrom(string iconPath, int iconIndex)
        {
            if (iconIndex > -1)
            {
                return LoadIconFromFileAndIndex(iconPath, iconIndex);
            }

            return LoadImageFromPath(iconPath);
        }


        /// <summary>
        /// Exact, case-sensitive match against _executableExtensions; anything else is a plain
        /// file.
        /// </summary>
        private ShortcutType GetShortcutTypeFromExtension(string extension)
        {
            if (_executableExtensions.Contains(extension))
            {
                return ShortcutType.Executable;
            }
            return ShortcutType.File;
        }
        /// <summary>
        /// Classifies a shortcut target and outputs its resolved form. Checks run in this order and
        /// the first match wins: blank, web URL, UNC path, existing folder, existing file, a file
        /// in a PATH folder, a path starting with a volume label, then ms-settings or a trailing
        /// colon.
        /// </summary>
        private ShortcutType GetShortcutType(string path, out string expandedPath)
        {
            // Environment variables are expanded and surrounding quotes removed, so
            // "\"%WINDIR%\notepad.exe\"" becomes the plain path.
            expandedPath = string.IsNullOrWhiteSpace(path) ? null : Environment.ExpandEnvironmentVariables(path).Trim('"');
            if (string.IsNullOrWhiteSpace(expandedPath))
            {
                return ShortcutType.None;
            }

            // Local paths like "C:\a.txt" parse as file URIs, so only http and https count as URLs
            // here.
            if (Uri.TryCreate(expandedPath, UriKind.Absolute, out var uri))
            {
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                {
                    return ShortcutType.Url;
                }
            }

            var extension = Path.GetExtension(expandedPath).ToLowerInvariant();
            // UNC paths are classified by their text only, without checking that they exist; no
            // extension means a folder.
            if (expandedPath.StartsWith(@"\\"))
            {
                if (extension.Length == 0)
                {
                    return ShortcutType.NetworkFolder;
                }
                if (GetShortcutTypeFromExtension(extension) == ShortcutType.Executable)
                {
                    return ShortcutType.NetworkExecutable;
                }
                return ShortcutType.NetworkFile;
            }

            if (Directory.Exists(expandedPath))
            {
                return ShortcutType.Folder;
            }

            if (File.Exists(expandedPath))
            {
                return GetShortcutTypeFromExtension(extension);
            }

            // A bare name such as "notepad.exe" is tried in each PATH folder, and the first hit
            // replaces expandedPath.
            foreach (var testPath in GetEnvironmentPaths())
            {
                // A PATH entry that cannot be combined or checked is skipped.
                try
                {
                    var potentialPath = Path.Combine(testPath, expandedPath);
                    if (File.Exists(potentialPath))
                    {
                        expandedPath = potentialPath;
                        return GetShortcutTypeFromExtension(extension);
                    }
                }
                catch { }
            }

            try
            {
                // The first segment is read as a volume label. For example, "Data\docs\a.txt",
                // with a ready local drive labelled "Data" at "E:\", gives "E:\docs\a.txt".
                var volumeName = expandedPath.Split(Path.DirectorySeparatorChar).FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(volumeName))
                {
                    var volume = DriveInfo.GetDrives().Where(x => x.DriveType != DriveType.Network && x.IsReady).FirstOrDefault(x => string.Equals(x.VolumeLabel, volumeName, StringComparison.InvariantCultureIgnoreCase))?.Name;
                    if (volume != null)
                    {
                        // Only the first part, the label, is replaced by the drive's root.
                        var potentialPath = volume + expandedPath[volumeName.Length..].TrimStart(Path.DirectorySeparatorChar);
                        if (File.Exists(potentialPath))
                        {
                            expandedPath = potentialPath;
                            return GetShortcutTypeFromExtension(extension);
                        }
                        if (Directory.Exists(potentialPath))
                        {
                            expandedPath = potentialPath;
                            return ShortcutType.Folder;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures reading drives are logged as warnings, and resolution goes on.
                _log.Warn($"Failed to read volume information while resolving: {path}.", e);
            }

            // Values like "ms-settings:display", or any value ending in a colon, count as URLs.
            if (expandedPath.StartsWith("ms-settings:", StringComparison.InvariantCultureIgnoreCase) || expandedPath.EndsWith(":", StringComparison.InvariantCultureIgnoreCase))
            {
                return ShortcutType.Url;
            }

            return ShortcutType.Unknown;
        }

        /// <summary>
        /// Reads PATH once and keeps it, so later changes to the variable are not seen. Each entry
        /// is expanded and empty ones are dropped: "C:\a;;C:\b" gives two folders.
        /// </summary>
        private static Collection<string> GetEnvironmentPaths()
        {
            if (_paths == null)
            {
                _paths = new Collection<string>();
                var paths = Environment.GetEnvironmentVariable("PATH");
                if (paths != null)
                {
                    foreach (var item in paths.Split(Path.PathSeparator))
                    {
                        var path = Environment.ExpandEnvironmentVariables(item);
                        if (path.Length > 0)
                        {
                            _paths.Add(path);
                        }
                    }
                }
            }
            return _paths;
        }
    }
}
