using System.Linq;

namespace Utilities.Formatting
{
    /// <summary>
    /// Removes or replaces the characters that Windows does not allow in file and folder names.
    /// Folder variants keep the backslash, which separates folders in a pattern.
    /// </summary>
    public static class CharacterFormatting
    {
        private const string ForbiddenFolderCharactersExceptWildCard = "<>:\"/|";
        private const string ForbiddenFolderCharacters = ForbiddenFolderCharactersExceptWildCard + "?*";
        private const string ForbiddenFileCharacters = ForbiddenFolderCharacters + "\\";

        public static string RemoveForbiddenFolderCharactersExceptWildCard(string value, bool trim)
        {
            return Replace(value, ForbiddenFolderCharactersExceptWildCard, string.Empty, trim);
        }

        public static string RemoveForbiddenFileCharacters(this string value, bool trim)
        {
            return Replace(value, ForbiddenFileCharacters, string.Empty, trim);
        }

        public static string ReplaceForbiddenFileCharacters(this string value, string replacement, bool trim)
        {
            return Replace(value, ForbiddenFileCharacters, replacement, trim);
        }

        public static string ReplaceForbiddenFolderCharacters(this string value, string replacement, bool trim)
        {
            return Replace(value, ForbiddenFolderCharacters, replacement, trim);
        }

        /// <summary>
        /// Control characters are forbidden too; with trim, white space at both ends goes as well.
        /// </summary>
        private static string Replace(string value, string forbidden, string replacement, bool trim)
        {
            if (value == null)
            {
                return null;
            }

            var result = string.Concat(value.Select(c => forbidden.IndexOf(c) >= 0 || char.IsControl(c) ? replacement : c.ToString()));
            return trim ? result.Trim() : result;
        }
    }
}
