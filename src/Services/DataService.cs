using System.Collections.Generic;
using System.Net.Http;
using wellevia.Data;
using wellevia.Enums;
using wellevia.Interfaces;
using wellevia.Logging;

namespace wellevia.Services
{
    internal class DataService : IDataService
    {
        internal DataService(ILogger log, IEventAggregator eventAggregator, IArgsService argsService, HttpClient httpClient)
        {
        }

        public RootData Data { get; } = new RootData();
        public string ConfigFilePath { get; }
        public bool ExportData(string fileName, IEnumerable<Shortcut> shortcuts) => false;
        public bool ImportData(string fileName, IEnumerable<Shortcut> selected) => false;
        public string GetFileName(string path, bool withExtension) => path;
        public void MoveShortcutsToDirection(IEnumerable<Shortcut> shortcuts, Direction direction) { }
    }
}
