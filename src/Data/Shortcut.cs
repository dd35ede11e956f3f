using System.Collections.ObjectModel;
using System.Xml.Serialization;
using wellevia.Common;
using wellevia.Enums;

namespace wellevia.Data
{
    /// <summary>
    /// A program, file, folder, link or group. Members marked XmlIgnore are worked out at run time
    /// and are not kept in the configuration file.
    /// </summary>
    public class Shortcut : ObservableObject
    {
        private string _name;
        private string _path;
        private object _image;
        private bool _isSelected;
        private bool _isExpanded;

        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(nameof(Name)); }
        }

        public string Path
        {
            get => _path;
            set { _path = value; OnPropertyChanged(nameof(Path)); }
        }

        public string Parameters { get; set; }
        public string StartIn { get; set; }
        public string Icon { get; set; }
        public int Style { get; set; }
        public bool RunAs { get; set; }
        public bool Dynamic { get; set; }
        public ObservableCollection<Shortcut> Shortcuts { get; } = new ObservableCollection<Shortcut>();

        [XmlIgnore] public string ExpandedPath { get; set; }
        [XmlIgnore] public ShortcutType Type { get; set; }
        [XmlIgnore] public Shortcut Parent { get; set; }
        [XmlIgnore] public bool DynamicLoaded { get; set; }
        [XmlIgnore] public bool IsTemporary { get; set; }
        [XmlIgnore] public bool IsDimmed { get; set; }
        [XmlIgnore] public bool AccessDenied { get; set; }

        /// <summary>
        /// What ImageService made for this shortcut.
        /// </summary>
        [XmlIgnore]
        public object Image
        {
            get => _image;
            set { _image = value; OnPropertyChanged(nameof(Image)); }
        }

        [XmlIgnore]
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        [XmlIgnore]
        public bool IsExpanded
        {
            get => _isExpanded;
            set { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); }
        }
    }
}
