/*
 * Drives ConfigViewModel, SelectionViewModel and SettingsViewModel against a real DataService and
 * one shared EventAggregator. The view models are connected only through that aggregator, so a
 * published event or an executed command is checked by its effect on the tab list, a written file
 * or the logger. SaveDialog records what the save request asked for and answers with a file name
 * the test sets beforehand. xUnit constructs the class anew for each test, so every test starts
 * with fresh services.
 */
using System;
using System.IO;
using System.Linq;
using wellevia.Common;
using wellevia.Data;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Logging;
using wellevia.Services;
using wellevia.ViewModels;
using Xunit;

namespace wellevia.Tests
{
    public class ConfigTests
    {
        private readonly EventAggregator _events = new EventAggregator();
        private readonly SaveDialog _dialog = new SaveDialog();
        private readonly DataService _data;
        private readonly ConfigViewModel _config;

        public ConfigTests()
        {
            _data = new DataService(null, _events, new ArgsService([]), null);
            // With the update check off the constructor asks no IUpdateService; the image service
            // is read only by IconSource, which makes a WPF image.
            _data.Data.Settings.CheckUpdates = false;
            _config = new ConfigViewModel(null, _events, _data, _dialog, null, null, null, null, null);
        }

        [Fact]
        public void TabChangedEventSelectsItsTab()
        {
            _events.Publish(new TabChangedEvent(TabType.Settings));

            Assert.True(_config.Tabs.Single(x => x.Type == TabType.Settings).IsSelected);
        }

        [Fact]
        public void ClosedExportSelectionWritesTheSelectedShortcutsToTheChosenFile()
        {
            // A unique temporary name keeps runs from sharing the export file, and the finally
            // block deletes it.
            _dialog.FileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            var selection = new SelectionViewModel(_events, [new Shortcut { Name = "Editor" }], []);
            try
            {
                selection.SelectionCommand.Execute(SelectionType.ExportXml);

                // The save dialog is asked for the XML filter and a suggested name made of the
                // shortcut's name and the user name, for example Editor - <user>.
                Assert.Equal(("XML|*.xml", $"Editor - {Environment.UserName}"), (_dialog.Filter, _dialog.Suggested));
                Assert.Contains("<Name>Editor</Name>", File.ReadAllText(_dialog.FileName));
            }
            finally
            {
                File.Delete(_dialog.FileName);
            }
        }

        [Fact]
        public void LogLevelIndexSetsTheLoggerLevel()
        {
            var log = new Logger(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log"));
            var settings = new SettingsViewModel(log, _events, _data, null, null, null, null);

            settings.LogLevelIndex = (int)LogLevel.All;

            // LogLevel.All has to reach both the logger and the saved settings, where it is kept
            // as the number 2.
            Assert.Equal((LogLevel.All, 2), (log.LogLevel, _data.Data.Settings.LogLevel));
        }

        /// <summary>
        /// Keeps the filter and suggested name of the last save request and answers it with
        /// FileName. Both browse methods return null.
        /// </summary>
        private sealed class SaveDialog : IDialogService
        {
            public string FileName, Filter, Suggested;

            public string BrowseForFile(string filter, string title, string directory) => null;
            public string BrowseForFolder(string description) => null;

            public string SaveFileLocation(string filter, string title, string fileName)
            {
                (Filter, Suggested) = (filter, fileName);
                return FileName;
            }
        }
    }
}
