using System.IO;
using System.Linq;

namespace Utilities.FileSystem
{
    public static class RecycleBinHelper
    {
        /// <summary>
        /// The bytes in the volume's recycle bin folder, 0 when it has none.
        /// </summary>
        public static long GetSizeOfRecycleBin(string rootPath)
        {
            var recycleBin = Path.Combine(rootPath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, "$RECYCLE.BIN");
            if (!Directory.Exists(recycleBin))
            {
                return 0;
            }
            try
            {
                return Directory.EnumerateFiles(recycleBin, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length);
            }
            catch
            {
                return 0;
            }
        }
    }
}
