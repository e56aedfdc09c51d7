/*
 * A review field that holds a whole number as text, so leading zeros survive. The Value setter
 * stores only null, empty or numeric text. Increment adds to the number while keeping its digit
 * width, and ResetValue writes DefaultValue directly.
 */
using Resources.Types;
using Newtonsoft.Json;
using Utilities.Numbers;
using static Utilities.StringExtensions.StringHelper;

namespace IBusinessLogic.Entities.Review
{
    public class ReviewFieldInteger : ReviewFieldBase
    {
        public ReviewFieldInteger() : base() { Type = "int"; }

        [JsonProperty(PropertyName = "autoIncrement")]
        public bool AutoIncrement { get; set; }

        [JsonProperty("defaultValue")]
        public string DefaultValue { get; set; }

        private string m_Value;

        [JsonProperty(PropertyName = "value")]
        public string Value
        {
            get { return m_Value; }
            set
            {
                // A rejected non-numeric value leaves m_Value unchanged but still raises
                // PropertyChanged, so listeners re-read the old value.
                if (value != m_Value)
                {
                    if (string.IsNullOrEmpty(value) || NumbersHelper.IsNumeric(value))
                    {
                        m_Value = value;
                    }
                    NotifyPropertyChanged();
                }
            }
        }

        public override string ValueToString(string format = null)
        {
            return Value;
        }

        /// <summary>
        /// Does nothing when Value is null or empty. The result is padded to at least the old
        /// length: "007" plus 1 gives "008", and "999" plus 1 gives "1000". An int overflow falls
        /// back to DefaultValue.
        /// </summary>
        public void Increment(int addition = 1)
        {
            if (!string.IsNullOrEmpty(Value))
            {
                try
                {
                    var number = System.Convert.ToInt32(Value) + addition;
                    Value = number.ToString("D" + Value.Length);
                }
                catch (System.OverflowException)
                {
                    Value = DefaultValue;
                }
            }
        }

        public override bool InputRequired
        {
            // Only null counts as missing here; an empty string is treated as given.
            get { return Persistent == PersistenceType.PROFILE || (Value == null && base.InputRequired); }
        }

        public override IReviewField DeepCopy()
        {
            var result = (ReviewFieldInteger) base.DeepCopy();
            result.DefaultValue = SafeStringCopy(DefaultValue);
            result.Value = SafeStringCopy(Value);
            return result;
        }

        public override void SetValue(object value)
        {
            // A null argument is stored, and a non-string argument throws InvalidCastException.
            // IsPristine turns false even when the setter rejects the text.
            Value = (string) value;
            IsPristine = false;
        }

        public override void ResetValue()
        {
            // Bypasses the numeric check.
            m_Value = DefaultValue;
            NotifyPropertyChanged("Value");
            IsPristine = true;
        }
    }
}
