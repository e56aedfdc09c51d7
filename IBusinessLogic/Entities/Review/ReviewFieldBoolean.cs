/*
 * A review field holding a yes/no answer that may still be unset (null), with a default applied on
 * reset and change notification only when the value actually changes.
 */
using Newtonsoft.Json;

namespace IBusinessLogic.Entities.Review
{
    public class ReviewFieldBoolean : ReviewFieldBase
    {
        public ReviewFieldBoolean() : base() { Type = "bool"; }

        [JsonProperty(PropertyName = "defaultValue")]
        public bool DefaultValue { get; set; }

        private bool? m_Value;

        [JsonProperty(PropertyName = "value")]
        public bool? Value
        {
            get { return m_Value; }
            set
            {
                if (value != m_Value)
                {
                    m_Value = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public override string ValueToString(string format = null)
        {
            return Value?.ToString();
        }

        /// <summary>
        /// Profile-persisted fields always ask for input. Otherwise, input is needed only while
        /// Value is null and the base rule holds; for example, Value false with Persistent NONE
        /// gives false.
        /// </summary>
        public override bool InputRequired
        {
            get { return Persistent == Resources.Types.PersistenceType.PROFILE || (!Value.HasValue && base.InputRequired); }
        }

        public override IReviewField DeepCopy()
        {
            var result = (ReviewFieldBoolean) base.DeepCopy();
            result.DefaultValue = DefaultValue;
            result.Value = Value;
            return result;
        }

        /// <summary>
        /// Unboxing a null argument throws NullReferenceException, and a non-bool argument throws
        /// InvalidCastException, so this method cannot clear the value back to null.
        /// </summary>
        public override void SetValue(object value)
        {
            Value = (bool) value;
            IsPristine = false;
        }

        public override void ResetValue()
        {
            Value = DefaultValue;
            IsPristine = true;
        }
    }
}
