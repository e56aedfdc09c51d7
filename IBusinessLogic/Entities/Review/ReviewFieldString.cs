/*
 * Review field of type "string". Value and Editing raise change notifications only when the value
 * really changes. SetValue marks the field as edited, and ResetValue puts it back to its default
 * and pristine state.
 */
using System.Windows.Controls;
using System.Windows;
using System.ComponentModel;
using Newtonsoft.Json;
using Resources.Types;
using Utilities.StringExtensions;

namespace IBusinessLogic.Entities.Review
{
	public class ReviewFieldString : ReviewFieldBase
	{
		public ReviewFieldString() : base() { Type = "string"; }

        [JsonProperty(PropertyName = "defaultValue")]
        public string DefaultValue { get; set; }

        /// <summary>
        /// UI state that is kept out of the JSON.
        /// </summary>
        [JsonIgnore]
        public bool Editing
        {
            get
            {
                return m_Editing;
            }
            set
            {
                if (value != m_Editing)
                {
                    m_Editing = value;
                    NotifyPropertyChanged("Editing");
                }
            }
        }

        private bool m_Editing = false;

        private string m_Value;
        [JsonProperty(PropertyName = "value")]
        public string Value
        {
            get
            {
                return m_Value;
            }
            set
            {
                // Assigning the same string again raises no notification.
                if (value != m_Value)
                {
                    m_Value = value;
                    NotifyPropertyChanged("Value");
                }
            }
        }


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
            var field = ((ReviewFieldString)base.DeepCopy());
            field.DefaultValue = StringHelper.SafeStringCopy(DefaultValue);
            field.Value = StringHelper.SafeStringCopy(Value);
            return field;
        }

        public override void SetValue(object value)
        {
            Value = (string)value;
            // Any value set through SetValue, even the default, marks the field as no longer
            // pristine.
            IsPristine = false;
        }

        public override void ResetValue()
        {
            // Restores DefaultValue, which may be null, and marks the field pristine again.
            Value = DefaultValue;
            IsPristine = true;
        }
	}
}
