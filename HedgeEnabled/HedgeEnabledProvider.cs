using System.IO;
using HedgeEnabled.JsonModel;
using Newtonsoft.Json;

namespace HedgeEnabled
{
    public static class HedgeEnabledProvider
    {
        public const string FileName = ".hedge-enabled";

        /// <summary>
        /// The drive's model from the file at its root, or a new one that will be written there.
        /// An unreadable file gives a new model.
        /// </summary>
        public static HedgeEnabledModel GetHedgeEnabledModel(string rootPath)
        {
            var filePath = Path.Combine(rootPath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, FileName);
            var model = new HedgeEnabledModel(rootPath);
            try
            {
                if (File.Exists(filePath))
                {
                    JsonConvert.PopulateObject(File.ReadAllText(filePath), model);
                }
            }
            catch (JsonException)
            {
            }
            model.FilePath = filePath;
            return model;
        }
    }
}
