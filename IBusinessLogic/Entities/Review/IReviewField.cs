/*
 * A review field with a header, flags, persistence and a variable; it can be compared, copied
 * deeply, set from any object, reset, and formatted as text.
 */
using Resources.Types;
using System;
using System.ComponentModel;

namespace IBusinessLogic.Entities.Review
{
    public interface IReviewField : INotifyPropertyChanged, IComparable
    {
        string Header { get; set; }
        bool Mandatory { get; set; }
        bool Editable { get; set; }
        PersistenceType Persistent { get; set; }
        bool InputRequired { get; }
        string Variable { get; set; }
        bool IsPristine { get; }

        string ValueToString(string format = null);
        IReviewField DeepCopy();
        void SetValue(object value);
        void ResetValue();
    }
}
