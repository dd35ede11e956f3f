using System;
using System.Xml.Serialization;

namespace wellevia.Data
{
    /// <summary>
    /// A file offered by the update server; Name, Size, Version, Desc and Sha256 (the file's SHA-256,
    /// in hex) come from its XML, the rest is worked out by UpdateService.
    /// </summary>
    public class Item
    {
        public string Name { get; set; }
        public string Size { get; set; }
        public string Version { get; set; }
        public string Desc { get; set; }
        public string Sha256 { get; set; }
        [XmlIgnore] public int SizeInt { get; set; }
        [XmlIgnore] public Uri Source { get; set; }
        [XmlIgnore] public string Destination { get; set; }
        [XmlIgnore] public string Description { get; set; }
        [XmlIgnore] public bool IsSelected { get; set; }
        [XmlIgnore] public string LocalVersion { get; set; }
    }
}
