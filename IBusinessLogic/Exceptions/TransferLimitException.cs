using System;

namespace IBusinessLogic.Exceptions
{
    /// <summary>
    /// A transfer went past what the licence allows.
    /// </summary>
    public class TransferLimitException : Exception
    {
        public TransferLimitException() : base("The transfer limit was reached")
        {
        }
    }
}
