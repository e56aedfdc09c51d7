/*
 * Black-list entry that keeps the given text unchanged, without trimming asterisks; blank input
 * throws ArgumentException.
 */
using System;

namespace IBusinessLogic.Entities.BlackWhiteList
{
    public class WildCardStart : IBlackList
    {
        public WildCardStart(string wildCard)
        {
            if (string.IsNullOrWhiteSpace(wildCard))
            {
                throw new ArgumentException("The provided wild card may not be empty");
            }

            Value = wildCard;
        }

        public string Value { get; private set; }
    }
}
