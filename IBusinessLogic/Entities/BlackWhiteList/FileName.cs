/*
 * Wraps a file name as an entry for both lists; the constructor throws ArgumentException for null,
 * empty or whitespace input.
 */
using System;

namespace IBusinessLogic.Entities.BlackWhiteList
{
    public class FileName : IBlackList, IWhiteList
    {
        public FileName(string filename)
        {
            if (string.IsNullOrWhiteSpace(filename))
            {
                throw new ArgumentException("The provided filename may not be empty");
            }

            Value = filename;
        }

        public string Value { get; private set; }
    }
}
