/*
 * Defines the Json.NET shapes of a preset file. PresetVersion holds only "version", and Preset and
 * Preset_V0 both build on it. Preset lists its review entries as ReviewElement objects, while
 * Preset_V0 lists them as ReviewParameter objects under different JSON names. In both classes, a
 * set of ShouldSerialize methods ties whether name, description, ignoreBundles and the sidecar
 * lists are written to whether either review array is non-null. Several array and object
 * properties are read and written through NoFormattingConverter.
 */
using Newtonsoft.Json;
using System.ComponentModel;
using Utilities.Json;
using Newtonsoft.Json.Converters;
using Resources.Types;

namespace IBusinessLogic.Entities.Preset
{
    /// <summary>
    /// Base type holding only the version, so a file's version can be read through this type alone.
    /// </summary>
    public class PresetVersion
    {
        /// <summary>
        /// DefaultValueHandling.Populate makes a missing "version" read as "0.0". Order -2 sorts it
        /// ahead of properties that set no Order, so it is written first.
        /// </summary>
        [DefaultValue("0.0")]
        [JsonProperty(PropertyName = "version", Order = -2, DefaultValueHandling = DefaultValueHandling.Populate)]
        public virtual string Version { get; set; }
    }
    public class Preset : PresetVersion
    {
        /// <summary>
        /// Kept out of the JSON, so it is never written to or read from the file.
        /// </summary>
        [JsonIgnore]
        public string FileName { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        /// <summary>
        /// Json.NET calls ShouldSerialize{Property} before writing that property. With both review
        /// arrays null, "name" is left out of the output, and any non-null review array brings it
        /// back.
        /// </summary>
        public bool ShouldSerializeName()
        {
            return SourceReviewElements != null || ClipReviewElements != null;
        }

        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }
        /// <summary>
        /// Same gate as ShouldSerializeName: "description" is written only when at least one review
        /// array is non-null.
        /// </summary>
        public bool ShouldSerializeDescription()
        {
            return SourceReviewElements != null || ClipReviewElements != null;
        }

        /// <summary>
        /// A null array is left out of the output rather than written as null.
        /// </summary>
        [JsonProperty(PropertyName = "doNotCopyFiles", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(NoFormattingConverter))]
        public string[] DoNotCopyFiles { get; set; }
        /// <summary>
        /// The JSON key is spelled "copyOnlyfiles" with a lowercase f, and existing files must use
        /// that exact spelling.
        /// </summary>
        [JsonProperty(PropertyName = "copyOnlyfiles", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(NoFormattingConverter))]
        public string[] CopyOnlyfiles { get; set; }

        [JsonProperty(PropertyName = "renamePattern")]
        public string RenamePattern { get; set; }
        [JsonProperty(PropertyName = "folderPattern")]
        public string FolderPattern { get; set; }
        [JsonProperty(PropertyName = "labelPattern")]
        public string LabelPattern { get; set; }

        /// <summary>
        /// The JSON key "dontAllowRepetitionAndTrim" feeds SanatizePatterns. Renaming the property
        /// keeps the key, but changing the key breaks existing files.
        /// </summary>
        [JsonProperty(PropertyName = "dontAllowRepetitionAndTrim")]
        [JsonConverter(typeof(NoFormattingConverter))]
        public string[] SanatizePatterns { get; set; }
        /// <summary>
        /// Stored under "counter"; a null value is omitted on write.
        /// </summary>
        [JsonProperty(PropertyName = "counter", NullValueHandling = NullValueHandling.Ignore)]
        public string SourceCounter { get; set; }

        /// <summary>
        /// Plain bool, so it reads as false when the key is missing and is always written.
        /// </summary>
        [JsonProperty(PropertyName = "flattenFolders")]
        public bool FlattenFolders { get; set; }

        [JsonProperty(PropertyName = "ignoreEmptyFolders")]
        public bool IgnoreEmptyFolders { get; set; }

        /// <summary>
        /// Declared as object, so the shape it takes after reading is left to
        /// NoFormattingConverter. It is written only when a review array is non-null.
        /// </summary>
        [JsonProperty(PropertyName = "ignoreBundles")]
        [JsonConverter(typeof(NoFormattingConverter))]
        public object IgnoreBundles { get; set; }
        public bool ShouldSerializeIgnoreBundles()
        {
            return SourceReviewElements != null || ClipReviewElements != null;
        }

        [JsonProperty(PropertyName = "iconikSidecarElements")]
        [JsonConverter(typeof(NoFormattingConverter))]
        public string[] IconikSidecarElements { get; set; }
        /// <summary>
        /// Each of the three sidecar lists is written only when SourceReviewElements or
        /// ClipReviewElements is non-null.
        /// </summary>
        public bool ShouldSerializeIconikSidecarElements()
        {
            return SourceReviewElements != null || ClipReviewElements != null;
        }

        [JsonProperty(PropertyName = "iconikSidecarExtensions")]
        [JsonConverter(typeof(NoFormattingConverter))]
        public string[] IconikSidecarExtensions { get; set; }
        public bool ShouldSerializeIconikSidecarExtensions()
        {
            return SourceReviewElements != null || ClipReviewElements != null;
        }

        [JsonProperty(PropertyName = "iconikSidecarDestinations")]
        [JsonConverter(typeof(NoFormattingConverter))]
        public string[] IconikSidecarDestinations { get; set; }
        public bool ShouldSerializeIconikSidecarDestinations()
        {
            return SourceReviewElements != null || ClipReviewElements != null;
        }

        /// <summary>
        /// Null review arrays are omitted on write. Whether they are null also decides, through the
        /// ShouldSerialize methods above, whether the gated properties are written.
        /// </summary>
        [JsonProperty(PropertyName = "sourceReviewElements", NullValueHandling = NullValueHandling.Ignore)]
        public ReviewElement[] SourceReviewElements { get; set; }

