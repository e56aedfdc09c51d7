using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Utilities.UserInterface
{
    public static class IconHelper
    {
        /// <summary>
        /// The icon the shell shows for the file, for a window's title bar.
        /// </summary>
        public static ImageSource GetIconForFile(string path)
        {
            using (var icon = Icon.ExtractAssociatedIcon(path))
            {
                return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
        }
    }
}
