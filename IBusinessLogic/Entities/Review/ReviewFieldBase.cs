/*
 * Base for review fields that are read from and written to JSON. It holds the shared settings
 * (header, mandatory and editable flags, persistence) and leaves value storage to subclasses
 * through SetValue, ResetValue and ValueToString. Subclasses raise PropertyChanged through
 * NotifyPropertyChanged when their value changes, and use IsPristine to mark whether the value
 * came from SetValue or from a reset. CompareTo sorts fields by Header.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Resources.Types;
using static Utilities.StringExtensions.StringHelper;

namespace IBusinessLogic.Entities.Review
{
    public abstract class ReviewFieldBase : IReviewField, INotifyPropertyChanged, IComparable
    {
        #region Properties

        /// <summary>
        /// Each subclass constructor sets this; the shown ones use "bool" and "int".
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        protected string Type;

        [JsonProperty(PropertyName = "header")]
        public string Header { get; set; }

        [JsonProperty(PropertyName = "mandatory")]
        public bool Mandatory { get; set; }

        [JsonProperty(PropertyName = "editable")]
        public bool Editable { get; set; }

        [JsonProperty(PropertyName = "persistent")]
        public PersistenceType Persistent { get; set; }

        [JsonIgnore]
        public string Variable { get; set; }

        [JsonIgnore]
        public bool IsPristine { get; protected set; }

        /// <summary>
        /// True only when the field is both mandatory and editable, which holds for a new field
        /// because the constructor sets both flags.
        /// </summary>
        public virtual bool InputRequired
        {
            get { return Mandatory && Editable; }
        }
        #endregion // Properties

        public abstract string ValueToString(string format = null);


        #region Methods / Interfaces

        public abstract void SetValue(object value);

        public abstract void ResetValue();

        #endregion // Methods / Interfaces


        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no argument, the caller's member name is filled in, so a property setter reports
        /// its own name.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public ReviewFieldBase()
        {
            Editable = true;
            Mandatory = true;
            Persistent = PersistenceType.NONE;
            IsPristine = true;
        }

        public virtual IReviewField DeepCopy()
        {
            // Copies every field before the strings are replaced; the copy starts without the
            // original's PropertyChanged handlers.
            var result = (ReviewFieldBase)MemberwiseClone();
            result.PropertyChanged = null;
            result.Header = SafeStringCopy(Header);
            result.Variable = SafeStringCopy(Variable);
            return result;
        }

        /// <summary>
        /// Compares headers using the current culture's string rules. A null obj, or one that is
        /// not a ReviewFieldBase, throws ArgumentException, and a null Header on this field throws
        /// NullReferenceException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (!(obj is ReviewFieldBase otherField))
            {
                throw new ArgumentException();
            }

            return Header.CompareTo(otherField.Header);
        }
    }
}
