/*
 * Base data for a filter rule: the rule kind string, an optional linked rule, and the operator and
 * comparison. The operator and comparison are written as their enum descriptions through
 * EnumToEnumDescriptionConverter. Passes combines a rule's own result with its linked rule's
 * result.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Converters;
using Resources.Types;
using Newtonsoft.Json;
using Utilities.Enums;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

namespace IBusinessLogic.Entities.Filter
{
    public class FilterRuleBase
    {
        #region variables

        [JsonProperty(PropertyName = "filterRule")]
        public string FilterRule { get; set; }

        [JsonProperty(PropertyName = "linkedRule")]
        public IFilterRule LinkedFilterRule { get; set; }

        /// <summary>
        /// The private nullable fields carry the JSON data. The public properties below are ignored
        /// by the serializer and read a missing value as the enum default.
        /// </summary>
        [JsonProperty(PropertyName = "operator"),
         Newtonsoft.Json.JsonConverter(typeof(EnumToEnumDescriptionConverter))]
        private FilterRuleOperator? m_Operator;

        [JsonProperty(PropertyName = "comparison"),
         Newtonsoft.Json.JsonConverter(typeof(EnumToEnumDescriptionConverter))]
        private FilterRuleComparisonType? m_ComparisonType;

        [JsonIgnore]
        public FilterRuleComparisonType ComparisonType
        {
            get { return m_ComparisonType.GetValueOrDefault(); }
            // Assigning the default value stores null. With NullValueHandling.Ignore, as in
            // FilterRulesToJson, the comparison is then left out of the JSON.
            set { m_ComparisonType = value == default(FilterRuleComparisonType) ? null : (FilterRuleComparisonType?)value; }
        }

        [JsonIgnore]
        public FilterRuleOperator Operator
        {
            get { return m_Operator.GetValueOrDefault(); }
            set { m_Operator = value == default(FilterRuleOperator) ? null : (FilterRuleOperator?)value; }
        }
        #endregion

        /// <summary>
        /// Null means no result. Example: rulePasses true and linkedRulePasses false give false for
        /// And and true for Or. Any other operator gives false.
        /// </summary>
        public bool? Passes(bool? rulePasses, bool? linkedRulePasses, FilterRuleOperator? frOperator)
        {

            if (rulePasses.HasValue)
            {
                if (linkedRulePasses.HasValue && frOperator.HasValue)
                {
                    switch (frOperator.Value)
                    {
                        case FilterRuleOperator.And:
                            return rulePasses.Value && linkedRulePasses.Value;
                        case FilterRuleOperator.Or:
                            return rulePasses.Value || linkedRulePasses.Value;
                        default:
                            return false;
                    }
                }
                // Without a linked result or an operator, the rule's own result stands. If the
                // rule has no result, the linked result is returned, and that may also be null.
                return rulePasses;
            }
            return linkedRulePasses;
        }
    }
}
