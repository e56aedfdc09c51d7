/*
 * Filter rule that matches the configured Path text case-insensitively against a file's or
 * directory's full path, using starts-with, ends-with and contains tests and their negations.
 * Files and directories take separate branches that behave differently. For files, the ends-with
 * tests look at the parent directory and every test trims leading backslashes from Path. For
 * directories, only the starts-with tests trim Path. The rule's own result is combined with the
 * linked rule chain through the base Passes overload.
 */
using System;
using Utilities.StringExtensions;
using Newtonsoft.Json;
using Resources.Types;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

namespace IBusinessLogic.Entities.Filter
{
    public class FilterRulePath : FilterRuleBase, IFilterRule
    {
        [JsonProperty(PropertyName = "path")]
        public string Path { get; set; }

        public bool? Passes(IFileSystemInformation fileSystemInformation)
        {
            try
            {
                // Evaluated first; any exception, including a null Path reaching TrimStart, makes
                // the method return false.
                bool? linkedFilter = LinkedFilterRule?.Passes(fileSystemInformation);

                var passes = false;

                // Files are checked before directories, so an object that is both takes the file
                // branch; anything else leaves passes false.
                if (fileSystemInformation is IFileInformation)
                {
                    switch (ComparisonType)
                    {
                        // The path root is cut off and the trimmed Path must sit at index 0. With
                        // root "C:\", "C:\Data\Logs\a.txt" becomes "Data\Logs\a.txt" and Path
                        // "\Data" becomes "Data", so the test is true. An empty Path matches at
                        // index 0 for every item.
                        case FilterRuleComparisonType.StartsWith:
                            passes = (fileSystemInformation as IFileInformation).FullPath.Substring(LongPath.Path.GetPathRoot((fileSystemInformation as IFileInformation).FullPath).Length).IndexOf(Path.TrimStart('\\'), StringComparison.InvariantCultureIgnoreCase) == 0;
                            break;
                        case FilterRuleComparisonType.NotStartsWith:
                            passes = (fileSystemInformation as IFileInformation).FullPath.Substring(LongPath.Path.GetPathRoot((fileSystemInformation as IFileInformation).FullPath).Length).IndexOf(Path.TrimStart('\\'), StringComparison.InvariantCultureIgnoreCase) != 0;
                            break;
                        // This compares against the parent directory, not the file name: for
                        // "C:\Data\Logs\a.txt" the directory "C:\Data\Logs" ends with "Logs", so
                        // Path "a.txt" does not match.
                        case FilterRuleComparisonType.EndsWith:
                            passes = LongPath.Path.GetDirectoryName((fileSystemInformation as IFileInformation).FullPath).EndsWith(Path.TrimStart('\\'), StringComparison.InvariantCultureIgnoreCase);
                            break;
                        case FilterRuleComparisonType.NotEndsWith:
                            passes = !LongPath.Path.GetDirectoryName((fileSystemInformation as IFileInformation).FullPath).EndsWith(Path.TrimStart('\\'), StringComparison.InvariantCultureIgnoreCase);
                            break;
                        // Unlike the ends-with tests, this searches the whole full path including
                        // the file name.
                        case FilterRuleComparisonType.Contains:
                            passes = (fileSystemInformation as IFileInformation).FullPath.IndexOf(Path.TrimStart('\\'), StringComparison.InvariantCultureIgnoreCase) >= 0;
                            break;
                        case FilterRuleComparisonType.DoesNotContain:
                            passes = (fileSystemInformation as IFileInformation).FullPath.IndexOf(Path.TrimStart('\\'), StringComparison.InvariantCultureIgnoreCase) < 0;
                            break;
                    }
                }
                else if (fileSystemInformation is IDirectoryInformation)
                {
                    // Directory full paths are matched directly, and only the starts-with tests
                    // trim Path.
                    switch (ComparisonType)
                    {
                        case FilterRuleComparisonType.StartsWith:
                            passes = (fileSystemInformation as IDirectoryInformation).FullPath.Substring(LongPath.Path.GetPathRoot((fileSystemInformation as IDirectoryInformation).FullPath).Length).IndexOf(Path.TrimStart('\\'), StringComparison.InvariantCultureIgnoreCase) == 0;
                            break;
                        case FilterRuleComparisonType.NotStartsWith:
                            passes = (fileSystemInformation as IDirectoryInformation).FullPath.Substring(LongPath.Path.GetPathRoot((fileSystemInformation as IDirectoryInformation).FullPath).Length).IndexOf(Path.TrimStart('\\'), StringComparison.InvariantCultureIgnoreCase) != 0;
                            break;
                        // Path is used untrimmed here. Directory "C:\Data\Logs" ends with both
                        // "Logs" and "\Logs", but "C:\DataLogs" ends only with "Logs", because
                        // "\Logs" needs the backslash as well.
                        case FilterRuleComparisonType.EndsWith:
                            passes = (fileSystemInformation as IDirectoryInformation).FullPath.EndsWith(Path, StringComparison.InvariantCultureIgnoreCase);
                            break;
                        case FilterRuleComparisonType.NotEndsWith:
                            passes = !(fileSystemInformation as IDirectoryInformation).FullPath.EndsWith(Path, StringComparison.InvariantCultureIgnoreCase);
                            break;
                        case FilterRuleComparisonType.Contains:
                            // Path is also used untrimmed here, so a leading backslash in Path
                            // must appear in the full path.
                            passes = (fileSystemInformation as IDirectoryInformation).FullPath.IndexOf(Path, StringComparison.InvariantCultureIgnoreCase) >= 0;
                            break;
                        case FilterRuleComparisonType.DoesNotContain:
                            passes = (fileSystemInformation as IDirectoryInformation).FullPath.IndexOf(Path, StringComparison.InvariantCultureIgnoreCase) < 0;
                            break;
                    }
                }

                return Passes(passes, linkedFilter, LinkedFilterRule?.Operator);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public IFilterRule DeepCopy()
        {
            // Path is replaced through SafeStringCopy and the linked chain is cloned, so the copy
            // does not share the chain with the original.
            var rule = (FilterRulePath) MemberwiseClone();
            rule.Path = Path.SafeStringCopy();
            rule.LinkedFilterRule = LinkedFilterRule?.DeepCopy();

            return rule;
        }
    }
}
