using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace wellevia.Interfaces
{
    public interface IImageService
    {
        System.Drawing.Icon GetTrayIcon(string hexColor);
        ImageSource GetWindowIcon(string hexColor);
        BitmapSource LoadImageFromPath(string path);
        BitmapSource LoadIconFromFileAndIndex(string path, int index);
        BitmapSource LoadIconFromResource(string resourceName);
    }
}
