using System.Collections.ObjectModel;

namespace wellevia.Data
{
    /// <summary>
    /// What the configuration file holds.
    /// </summary>
    public class RootData
    {
        public Settings Settings { get; set; } = new Settings();
        public ObservableCollection<Shortcut> Shortcuts { get; } = new ObservableCollection<Shortcut>();
        public string License { get; set; }
    }
}
