/*
 * Wraps an extension string as an entry usable in both lists; the constructor throws
 * ArgumentException for null, empty or whitespace input.
 */
using System;

namespace IBusinessLogic.Entities.BlackWhiteList
{
    public class Extension : IBlackList, IWhiteList
    {
        public Extension(string extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
            {
                throw new ArgumentException("The provided extension may not be empty");
            }

            Value = extension;
        }

        public string Value { get; private set; }
    }
}
