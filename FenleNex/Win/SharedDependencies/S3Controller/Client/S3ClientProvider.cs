/*
 * Creates the S3Client for a bucket behind the IS3Client interface, returning null rather than
 * throwing when construction fails with ArgumentNullException or AmazonClientException; other
 * exceptions still propagate.
 */
using Amazon.S3.Util;
using System;

namespace FenleNex.Win.SharedDependencies.S3Controller.Client
{
    public static class S3ClientProvider
    {
        public static IS3Client GetS3Client(string endpoint, string bucket, string accessKey, string secretKey)
        {
            try
            {
                return new S3Client(endpoint, bucket, accessKey, secretKey);
            }
            catch (ArgumentNullException)
            {
                return null;
            }
            catch (Amazon.Runtime.AmazonClientException)
            {
                return null;
            }
        }
    }
}
