using System.IO;
using System.Windows.Media.Imaging;

namespace wellevia.Data
{
    public class ImageData
    {
        public ImageData(string path, BitmapSource bitmapSource)
        {
            FullPath = path;
            // Name holds just the file name with its extension, for display, while FullPath keeps
            // the whole path.
            Name = Path.GetFileName(path);
            Image = bitmapSource;
            // An image of the icons folder is kept by its file name alone.
            SavePath = Name;
        }

        /// <summary>
        /// An icon inside a file (index 0 or more) is kept as "path,index"; an image file chosen
        /// by browsing (index -1) by its path.
        /// </summary>
        public ImageData(string path, int iconIndex, BitmapSource bitmapSource) : this(path, bitmapSource)
        {
            SavePath = iconIndex < 0 ? path : $"{path},{iconIndex}";
        }

        public string FullPath { get; }
        public string Name { get; }
        public BitmapSource Image { get; }
        public string SavePath { get; }
    }
}
