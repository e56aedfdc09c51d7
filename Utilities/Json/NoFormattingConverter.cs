/*
 * A Json.NET converter that serializes its value without indentation and writes that text as raw
 * JSON, so the value stays on one line; reading hands the value back to the serializer unchanged.
 */
using System;
using Newtonsoft.Json;

namespace Utilities.Json
{
    /// <summary>
    /// Writes the property's value on one line inside an indented document.
    /// </summary>
    public class NoFormattingConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return true;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return serializer.Deserialize(reader, objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // JsonConvert.SerializeObject builds its own serializer from the global defaults, so
            // the passed serializer's settings and converters are not used for this value.
            writer.WriteRawValue(JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.None));
        }
    }
}
