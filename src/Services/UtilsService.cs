/*
 * Provides application-wide helpers and reacts to four aggregator events. Command-line arguments
 * become events that open configuration tabs, open the help file or close the application. The
 * taskbar jump list is rebuilt with tasks that relaunch the executable with those same flags, help
 * requests open the manual, and shortcut requests start processes through the shell. Restart pairs
 * a delayed relaunch through cmd with a close request, so a new instance starts after the delay
 * while this one shuts down. Process details such as the executable path and product version are
 * read once when the service is created.
 */
using wellevia.Data;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shell;

namespace wellevia.Services
{
  internal class UtilsService : IUtilsService
  {
    #region Private Fields

    private readonly ILogger _log;
    private readonly IEventAggregator _eventAggregator;
    private readonly IArgsService _argsService;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Extensions that may be started elevated, either through the shortcut's RunAs flag or by
    /// holding Shift; the extension is lowercased before it is compared.
    /// </summary>
    private readonly string[] _runAsExtensions = [".exe", ".cmd", ".bat", ".msc"];

    #endregion Private Fields

    #region Internal Constructors

    internal UtilsService(ILogger log, IEventAggregator eventAggregator, IArgsService argsService, HttpClient httpClient)
    {
      _log = log;
      _eventAggregator = eventAggregator;
      _argsService = argsService;
      _httpClient = httpClient;

      _eventAggregator.Subscribe<ProcessArgsEvent>(OnProcessArgsEvent);
      _eventAggregator.Subscribe<UpdateJumpListEvent>(OnUpdateJumpListEvent);
      _eventAggregator.Subscribe<OpenHelpEvent>(OnOpenHelpEvent);
      _eventAggregator.Subscribe<ExecuteShortcutEvent>(OnExecuteShortcutEvent);
    }

    #endregion Internal Constructors

    #region Public Properties

    public string CurrentFolder
    {
      get { return _currentFolder; }
    }
    private readonly string _currentFolder = AppDomain.CurrentDomain.BaseDirectory;

    public string CurrentFile
    {
      get { return _currentFile; }
    }
    /// <summary>
    /// Path of the running executable; Restart and every jump-list task launch this file again.
    /// </summary>
    private readonly string _currentFile = Process.GetCurrentProcess().MainModule.FileName;

    public string CurrentVersion
    {
      get { return _currentVersion; }
    }
    /// <summary>
    /// Product version from the executable's version resource, read once when the service is
    /// created.
    /// </summary>
    private readonly string _currentVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule.FileName).ProductVersion;

    public string CurrentProduct
    {
      get { return _currentProduct; }
    }
    private readonly string _currentProduct = "Wellevia Run";

    public string CurrentProductCode
    {
      get { return _currentProductCode; }
    }
    private readonly string _currentProductCode = "brun-net10arm64";

    public string CurrentInstance
    {
      get { return _argsService.InstanceName; }
    }

    public HttpClient HttpClient
    {
      get { return _httpClient; }
    }

    #endregion Public Properties

    #region Public Methods

    /// <summary>
    /// Starts a hidden cmd that waits timeout seconds and then launches this executable with
    /// parameter, then publishes CloseDesktopViewEvent so the current instance shuts down while cmd
    /// waits. The empty quoted string is start's window-title argument; without it, start would
    /// take the quoted executable path as the title.
    /// </summary>
    public void Restart(int timeout, string parameter)
    {
      if (!string.IsNullOrEmpty(_argsService.InstanceName))
      {
        // For example, with parameter "-settings" and instance "my work", the new process gets
        // "-settings "-i=my work"": quoted, so cmd neither splits nor interprets the name.
        parameter += " \"-i=" + _argsService.InstanceName + "\"";
      }

      Process.Start(
        new ProcessStartInfo
        {
          Arguments = $"/C timeout /T {timeout} & start \"\" \"{CurrentFile}\" {parameter}",
          WindowStyle = ProcessWindowStyle.Hidden,
          CreateNoWindow = true,
          FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe")
        });

      _eventAggregator.Publish(new CloseDesktopViewEvent());
    }

