using System.IO;
using System.Windows.Media.Imaging;

namespace Brun.Data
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
        }

        public string FullPath { get; }
        public string Name { get; }
        public BitmapSource Image { get; }
    }
}
