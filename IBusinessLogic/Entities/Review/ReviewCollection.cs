/*
 * Groups review fields for JSON binding, with a flag stored under "alwaysShow", and can produce an
 * independent copy of itself in which each field is copied by its own DeepCopy.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IBusinessLogic.Entities.Review
{
    public class ReviewCollection
    {
        [JsonProperty(PropertyName = "alwaysShow")]
        public bool AlwaysShow { get; set; }

        /// <summary>
        /// Deserializing this list goes through ReviewCollectionFieldsConverter instead of the
        /// default list handling.
        /// </summary>
        [JsonProperty(PropertyName = "fields")]
        [JsonConverter(typeof(ReviewCollectionFieldsConverter))]
        public List<IReviewField> Fields { get; set; }

        public ReviewCollection()
        {
            Fields = new List<IReviewField>();
        }

        public ReviewCollection DeepCopy()
        {
            var result = new ReviewCollection { AlwaysShow = AlwaysShow };

            foreach (var field in Fields)
            {
                result.Fields.Add(field.DeepCopy());
            }

            return result;
        }
    }
}
