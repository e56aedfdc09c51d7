using System;
using System.Linq;
using System.Security.Cryptography;

namespace Utilities.Guids
{
    public static class GuidHelper
    {
        /// <summary>
        /// One identifier for an ordered pair: the same two identifiers always give the same
        /// result, and swapping them gives another.
        /// </summary>
        public static Guid CombineGuids(Guid first, Guid second)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(first.ToByteArray().Concat(second.ToByteArray()).ToArray()));
            }
        }
    }
}