    /// <summary>
    /// With UseShellExecute the shell opens url through its registered handler, so it can be a web
    /// address, a document or a program. Disposing the Process object releases only the handle, and
    /// the started process keeps running.
    /// </summary>
    public void Execute(string url)
    {
      using (Process process = new())
      {
        process.StartInfo = new()
        {
          UseShellExecute = true,
          FileName = url
        };

        process.Start();
      }
    }

    #endregion Public Methods

    #region Private Methods

    private void OnProcessArgsEvent(ProcessArgsEvent e)
    {
      if (e.Args.Length > 0)
      {
        // Parses the incoming arguments apart from the service's own startup arguments. Each flag
        // is tested on its own, so several can act in one call, in the order below; for example,
        // -settings -exit opens the settings tab and then closes the application.
        IArgsService args = new ArgsService(e.Args);

        //  Open shortcuts?
        if (args.GetArgValue("-shortcuts") != null)
        {
          _eventAggregator.Publish(new ShowConfigViewEvent());
          _eventAggregator.Publish(new TabChangedEvent(TabType.Shortcuts));
        }

        //  Open settings?
        if (args.GetArgValue("-settings") != null)
        {
          _eventAggregator.Publish(new ShowConfigViewEvent());
          _eventAggregator.Publish(new TabChangedEvent(TabType.Settings));
        }

        //  Open updates?
        if (args.GetArgValue("-updates") != null)
        {
          _eventAggregator.Publish(new ShowConfigViewEvent());
          _eventAggregator.Publish(new TabChangedEvent(TabType.Updates));
        }

        //  Open about?
        if (args.GetArgValue("-about") != null)
        {
          _eventAggregator.Publish(new ShowConfigViewEvent());
          _eventAggregator.Publish(new TabChangedEvent(TabType.About));
        }

        //  Open help?
        if (args.GetArgValue("-usermanual") != null)
        {
          // An empty section opens the manual at its start.
          _eventAggregator.Publish(new OpenHelpEvent(string.Empty));
        }

        //  Exit?
        if (args.GetArgValue("-exit") != null)
        {
          _eventAggregator.Publish(new CloseDesktopViewEvent());
        }
      }
    }

    private void OnUpdateJumpListEvent(UpdateJumpListEvent e)
    {
      try
      {
        // Reuses the application's jump list if one is already set, and creates and attaches one
        // otherwise.
        var jump = JumpList.GetJumpList(Application.Current);

        if (jump == null)
        {
          jump = new JumpList();
          JumpList.SetJumpList(Application.Current, jump);
        }

        // Clearing first means each event rebuilds the list from scratch, so the three tasks never
        // appear twice.
        jump.JumpItems.Clear();

        var icon = CurrentFile;

        // Each task relaunches this executable with a flag that OnProcessArgsEvent handles and
        // takes its icon from the executable's own resources. Underscores are removed from the
        // translated titles because WPF uses them as access-key markers, and the jump list would
        // show them as plain characters.
        var shortcuts = new JumpTask()
        {
          ApplicationPath = CurrentFile,
          Arguments = "-shortcuts",
          WorkingDirectory = CurrentFolder,
          IconResourcePath = icon,
          IconResourceIndex = -101,
          Title = TranslationService.GetValue("Configure").Replace("_", string.Empty)
        };

        var userManual = new JumpTask()
        {
          ApplicationPath = CurrentFile,
          Arguments = "-usermanual",
          WorkingDirectory = CurrentFolder,
          IconResourcePath = icon,
          IconResourceIndex = -102,
          Title = TranslationService.GetValue("UserManual").Replace("_", string.Empty)
        };

        var exit = new JumpTask()
        {
          ApplicationPath = CurrentFile,
          Arguments = "-exit",
          WorkingDirectory = CurrentFolder,
          IconResourcePath = icon,
          IconResourceIndex = -103,
          Title = TranslationService.GetValue("Exit").Replace("_", string.Empty)
        };

        jump.JumpItems.Add(shortcuts);
        jump.JumpItems.Add(userManual);
        jump.JumpItems.Add(exit);
        // Apply pushes the rebuilt list to the Windows shell, and the taskbar shows no change
        // until it runs.
        jump.Apply();
      }
      catch (Exception ex)
      {
        // Jump-list failures are logged as warnings and do not stop the application.
        _log.Warn("Could not set jump list.", ex);
      }
    }

