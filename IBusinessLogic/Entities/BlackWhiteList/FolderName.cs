/*
 * Wraps a folder name as a black-list entry only; the constructor throws ArgumentException for
 * null, empty or whitespace input.
 */
using System;

namespace IBusinessLogic.Entities.BlackWhiteList
{
    public class FolderName : IBlackList
    {
        public FolderName(string foldername)
        {
            if (string.IsNullOrWhiteSpace(foldername))
            {
                throw new ArgumentException("The provided foldername may not be empty");
            }

            Value = foldername;
        }

        public string Value { get; private set; }
    }
}
