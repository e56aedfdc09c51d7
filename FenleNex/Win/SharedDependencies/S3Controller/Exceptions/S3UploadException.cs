/*
 * S3Exception whose message is always the fixed text "Upload failed".
 */
namespace FenleNex.Win.SharedDependencies.S3Controller.Exceptions
{
    public class S3UploadException : S3Exception
    {
        public S3UploadException() : base("Upload failed")
        {

        }
    }
}
