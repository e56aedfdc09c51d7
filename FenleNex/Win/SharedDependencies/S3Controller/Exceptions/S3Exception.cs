/*
 * Exception type that carries only a message; S3UploadException derives from it.
 */
using System;

namespace FenleNex.Win.SharedDependencies.S3Controller.Exceptions
{
    public class S3Exception : Exception
    {
        public S3Exception(string message) : base(message)
        {

        }
    }
}
