/*
 * Exposes an S3 bucket through the same stream provider interface as local drives. The client is
 * created once in the constructor from endpoint, bucket and credentials. Output streams use the
 * configured concurrency and multipart size.
 */
using System.IO;
using System.Threading;
using FenleNex.Win.SharedDependencies.S3Controller.Client;
using FenleNex.Win.SharedDependencies.S3Controller.FileSystemInfo;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

namespace IBusinessLogic.Entities.Storage
{
    public class S3StreamProvider : IStreamProvider
    {
        private readonly IS3Client _s3Client;
        private readonly int _concurrency;
        private readonly long _multipartSize;

        public S3StreamProvider( string endpoint, string bucket, string accessKey, string secretKey, int concurrency, long multipartSize)
        {
            _concurrency = concurrency;
            _multipartSize = multipartSize;
            _s3Client = S3ClientProvider.GetS3Client(endpoint, bucket, accessKey, secretKey);
        }

        /// <summary>
        /// bufferSize, useCache and randomAccess have no effect here; only the name, file
        /// information, token and stored upload settings reach the client.
        /// </summary>
        public Stream GetOutputStream(string fileName, IFileInformation fileInformation, int bufferSize, bool useCache, bool randomAccess, CancellationToken cancellationToken = default(CancellationToken))
        {
            return _s3Client.GetOutputStream(fileName, fileInformation, cancellationToken, _concurrency, _multipartSize);
        }

        /// <summary>
        /// fileMode is not used. Read opens an input stream and Write opens an upload; ReadWrite
        /// and any other access throw NotSupportedException.
        /// </summary>
        public Stream GetStream(string fileName, FileMode fileMode, FileAccess fileAccess)
        {
            //check FileAccess
            if (fileAccess == FileAccess.Read)
            {
                return _s3Client.GetInputStream(fileName);
            }

            if (fileAccess == FileAccess.Write)
            {
                S3FileInformation s3Dst = new S3FileInformation(fileName)
                {
                    CreationTimeUtc = System.DateTime.UtcNow,
                    LastWriteTimeUtc = System.DateTime.UtcNow,
                    LastAccessTimeUtc = System.DateTime.UtcNow,
                };

                // Stamps all three times with the current UTC time and uses a fixed concurrency of
                // 10 and a 5 MiB part size (5 × 1024 × 1024), not the values given to the
                // constructor.
                return _s3Client.GetOutputStream(fileName, s3Dst, default(CancellationToken), 10, 5242880L);
            }

            throw new System.NotSupportedException();
        }
    }
}
