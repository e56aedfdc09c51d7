/*
 * Review field of type "datetime" holding a nullable DateTime, with change notification through
 * NotifyPropertyChanged. ValueToString renders a whole date, a time of day, or a single part
 * chosen by a placeholder token. SetValue takes a reference date together with the new value and,
 * from whether their calendar days match, sets Persistent and IsPristine. InputRequired, DeepCopy
 * and ResetValue override ReviewFieldBase.
 */
using System;
using Newtonsoft.Json;
using Resources.Types;

namespace IBusinessLogic.Entities.Review
{
	public class ReviewFieldDateTime : ReviewFieldBase
	{
		/// <summary>
		/// "datetime" is the type string that ReviewCollectionFieldsConverter matches to create
		/// this class.
		/// </summary>
		public ReviewFieldDateTime() : base() { Type = "datetime"; }

        /// <summary>
        /// Kept out of the JSON. ReviewCollectionToDictionary reads DateEnabled and TimeEnabled to
        /// decide whether to add "Date" and "Time" entries.
        /// </summary>
        [JsonIgnore]
        public bool DateEnabled { get; set; }
        
        [JsonIgnore]
        public bool TimeEnabled { get; set; }

        [JsonProperty(PropertyName = "defaultValue")]
        public DateTime? DefaultValue { get; set; }

        private DateTime? m_Value;
        [JsonProperty(PropertyName = "value")]
        public DateTime? Value
        {
            get
            {
                return m_Value;
            }
            set
            {
                if (value != m_Value)
                {
                    // A year of 999 or less is dropped without error: the old value stays and no
                    // change is raised. For example, year 999 is ignored and year 1000 is kept.
                    if (value.HasValue && value.Value.Year <= 999)
                    {
                        return;
                    }
                    m_Value = value;
                    NotifyPropertyChanged("Value");
                }
            }
        }

        public override string ValueToString(string format = null)
        {
            // A field with no value formats to null whatever the format.
            if (!Value.HasValue) return null;

            switch (format)
            {
                case "{YYYY}": return Value.Value.Year.ToString("D4");
                // Two-digit year: 2005 % 100 = 5, which "D2" pads to "05".
                case "{YY}": return (Value.Value.Year % 100).ToString("D2");
                case "{MM}": return Value.Value.Month.ToString("D2");
                case "{DD}": return Value.Value.Day.ToString("D2");
                case "{HH}": return Value.Value.Hour.ToString("D2");
                case "{mm}": return Value.Value.Minute.ToString("D2");
                case "{ss}": return Value.Value.Second.ToString("D2");
                case "time": return
                        Value.Value.Hour.ToString("D2") + ":" +
                        Value.Value.Minute.ToString("D2") + ":" +
                        Value.Value.Second.ToString("D2");
                // Any other format, including null and the "date" passed by
                // ReviewCollectionToDictionary, gives year-month-day with four, two and two
                // digits.
                default: return
                        Value.Value.Year.ToString("D4") + "-" +
                        Value.Value.Month.ToString("D2") + "-" +
                        Value.Value.Day.ToString("D2");
            }
        }

		/// <summary>
		/// Indicating if this field doesn't have a value and inputRequired set to true
		/// </summary>
		public override bool InputRequired
		{
			get
			{
				// A constant-persistence field counts as needing input whether or not it has a
				// value.
				if (Persistent == PersistenceType.constant) return true;
				return Value == null && base.InputRequired;
			}
		}

        /// <summary>
        /// A deep copy of this object
        /// </summary>
        /// <returns>A new object</returns>
        /// <remarks>
        /// Relevant for derived classes. They need to override and call base.DeepCopy() method first and then
        /// maintain additional values.
        /// </remarks>
        public override IReviewField DeepCopy()
        {
            // The base copy comes first; then the date values are set on it, and Value goes
            // through its setter and so raises a change on the copy.
            var field = ((ReviewFieldDateTime)base.DeepCopy());
            field.DefaultValue = DefaultValue;
            field.Value = Value;
            return field;
        }

        public override void SetValue(object value)
        {
            // Expects a Tuple of CustomDateTime and nullable DateTime. Any other argument makes
            // the "as" cast give null, and the next line throws.
            var referenceAndValue = value as Tuple<IBusinessLogic.Entities.Node.CustomDateTime, DateTime?>;
            Value = referenceAndValue.Item2;
            if (referenceAndValue.Item2 != null)
            {
                // Only day, month and year are compared, so a change of time alone keeps the field
                // constant and pristine. A different day makes it user-persistent and not
                // pristine.
                if ((referenceAndValue.Item1.Day != referenceAndValue.Item2.Value.Day) || (referenceAndValue.Item1.Month != referenceAndValue.Item2.Value.Month) || (referenceAndValue.Item1.Year != referenceAndValue.Item2.Value.Year))
                {
                    Persistent = PersistenceType.user;
                    IsPristine = false;
                }
                else
                {
                    Persistent = PersistenceType.constant;
                    IsPristine = true;
                }
            }
            else
            {
                // Clearing the value also puts the field back to constant and pristine.
                Persistent = PersistenceType.constant;
                IsPristine = true;
            }
        }

        public override void ResetValue()
        {
            // Clears to null, not to DefaultValue, unlike the string and hidden fields.
            Value = null;
            IsPristine = true;
        }
	}
}
