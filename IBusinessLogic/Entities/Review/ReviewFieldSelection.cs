/*
 * Holds a single text choice for a review field, together with a default and a map of options, and
 * follows the base field's rules for copying and for requiring input. Setting Value raises
 * PropertyChanged only when the text changes. SetValue marks the field as edited, and ResetValue
 * restores DefaultValue and marks the field pristine again.
 */
using System.Collections.Generic;
using Resources.Types;
using Newtonsoft.Json;
using static Utilities.StringExtensions.StringHelper;

namespace IBusinessLogic.Entities.Review
{
    public class ReviewFieldSelection : ReviewFieldBase
    {
        /// <summary>
        /// The base field writes this tag to JSON as "type".
        /// </summary>
        public ReviewFieldSelection() : base() { Type = "selection"; }

        [JsonProperty(PropertyName = "defaultValue")]
        public string DefaultValue { get; set; }

        [JsonProperty(PropertyName = "options")]
        public Dictionary<string, string> Options { get; set; }

        private string m_Value;

        [JsonProperty(PropertyName = "value")]
        public string Value
        {
            get { return m_Value; }
            set
            {
                // Uses ordinal string equality, so setting the same text again raises nothing.
                if (value != m_Value)
                {
                    m_Value = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public override string ValueToString(string format = null)
        {
            return Value;
        }

        public override bool InputRequired
        {
            // Only null counts as missing. A value need not be one of the Options.
            get { return Persistent == PersistenceType.PROFILE || (Value == null && base.InputRequired); }
        }

        public override IReviewField DeepCopy()
        {
            var result = (ReviewFieldSelection) base.DeepCopy();
            result.DefaultValue = DefaultValue;
            // Goes through the setter, but base.DeepCopy has already cleared the copy's handlers,
            // so no one is notified.
            result.Value = Value;

            // Options are rebuilt so the copy can change them alone; null Options stay null.
            if (Options != null)
            {
                result.Options = new Dictionary<string, string>();
                foreach (var entry in Options)
                {
                    result.Options.Add(SafeStringCopy(entry.Key), SafeStringCopy(entry.Value));
                }
            }

            return result;
        }

        public override void SetValue(object value)
        {
            // Non-string input throws InvalidCastException.
            Value = (string)value;
            IsPristine = false;
        }

        public override void ResetValue()
        {
            // A null DefaultValue makes Value null, so InputRequired is true again whenever the
            // base rule holds.
            Value = DefaultValue;
            IsPristine = true;
        }
    }
}
