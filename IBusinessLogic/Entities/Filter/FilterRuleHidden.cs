/*
 * Filter rule that tests the Hidden attribute of any file or directory, combining its own result
 * with its linked rule chain through the base Passes overload.
 */
using System;
using System.IO;
using Resources.Types;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

namespace IBusinessLogic.Entities.Filter
{
    public class FilterRuleHidden : FilterRuleBase, IFilterRule
    {
        public bool? Passes( IFileSystemInformation fileSystemInformation )
        {
            try
            {
                // Evaluated before the rule's own test; an exception anywhere makes the method
                // return false.
                bool? linkedFilter = LinkedFilterRule?.Passes( fileSystemInformation );

                // Comparison types other than IsTrue and IsFalse leave passes false.
                var passes = false;

                switch ( ComparisonType )
                {
                    case FilterRuleComparisonType.IsTrue:

                        passes = ( fileSystemInformation.Attributes & FileAttributes.Hidden ) == FileAttributes.Hidden;

                        break;
                    case FilterRuleComparisonType.IsFalse:

                        passes = ( fileSystemInformation.Attributes & FileAttributes.Hidden ) != FileAttributes.Hidden;

                        break;
                }

                return Passes( passes, linkedFilter, LinkedFilterRule?.Operator );
            }
            catch ( Exception )
            {
                return false;
            }
        }

        public IFilterRule DeepCopy()
        {
            // Only the linked chain needs cloning; the remaining members are copied by
            // MemberwiseClone.
            var rule = (FilterRuleHidden)MemberwiseClone();
            rule.LinkedFilterRule = LinkedFilterRule?.DeepCopy();

            return rule;
        }
    }
}
