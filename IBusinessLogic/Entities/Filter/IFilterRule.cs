/*
 * Describes one file filter rule that can link to a further rule and be copied deeply.
 */
using Resources.Types;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

namespace IBusinessLogic.Entities.Filter
{
    public interface IFilterRule
    {
        string FilterRule { get; set; }
        FilterRuleOperator Operator { get; set; }
        FilterRuleComparisonType ComparisonType { get; set; }
        IFilterRule LinkedFilterRule { get; set; }
        /// <summary>
        /// The nullable result lets a rule answer neither pass nor fail.
        /// </summary>
        bool? Passes(IFileSystemInformation fileSystemInformation);
        IFilterRule DeepCopy();
    }
}
