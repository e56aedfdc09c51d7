/*
 * Review field of type "hidden" holding a string. Only its defaultValue goes to JSON, and
 * ResetValue restores that default.
 */
using Newtonsoft.Json;
using Resources.Types;
using Utilities.StringExtensions;

namespace IBusinessLogic.Entities.Review
{
	public class ReviewFieldHidden : ReviewFieldBase
	{
		public ReviewFieldHidden() : base() { Type = "hidden"; }

        [JsonProperty(PropertyName = "defaultValue")]
        public string DefaultValue { get; set; }

		/// <summary>
		/// Not serialized, so after a load the value stays null until SetValue or ResetValue fills
		/// it.
		/// </summary>
		[JsonIgnore]
		public string Value { get; set; }

        public override string ValueToString(string format = null)
        {
            return Value;
        }

		/// <summary>
		/// Indicating if this field doesn't have a value and inputRequired set to true
		/// </summary>
		public override bool InputRequired
		{ 
			get 
			{
                // Needs input when it is constant, or when it has no value and the base rule
                // requires input.
                return Persistent == PersistenceType.constant || (Value == null && base.InputRequired);
			}
		}

        public override IReviewField DeepCopy()
        {
            var field = ((ReviewFieldHidden)base.DeepCopy());
            field.DefaultValue = StringHelper.SafeStringCopy(DefaultValue);
            field.Value = StringHelper.SafeStringCopy(Value);
            return field;
        }

        public override void SetValue(object value)
        {
            // A non-string argument throws on the cast. IsPristine is left as it was.
            Value = (string)value;
        }

        public override void ResetValue()
        {
            Value = DefaultValue;
        }
    }
}
