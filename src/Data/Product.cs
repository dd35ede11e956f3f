using System.Collections.Generic;

namespace wellevia.Data
{
    /// <summary>
    /// The update server's &lt;Product&gt; document.
    /// </summary>
    public class Product
    {
        public string Version { get; set; }
        public string Url { get; set; }
        public string PathExe { get; set; }
        public string PathIni { get; set; }
        public string PathPdf { get; set; }
        public int LSU { get; set; }
        public int LSA { get; set; }
        public List<Item> Items { get; set; } = new List<Item>();
    }
}
