using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using System;
using IBusinessLogic.Entities.Review;
using Newtonsoft.Json.Linq;
using log4net;
using System.Reflection;

namespace IBusinessLogic.Entities.Review
{
	/// <summary>
	/// A class for helping with inherited reflection and serializations
	/// </summary>
	/// <remarks>
	/// For more information about inherited serializations see: http://stackoverflow.com/questions/8030538/how-to-implement-custom-jsonconverter-in-json-net-to-deserialize-a-List-of-base
	/// </remarks>
    public static class ReviewHelper
    {
        /// <summary>
        /// Serialize a ReviewCollection object into JSON object
        /// </summary>
        /// <param name="reviewCollection">A ReviewCollection object to serialize</param>
        /// <returns>A JSON object</returns>
        public static string ReviewCollectionToJson(this ReviewCollection reviewCollection)
        {
			try
			{
                // Null members are left out, so a field with no value has no "value" key in the
                // JSON.
                var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
                return JsonConvert.SerializeObject(reviewCollection, settings);
			}
			catch (Exception e)
			{
				m_Logger.Error("Exception occured in ReviewCollectionToJson. Message: " + e.Message);
				// Failure gives an empty string, which JsonToReviewCollection reads back as an
				// empty collection.
				return string.Empty;
			}
        }

		/// <summary>
		/// De-serialize a JSON object into a ReviewCollection object
		/// </summary>
		/// <param name="json">A JSON object</param>
		/// <returns>A ReviewCollection object</returns>
        public static ReviewCollection JsonToReviewCollection(this string json)
        {
			try
			{
				// Null, empty or invalid JSON all give a new empty collection and never null, so
				// callers need no null check.
				if (!string.IsNullOrEmpty(json)) return JsonConvert.DeserializeObject<ReviewCollection>(json);
				return new ReviewCollection();
			}
			catch (Exception e)
			{
				m_Logger.Error("Exception occured in JsonToReviewCollection. Message: " + e.Message);
				return new ReviewCollection();
			}
        }

		/// <summary>
		/// Check if there's any inputRequired field int the List<IReviewField>
		/// </summary>
		/// <param name="fields">A list of review fields</param>
		/// <returns>True if there's at least one inputRequired field</returns>
        public static bool RequireInput(this List<IReviewField> fields)
        {
			// Throws on a null list; an empty list gives false.
			return fields.Any( (field)=> field.InputRequired );
        }

		/// <summary>
		/// Convert ReviewCollection object to a Dictionary<string,string>
		/// </summary>
		/// <param name="reviewCollection">A ReviewCollection object</param>
		/// <returns>A Dictionary of strings</returns>
        public static Dictionary<string, string> ReviewCollectionToDictionary(this ReviewCollection reviewCollection)
        {
            // A null collection gives null, not an empty dictionary.
            if (reviewCollection == null) return null;
            Dictionary<string, string> review = new Dictionary<string, string>();
            reviewCollection.Fields.ForEach((rvf) =>
            {
                if (rvf is ReviewFieldDateTime)
                {
                    if ((rvf as ReviewFieldDateTime).DateEnabled)
                    {
                        try
                        {
                            // Any date field with DateEnabled writes the key "Date"; a second such
                            // field makes Add throw, and that entry is silently skipped, so the
                            // first one wins.
                            review.Add("Date", rvf.ValueToString("date"));
                        }
                        catch { }
                    }
                    if ((rvf as ReviewFieldDateTime).TimeEnabled)
                    {
                        try
                        {
                            review.Add("Time", rvf.ValueToString("time"));
                        }
                        catch { }
                    }
                }
                else
                {
                    try
                    {
                        // Fields are keyed by header; a duplicate header or a null header throws
                        // inside Add and is skipped, so only the first value is kept.
                        review.Add(rvf.Header, rvf.ValueToString());
                    }
                    catch { }
                }
            });
            return review;
        }

        private static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }

	/// <summary>
	/// A class that inject polymorphism deserialization into the ReviewCollection
	/// </summary>
	/// <remarks>
	/// For more information about inherited serializations see: http://stackoverflow.com/questions/8030538/how-to-implement-custom-jsonconverter-in-json-net-to-deserialize-a-List-of-base
	/// </remarks>
	public class ReviewCollectionFieldsConverter : JsonConverter
	{
		/// <summary>
		/// Indicating if this converter can handle a specific object
		/// </summary>
		/// <param name="objectType">The object type to check</param>
		/// <returns>True if can be converted; otherwise, false.</returns>
		public override bool CanConvert(Type objectType)
		{
			return typeof(ReviewFieldBase).IsAssignableFrom(objectType);
		}

		/// <summary>
		/// De-serialize a JSON object into a List<IReviewField> elements (Adding polymorphism to the serialization)
		/// </summary>
        /// <param name="reader">A Json reader</param>
		/// <param name="objectType">The object type to check</param>
		/// <param name="existingValue">A predefined ReviewElement list</param>
		/// <param name="serializer">Json Serializer</param>
		/// <returns>A ReviewElement list</returns>
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			var elems = new List<IReviewField>();
			try
			{
				// Expects the whole Fields array at this point, not a single field object.
				var array = JArray.Load(reader);

				foreach (var token in array.Children<JObject>())
				{
					// A field object without a "type" property throws here, and only the fields
					// before it come back.
					string type = token.Property("type").Value.ToString().ToLowerInvariant();
					// Type names match regardless of case; any other type is dropped without an
					// error.
					if (type.Equals("string")) elems.Add(token.ToObject<ReviewFieldString>());
					else if (type.Equals("bool")) elems.Add(token.ToObject<ReviewFieldBoolean>());
					else if (type.Equals("int")) elems.Add(token.ToObject<ReviewFieldInteger>());
					else if (type.Equals("datetime")) elems.Add(token.ToObject<ReviewFieldDateTime>());
					else if (type.Equals("selection")) elems.Add(token.ToObject<ReviewFieldSelection>());
					else if (type.Equals("hidden")) elems.Add(token.ToObject<ReviewFieldHidden>());
				}
				return elems;
			}
			catch (Exception ex)
			{
                m_Logger.Error("Exception occured in ReadJson. Message: " + ex.Message);
				// Any failure returns the fields read before it.
				return elems;
			}
		}

        /// <summary>
        /// Serializes the specified value into a writer
        /// </summary>
        /// <param name="writer">The writer to be used</param>
        /// <param name="value">The object(ReviewCollection) to serialize</param>
        /// <param name="serializer">The serializer to be used</param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            try
            {
                serializer.Serialize(writer, value);
            }
            catch (Exception ex)
            {
                m_Logger.Error("Exception occured in WriteJson. Message: " + ex.Message);
                throw;
            }
        }

        private static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
