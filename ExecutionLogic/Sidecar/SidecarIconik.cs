using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ExecutionLogic.Sidecar
{
    /// <summary>
    /// The Iconik metadata sidecar of one clip: each parameter becomes a metadata field with one
    /// value.
    /// </summary>
    public class SidecarIconik
    {
        private readonly Dictionary<string, string> m_Parameters;

        public SidecarIconik(Dictionary<string, string> parameters)
        {
            m_Parameters = parameters;
        }

        /// <summary>
        /// E.g. {"Camera": "A"} gives
        /// {"metadata_values": {"Camera": {"field_values": [{"value": "A"}]}}}.
        /// </summary>
        public override string ToString()
        {
            var metadataValues = new JObject();
            foreach (var parameter in m_Parameters)
            {
                metadataValues[parameter.Key] = new JObject
                {
                    ["field_values"] = new JArray(new JObject { ["value"] = parameter.Value })
                };
            }

            return new JObject { ["metadata_values"] = metadataValues }.ToString(Formatting.Indented);
        }
    }
}
