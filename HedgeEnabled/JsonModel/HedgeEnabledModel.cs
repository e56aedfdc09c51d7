using System.IO;
using Newtonsoft.Json;

namespace HedgeEnabled.JsonModel
{
    /// <summary>
    /// What a storage remembers of itself: whether it is an automatic destination and the folder
    /// chosen on it. A drive's model lives in a JSON file at its root and is written back whenever
    /// a value changes; a model without a file (a bucket's) is kept in memory only.
    /// </summary>
    public class HedgeEnabledModel
    {
        private bool m_AutoDestinationEnabled;
        private string m_SelectedPath;

        [JsonIgnore]
        public string Name { get; }

        [JsonIgnore]
        public string FilePath { get; set; }

        [JsonProperty(PropertyName = "autoDestinationEnabled")]
        public bool AutoDestinationEnabled
        {
            get => m_AutoDestinationEnabled;
            set
            {
                m_AutoDestinationEnabled = value;
                Save();
            }
        }

        [JsonProperty(PropertyName = "selectedPath")]
        public string SelectedPath
        {
            get => m_SelectedPath;
            set
            {
                m_SelectedPath = value;
                Save();
            }
        }

        public HedgeEnabledModel(string name)
        {
            Name = name;
        }

        private void Save()
        {
            if (FilePath != null)
            {
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(this));
            }
        }
    }
}
