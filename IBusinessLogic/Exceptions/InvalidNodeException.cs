using System;

namespace IBusinessLogic.Exceptions
{
    /// <summary>
    /// A path or storage that cannot be used where it was put, with the reason and what it was.
    /// </summary>
    public class InvalidNodeException : Exception
    {
        public InvalidReasonType Reason { get; }
        public string Name { get; }

        public InvalidNodeException(InvalidReasonType reason, string name) : base($"{reason}: {name}")
        {
            Reason = reason;
            Name = name;
        }
    }
}