        [JsonProperty(PropertyName = "clipReviewElements", NullValueHandling = NullValueHandling.Ignore)]
        public ReviewElement[] ClipReviewElements { get; set; }
    }

    /// <summary>
    /// One review entry in a Preset. Type and Persistency are nullable enums written by name
    /// through StringEnumConverter, so a missing key stays null instead of taking the enum's first
    /// value.
    /// </summary>
    public class ReviewElement
    {
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "defaultValue")]
        public string DefaultValue { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty(PropertyName = "type")]
        public ReviewElementType? Type { get; set; }
        /// <summary>
        /// Each option is a name/value pair. Null options and null autoIncrement are omitted on
        /// write.
        /// </summary>
        [JsonProperty(PropertyName = "options", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(NoFormattingConverter))]
        public ReviewOption[] Options { get; set; }
        [JsonProperty(PropertyName = "autoIncrement", NullValueHandling = NullValueHandling.Ignore)]
        public bool? AutoIncrement { get; set; }
        [JsonProperty(PropertyName = "value", NullValueHandling = NullValueHandling.Ignore)]
        public string Value { get; set; }
        [JsonProperty(PropertyName = "persistency", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public Resources.Types.PersistenceType? Persistency { get; set; }
    }

    /// <summary>
    /// A single name/value choice within a ReviewElement.
    /// </summary>
    public class ReviewOption
    {
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "value")]
        public string Value { get; set; }
    }

    /// <summary>
    /// Second preset shape, with review parameters in place of review elements. It has no
    /// "dontAllowRepetitionAndTrim" key and a single "iconikSidecarParameterNames" list instead of
    /// three sidecar lists. Its ShouldSerialize methods gate on SourceReviewParameters and
    /// ClipReviewParameters.
    /// </summary>
    public class Preset_V0 : PresetVersion
    {
        [JsonIgnore]
        public string FileName { get; set; }

        [JsonProperty(PropertyName = "name")]        
        public string Name { get; set; }
        /// <summary>
        /// Writes "name" only when either review parameter array is non-null.
        /// </summary>
        public bool ShouldSerializeName()
        {
            return SourceReviewParameters != null || ClipReviewParameters != null;
        }

        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }
        public bool ShouldSerializeDescription()
        {
            return SourceReviewParameters != null || ClipReviewParameters != null;
        }

        [JsonProperty(PropertyName = "doNotCopyFiles", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(NoFormattingConverter))]
        public string[] DoNotCopyFiles { get; set; }
        [JsonProperty(PropertyName = "copyOnlyfiles", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(NoFormattingConverter))]
        public string[] CopyOnlyfiles { get; set; }

        [JsonProperty(PropertyName = "renamePattern")]
        public string RenamePattern { get; set; }
        [JsonProperty(PropertyName = "folderPattern")]
        public string FolderPattern { get; set; }
        [JsonProperty(PropertyName = "labelPattern")]
        public string LabelPattern { get; set; }

        [JsonProperty(PropertyName = "counter", NullValueHandling = NullValueHandling.Ignore)]
        public string SourceCounter { get; set; }

        [JsonProperty(PropertyName = "flattenFolders")]
        public bool FlattenFolders { get; set; }

        [JsonProperty(PropertyName = "ignoreEmptyFolders")]
        public bool IgnoreEmptyFolders { get; set; }

        [JsonProperty(PropertyName = "ignoreBundles")]
        [JsonConverter(typeof(NoFormattingConverter))]
        public object IgnoreBundles { get; set; }
        public bool ShouldSerializeIgnoreBundles()
        {
            return SourceReviewParameters != null || ClipReviewParameters != null;
        }

        /// <summary>
        /// Written only when a review parameter array is non-null, like ignoreBundles.
        /// </summary>
        [JsonProperty(PropertyName = "iconikSidecarParameterNames")]
        [JsonConverter(typeof(NoFormattingConverter))]
        public string[] IconikSidecarParameterNames { get; set; }
        public bool ShouldSerializeIconikSidecarParameterNames()
        {
            return SourceReviewParameters != null || ClipReviewParameters != null;
        }

        [JsonProperty(PropertyName = "sourceReviewParameters", NullValueHandling = NullValueHandling.Ignore)]
        public ReviewParameter[] SourceReviewParameters { get; set; }

        [JsonProperty(PropertyName = "clipReviewParameters", NullValueHandling = NullValueHandling.Ignore)]
        public ReviewParameter[] ClipReviewParameters { get; set; }
    }

    /// <summary>
    /// The parameter form of ReviewElement, using the keys "parameterName", "parameterType",
    /// "optionLabels" and "persistenceType". Its options are bare label strings rather than
    /// name/value pairs.
    /// </summary>
    public class ReviewParameter
    {
        [JsonProperty(PropertyName = "parameterName")]
        public string ParameterName { get; set; }
        [JsonProperty(PropertyName = "defaultValue")]
        public string DefaultValue { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty(PropertyName = "parameterType")]
        public ReviewElementType? ParameterType { get; set; }
        [JsonProperty(PropertyName = "optionLabels", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(NoFormattingConverter))]
        public string[] OptionLabels { get; set; }
        [JsonProperty(PropertyName = "autoIncrement", NullValueHandling = NullValueHandling.Ignore)]
        public bool? AutoIncrement { get; set; }
        [JsonProperty(PropertyName = "value", NullValueHandling = NullValueHandling.Ignore)]
        public string Value { get; set; }
        /// <summary>
        /// The enum is written by name; a null value is omitted on write.
        /// </summary>
        [JsonProperty(PropertyName = "persistenceType", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public Resources.Types.PersistenceType? PersistenceType { get; set; }
    }
}
