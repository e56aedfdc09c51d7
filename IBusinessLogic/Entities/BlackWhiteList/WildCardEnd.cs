/*
 * Black-list entry whose stored Value has its leading asterisks removed, so "*.tmp" becomes
 * ".tmp"; blank input throws ArgumentException.
 */
using System;

namespace IBusinessLogic.Entities.BlackWhiteList
{
    public class WildCardEnd : IBlackList
    {
        public WildCardEnd(string wildCard)
        {
            if (string.IsNullOrWhiteSpace(wildCard))
            {
                throw new ArgumentException("The provided wild card may not be empty");
            }

            Value = wildCard.TrimStart('*');
        }

        public string Value { get; private set; }
    }
}
