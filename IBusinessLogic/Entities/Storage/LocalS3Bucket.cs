using System;
using Newtonsoft.Json;

namespace IBusinessLogic.Entities.Storage
{
    /// <summary>
    /// Settings entry for an S3 bucket. Credentials are excluded from JSON, so a deserialized
    /// instance has null AccessKey and Secret until they are set.
    /// </summary>
    public class LocalS3Bucket
    {
        public string Id { get; set; }
        public string Address { get; set; }
        public string Location { get; set; }
        public string OptionalPath { get; set; }
        public string Label { get; set; }
        public S3ProviderType S3Provider { get; set; }

        //the Settings Service can't save an object that contains credentials in their decrypted plain text form, they must be encrypted first
        [JsonIgnore]
        public string AccessKey { get; set; }
        [JsonIgnore]
        public string Secret { get; set; }

        public LocalS3Bucket()
        {
        }

        public LocalS3Bucket(string id, string address, string location, string optionalPath, string label, string accessKey, string secret)
        {
            // A null id gets a new unique "S3Bucket_" id.
            Id = id ?? $"S3Bucket_{Guid.NewGuid()}";
            Address = address;
            Location = location;
            OptionalPath = optionalPath;
            Label = label;
            AccessKey = accessKey;
            Secret = secret;
        }
    }
}
