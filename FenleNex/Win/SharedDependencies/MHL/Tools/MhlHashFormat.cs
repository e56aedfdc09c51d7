using Resources.Types;

namespace FenleNex.Win.SharedDependencies.MHL.Tools
{
    /// <summary>
    /// The ASC MHL element names of the hash formats.
    /// </summary>
    public static class MhlHashFormat
    {
        public const string Md5 = "md5";
        public const string Sha1 = "sha1";
        public const string C4 = "c4";
        public const string Xxh64 = "xxh64";
        public const string Xxh3 = "xxh3";
        public const string Xxh128 = "xxh128";

        public static readonly string[] All = { Md5, Sha1, C4, Xxh64, Xxh3, Xxh128 };

        /// <summary>
        /// The format a hash type is written as; null for NONE.
        /// </summary>
        public static string FromHashType(HashTypeEnum hashType)
        {
            switch (hashType)
            {
                case HashTypeEnum.XXHASH:
                    return Xxh64;
                default:
                    return null;
            }
        }
    }
}
