using System.Collections.Generic;
using wellevia.Data;
using wellevia.Enums;

namespace wellevia.Interfaces
{
    public interface IDataService
    {
        RootData Data { get; }
        string ConfigFilePath { get; }
        bool ExportData(string fileName, IEnumerable<Shortcut> shortcuts);
        bool ImportData(string fileName, IEnumerable<Shortcut> selected);
        string GetFileName(string path, bool withExtension);
        void MoveShortcutsToDirection(IEnumerable<Shortcut> shortcuts, Direction direction);
    }
}