    private void OnOpenHelpEvent(OpenHelpEvent e)
    {
      // A local brun.pdf beside the executable is preferred over the online manual; the section is
      // used only with the online address, appended directly to it.
      var file = Path.Combine(_currentFolder, "brun.pdf");

      if (File.Exists(file))
      {
        Execute(file);
      }
      else if (string.IsNullOrWhiteSpace(e.Section))
      {
        Execute("https://manuals.example/usermanuals/brun.pdf");
      }
      else
      {
        Execute("https://manuals.example/usermanuals/brun.pdf" + e.Section);
      }
    }

    private void OnExecuteShortcutEvent(ExecuteShortcutEvent e)
    {
      if (e.Shortcut == null) { return; }
      ExecuteShortcut(e.Shortcut);
    }

    private void ExecuteShortcut(Shortcut shortcut)
    {
      // Entries named "-" and entries whose type is not set or unknown start nothing.
      if (shortcut == null || shortcut.Name == "-" || shortcut.Type == ShortcutType.NotSet || shortcut.Type == ShortcutType.Unknown)
      {
        return;
      }

      try
      {
        using (Process process = new())
        {
          process.StartInfo = new ProcessStartInfo();
          process.StartInfo.UseShellExecute = true;

          var path = shortcut.ExpandedPath;

          process.StartInfo.FileName = path;

          // Style maps 1 to minimized, 2 to maximized, 3 to hidden and every other value to a
          // normal window.
          switch (shortcut.Style)
          {
            case 1:
              process.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
              break;

            case 2:
              process.StartInfo.WindowStyle = ProcessWindowStyle.Maximized;
              break;

            case 3:
              process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
              break;

            default:
              process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
              break;
          }

          if (!string.IsNullOrWhiteSpace(shortcut.Parameters))
          {
            // Environment variables are expanded, so %USERPROFILE% in the parameters becomes the
            // user's profile path.
            process.StartInfo.Arguments = Environment.ExpandEnvironmentVariables(shortcut.Parameters);
          }

          if (!string.IsNullOrWhiteSpace(shortcut.StartIn))
          {
            // Surrounding quotes are trimmed so a quoted folder such as "C:\Tools" is used as a
            // plain path.
            process.StartInfo.WorkingDirectory = Environment.ExpandEnvironmentVariables(shortcut.StartIn).Trim('"');
          }

          // Lowercasing makes the lookup case-insensitive: App.EXE gives .exe and matches.
          var extension = Path.GetExtension(path).ToLower();

          if (shortcut.RunAs && _runAsExtensions.Contains(extension))
          {
            if (extension == ".msc")
            {
              // A .msc file is not an executable. It is elevated by running mmc.exe and passing
              // its whole path, quoted, then the shortcut's parameters.
              process.StartInfo.FileName = Path.Combine(Environment.SystemDirectory, "mmc.exe");
              process.StartInfo.Arguments = $"\"{path}\" {process.StartInfo.Arguments}".TrimEnd();
            }

            // The runas verb makes the shell show the elevation prompt.
            process.StartInfo.Verb = "runas";
          }

          //  Force elevated mode?
          if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
          {
            // Holding either Shift key when the shortcut runs elevates any listed extension, even
            // when RunAs is off.
            if (_runAsExtensions.Contains(extension))
            {
              process.StartInfo.Verb = "runas";
            }
          }

          process.Start();
        }
      }
      catch (Exception ex)
      {
        // Any start failure, including a declined elevation prompt, is logged with the shortcut's
        // name and raw path instead of being thrown.
        _log.Warn($"Could not execute: {shortcut.Name} ({shortcut.Path})", ex);
      }
    }

    #endregion Private Methods
  }
}
