/*
 * Converts FilterRuleComparisonType and FilterRuleOperator values to and from their Description
 * text in JSON. When writing, it falls back to the member name for an enum member that has no
 * DescriptionAttribute.
 */
using System;
using System.Reflection;
using System.ComponentModel;
using Resources.Types;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using Utilities.Enums;

namespace IBusinessLogic.Entities.Filter
{
    /// <summary>
    /// This class is used to serialize and deserialize enum values.
    /// </summary>
    public class EnumToEnumDescriptionConverter : StringEnumConverter
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var text = reader.Value as string;
            // Matching uses only the description text and ignores case. Comparison types are
            // checked before operators, so a description shared by both enums resolves to the
            // comparison type.
            foreach (var name in Enum.GetNames(typeof(FilterRuleComparisonType)))
            {
                var ftype = (FilterRuleComparisonType)Enum.Parse(typeof(FilterRuleComparisonType), name);
                if (ftype.GetEnumDescription().Equals(text, StringComparison.InvariantCultureIgnoreCase))
                {
                    return ftype;
                }
            }

            foreach (var name in Enum.GetNames(typeof(FilterRuleOperator)))
            {
                var ftype = (FilterRuleOperator)Enum.Parse(typeof(FilterRuleOperator), name);
                if (ftype.GetEnumDescription().Equals(text, StringComparison.InvariantCultureIgnoreCase))
                {
                    return ftype;
                }
            }

            // Text that matches no description yields null, and so does a token that is not a
            // string.
            return null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            Type t = value.GetType();
            if (!t.IsEnum)
            {
                throw new InvalidOperationException("Only type Enum is supported");
            }
            // Looks for the public field whose name equals the value's name. A combined or
            // undefined value, such as a plain number, matches no field and reaches the exception
            // below.
            FieldInfo[] fields = t.GetFields();
            foreach (FieldInfo field in fields)
            {
                if (field.Name == value.ToString())
                {
                    DescriptionAttribute descr = Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;
                    writer.WriteValue(descr != null ? descr.Description : field.Name);
                    return;
                }
            }
            throw new ArgumentException("Enum not found");
        }
    }
}
