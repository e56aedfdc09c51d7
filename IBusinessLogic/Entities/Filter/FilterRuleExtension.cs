/*
 * Filter rule that accepts or rejects files by extension, compared case-insensitively against a
 * configured list. The rule's own result is combined with its linked rule chain through the base
 * Passes overload, and DeepCopy clones the whole chain.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Resources.Types;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

namespace IBusinessLogic.Entities.Filter
{
    public class FilterRuleExtension : FilterRuleBase, IFilterRule
    {
        [JsonProperty( PropertyName = "extensions" )]
        public string[] Extensions { get; set; }

        public FilterRuleExtension()
        {
            FilterRule = "extension";
        }

        public bool? Passes( IFileSystemInformation fileSystemInformation )
        {
            try
            {
                // The linked rule is evaluated first and unconditionally; an exception from it or
                // anywhere below makes this call return false.
                bool? linkedFilter = LinkedFilterRule?.Passes( fileSystemInformation );

                bool? passes = null;

                // Only files are tested; for directories passes stays null before combining.
                if ( fileSystemInformation is IFileInformation )
                {
                    switch ( ComparisonType )
                    {
                        // Is needs one match and IsNot needs none: with Extensions {".txt",
                        // ".log"}, Extension ".LOG" gives true for Is and false for IsNot, while
                        // an empty list gives false and true.
                        case FilterRuleComparisonType.Is:

                            passes = Extensions.Any( ext => ( fileSystemInformation as IFileInformation ).Extension.Equals( ext, StringComparison.InvariantCultureIgnoreCase ) );

                            break;
                        case FilterRuleComparisonType.IsNot:

                            passes = Extensions.All( ext => !( fileSystemInformation as IFileInformation ).Extension.Equals( ext, StringComparison.InvariantCultureIgnoreCase ) );

                            break;
                        default:

                            passes = false;

                            break;
                    }
                }

                return Passes( passes, linkedFilter, LinkedFilterRule?.Operator );
            }
            catch ( Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// MemberwiseClone shares the array and the linked rule, so both are replaced with copies
        /// to keep edits on the clone from reaching the original.
        /// </summary>
        public IFilterRule DeepCopy()
        {
            var rule = (FilterRuleExtension) MemberwiseClone();

            rule.Extensions = new string[ Extensions.Length ];

            Extensions.CopyTo( rule.Extensions, 0 );

            rule.LinkedFilterRule = LinkedFilterRule?.DeepCopy();

            return rule;
        }
    }
}
