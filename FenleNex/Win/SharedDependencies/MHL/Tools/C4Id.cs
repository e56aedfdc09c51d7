using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace FenleNex.Win.SharedDependencies.MHL.Tools
{
    /// <summary>
    /// The C4 id (SMPTE ST 2114) of some data: "c4" and the SHA-512 digest in base58, padded to 90
    /// characters. ASC MHL uses it for the manifests listed in the chain file.
    /// </summary>
    public static class C4Id
    {
        private const string Charset = "123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz";
        private const int Length = 90;

        public static string Compute(byte[] data)
        {
            using (var sha512 = SHA512.Create())
            {
                return Encode(sha512.ComputeHash(data));
            }
        }

        private static string Encode(byte[] digest)
        {
            // The digest is read as one unsigned big-endian number; BigInteger wants little-endian
            // bytes with a zero byte on top to stay positive.
            var littleEndian = new byte[digest.Length + 1];
            for (var i = 0; i < digest.Length; i++)
            {
                littleEndian[i] = digest[digest.Length - 1 - i];
            }

            var value = new BigInteger(littleEndian);
            var digits = new StringBuilder();
            while (value > 0)
            {
                digits.Insert(0, Charset[(int)(value % 58)]);
                value /= 58;
            }

            // '1' is the zero digit, so leading zeros are padding.
            return "c4" + digits.ToString().PadLeft(Length - 2, '1');
        }
    }
}
