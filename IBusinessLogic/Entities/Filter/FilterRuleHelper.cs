/*
 * Extension methods that evaluate, normalize and convert file-extension filter rules. They convert
 * between rule arrays, a "; "-separated extensions string, a FileFilterType and JSON.
 * ToFilterRules builds a single FilterRuleExtension and runs ValidateFilterRule on it to normalize
 * its extensions in place. JsonToFilterRules parses a JSON array and builds only the entries whose
 * filterRule is "extension". The string, array and FileFilterType conversions read only the first
 * FilterRuleExtension in an array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BrateNix;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utilities.Formatting;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;
using Resources.Types;

namespace IBusinessLogic.Entities.Filter
{
    public static class FilterRuleHelper
    {
        private static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Discriminator value in the JSON "filterRule" property, compared without regard to case
        /// in ToRules.
        /// </summary>
        public const string EXTENSION = "extension";

        /// <summary>
        /// Null entries and rules that return null are skipped. Any true result returns true at
        /// once. Otherwise the last non-null result, false, is returned. If no rule gives a result,
        /// including for an empty array, the answer is true. Examples: [false, true] gives true,
        /// [false, null] gives false, [] gives true.
        /// </summary>
        public static bool Pass(this IFilterRule[] filterRules, IFileSystemInformation fileSystemInformation)
        {
            var pass = (bool?)null;
            foreach (var fr in filterRules)
            {
                var passes = fr?.Passes(fileSystemInformation);
                if (passes != null)
                {
                    pass = passes.Value;
                    if (pass.Value)
                    {
                        break;
                    }
                }
            }
            return pass ?? true;
        }

        /// <summary>
        /// Walks every array entry and its chain of LinkedFilterRule. In each extension rule it
        /// rewrites the extensions in place: lowercase, forbidden characters removed, cut to the
        /// text from the last dot, and a leading dot added. Example: "Photo.JPG" becomes
        /// "photo.jpg", then ".jpg". "mov" becomes ".mov". Lowercasing alone does not count as an
        /// update in the returned flag.
        /// </summary>
        public static bool ValidateFilterRule(IFilterRule[] filterRules)
        {
            var ruleUpdated = false;
            for (var i = 0; i < filterRules.Length; i++)
            {
                for (IFilterRule fr = filterRules[i]; fr != null; fr = fr.LinkedFilterRule)
                {
                    if (fr is FilterRuleExtension)
                    {
                        var extensionFilterRule = fr as FilterRuleExtension;
                        for (var ext = 0; ext < extensionFilterRule.Extensions.Length; ext++)
                        {
                            extensionFilterRule.Extensions[ext] = extensionFilterRule.Extensions[ext].ToLowerInvariant();
                            if (!extensionFilterRule.Extensions[ext].Equals(extensionFilterRule.Extensions[ext].RemoveForbiddenFileCharacters(true)))
                            {
                                extensionFilterRule.Extensions[ext] = extensionFilterRule.Extensions[ext].RemoveForbiddenFileCharacters(true);
                                ruleUpdated = true;
                            }
                            // Only a dot after the first character triggers the cut, so ".jpg"
                            // stays as it is and "a.b.c" becomes ".c".
                            if (extensionFilterRule.Extensions[ext].LastIndexOf('.') > 0)
                            {
                                extensionFilterRule.Extensions[ext] = extensionFilterRule.Extensions[ext].Substring(extensionFilterRule.Extensions[ext].LastIndexOf('.'));
                                ruleUpdated = true;
                            }
                            if (!extensionFilterRule.Extensions[ext].StartsWith("."))
                            {
                                extensionFilterRule.Extensions[ext] = "." + extensionFilterRule.Extensions[ext];
                                ruleUpdated = true;
                            }
                        }
                    }
                }
            }
            return ruleUpdated;
        }

        /// <summary>
        /// This method validates the given extensions
        /// </summary>
        /// <param name="extensionsString"></param>
        /// <returns></returns>
        public static string ValidateExtensionsString(this string extensionsString)
        {
            // Splits on ';', trims spaces and dots, removes forbidden characters, then splits on
            // spaces and on inner dots, and prefixes each piece with a dot. Example: "jpg; tar.gz"
            // gives ".jpg; .tar; .gz". A trailing ';' appends ";", and a trailing space appends ";
            // ". A trailing dot appends "; ." after a non-empty result, or yields "." on its own.
            var extensions = new List<string>();
            var keepSemicolon = extensionsString.EndsWith(";");
            var keepSpace = extensionsString.EndsWith(" ");
            var keepDot = extensionsString.EndsWith(".");
            foreach (var e in extensionsString.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
            {
                foreach (var ext in e.Trim(' ', '.').RemoveForbiddenFileCharacters(true).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    foreach (var ex in ext.Trim('.').Split('.'))
                    {
                        extensions.Add("." + ex);
                    }
                }
            }
            var result = string.Join("; ", extensions.ToArray());
            if (keepSemicolon)
            {
                result += ";";
            }
            if (keepSpace)
            {
                result += "; ";
            }
            if (keepDot && result.Length > 1)
            {
                result += "; .";
            }
            if (keepDot && result.Length == 0)
            {
                result += ".";
            }
            // Removes any ".;" sequence, for instance from a bare dot entry followed by a
            // semicolon.
            return result.Replace(".;", "");
        }

        /// <summary>
        /// Converts the filter rules to a extensions string 1/2. 
        /// </summary>
        /// <param name="filterRules">The filters rules to be converted to a string.</param>
        /// <returns>A extensions string representation of the filter rules.</returns>
        public static string ToExtensionsString(this IFilterRule[] filterRules)
        {
            if (filterRules != null)
            {
                // Only the first extension rule is read. Joined entries are trimmed of separators
                // at both ends, and a null array or one with no extension rule gives an empty
                // string.
                var extensionFilterRule = filterRules.FirstOrDefault(rule => rule is FilterRuleExtension) as FilterRuleExtension;
                if (extensionFilterRule != null)
                {
                    return string.Join("; ", extensionFilterRule.Extensions).Trim(';', ' ');
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Converts the filter rules to a extensions array 2/2.
        /// </summary>
        /// <param name="filterRules">The filters rules to be converted to a string.</param>
        /// <returns>A extensions array representation of the filter rules.</returns>
        public static string[] ToExtensionsArray(this IFilterRule[] filterRules)
        {
            if (filterRules != null)
            {
                var extensionFilterRule = filterRules.FirstOrDefault(rule => rule is FilterRuleExtension) as FilterRuleExtension;
                if (extensionFilterRule != null)
                {
                    return extensionFilterRule.Extensions;
                }
            }
            // A null array, or one with no extension rule, gives an empty array.
            return new string[0];
        }


        /// <summary>
        /// Converts the specified FilterRule to a FileFilterType.
        /// </summary>
        /// <param name="filterRules">The FilterRules to be converted.</param>
        /// <returns>The specified FilterRule represented as FilterType.</returns>
        public static FileFilterType ToFileFilterType(this IFilterRule[] filterRules)
        {
            if (filterRules != null)
            {
                var extensionFilterRule = filterRules.FirstOrDefault(rule => rule is FilterRuleExtension) as FilterRuleExtension;
                if (extensionFilterRule != null)
                {
                    // Any comparison other than Include maps to DoNotCopyTheseFiles, and so does
                    // the absence of an extension rule.
                    return extensionFilterRule.ComparisonType != FilterRuleComparisonType.Include ? FileFilterType.DoNotCopyTheseFiles : FileFilterType.OnlyCopyTheseFiles;
                }
            }
            return FileFilterType.DoNotCopyTheseFiles;
        }

        /// <summary>
        /// Converts the specified extensions and the FileFilterType to a FilterRule.
        /// </summary>
        /// <param name="extensionsString">The extensions string.</param>
        /// <param name="fileFilterType">The filter type (include, exclude).</param>
        /// <returns>The compiled Filter FilterRule.</returns>
        public static IFilterRule[] ToFilterRules(this string extensionsString, FileFilterType fileFilterType)
        {
            var filterRules = new IFilterRule[0];
            if (!string.IsNullOrEmpty(extensionsString))
            {
                var filterRuleExtension = new FilterRuleExtension { ComparisonType = fileFilterType == FileFilterType.DoNotCopyTheseFiles ? FilterRuleComparisonType.Exclude : FilterRuleComparisonType.Include };
                // The string is split only on "; " (semicolon plus space), the separator produced
                // by ToExtensionsString and ValidateExtensionsString.
                filterRuleExtension.Extensions = extensionsString.Trim(';', ' ').Split(new[] { "; " }, StringSplitOptions.RemoveEmptyEntries);
                filterRules = new IFilterRule[1] { filterRuleExtension };
                // The returned flag is not used; the call is made for its in-place normalization
                // of the extensions.
                ValidateFilterRule(filterRules);
            }
            return filterRules;
        }

        /// <summary>
        /// Method to convert a list of FilterRules to a json string.
        /// </summary>
        /// <param name="filterRules">The filter rules to be converted.</param>
        /// <returns>The json string representation.</returns>
        public static string FilterRulesToJson(this IFilterRule[] filterRules)
        {
            try
            {
                // Null members are omitted, so an operator or comparison stored as null does not
                // appear in the output.
                var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
                return JsonConvert.SerializeObject(filterRules, settings);
            }
            catch (Exception e)
            {
                // A serialization failure is logged and yields an empty string rather than an
                // exception.
                m_Logger.Error("Exception occured in FilterRulesToJson. Message: " + e.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Method ot convert a Filter Rules Json string to a list of FilterRules.
        /// </summary>
        /// <param name="json">The json string to be converted.</param>
        /// <returns>The list of FilterRules obtained from the json string.</returns>
        public static IFilterRule[] JsonToFilterRules(this string json)
        {
            try
            {
                // A null or empty string gives an empty array, and a parse failure is logged and
                // gives an empty array. A failure inside ToRules returns null from it, and that
                // null is passed through.
                return !string.IsNullOrEmpty(json) ? JArray.Parse(json).ToRules() : new IFilterRule[0];
            }
            catch (Exception e)
            {
                m_Logger.Error("Exception occured in JsonToFilterRules. Message: " + e.Message);
                return new IFilterRule[0];
            }
        }

        /// <summary>
        /// Converts a JArray to FilterRules.
        /// </summary>
        /// <param name="rules">The JArray to be converted.</param>
        /// <returns>The FilterRule obtained from the JArray.</returns>
        private static IFilterRule[] ToRules(this JArray rules)
        {
            // The array is sized to the full JSON count. Entries that are not extension rules, and
            // tokens that are not objects, leave null slots, which Pass skips. An object without a
            // "filterRule" property throws, which is logged, and null is returned.
            var filterRules = new IFilterRule[rules.Count];
            try
            {
                var idx = 0;
                foreach (var rule in rules.Children<JObject>())
                {
                    if (rule.GetValue("filterRule").ToString().Equals(EXTENSION, StringComparison.InvariantCultureIgnoreCase))
                    {
                        filterRules[idx] = rule.ToObject<FilterRuleExtension>();
                    }
                    idx++;
                }
                return filterRules;
            }
            catch (Exception e)
            {
                m_Logger.Error("Exception occured in ToRule. Message: " + e.Message);
                return null;
            }
        }
    }
}
