/*
 * Connects to one bucket on a configurable S3 endpoint and presents it to the storage browser as a
 * file system. Paths move between Windows form and S3 keys through ParseToS3Path and
 * ParseToWindowsPath. Listings use a prefix plus the "/" delimiter, so each call returns one
 * level, and they follow continuation tokens until S3 reports no more pages. GetS3DirectoryContent
 * builds S3Directory and S3File nodes that keep this client and call back into it for their
 * children and metadata. Several synchronous methods block on Task.Run(...).Result, so their
 * failures arrive wrapped in AggregateException.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Util;
using FenleNex;
using FenleNex.Win.SharedDependencies.S3Controller.FileSystemInfo;
using FenleNex.Win.SharedDependencies.S3Controller.Indexing;
using FenleNex.Win.SharedDependencies.S3Controller.Transfer;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.Indexing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.S3Controller.Client
{
    internal class S3Client : IS3Client
    {
        /// <summary>
        /// Keys requested per ListObjectsV2 page, which is the S3 maximum; a level with 2500
        /// entries is read in three requests of 1000, 1000 and 500.
        /// </summary>
        private const int _numberOfKeys = 1000;
        /// <summary>
        /// Combined with a prefix, this makes S3 return only direct children: under prefix "a/",
        /// the key "a/x.txt" comes back as an object, while "a/b/y.txt" appears only as the common
        /// prefix "a/b/".
        /// </summary>
        private const string _delimiter = "/";

        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// One SDK client, reused by every request here and handed to the upload and download
        /// streams.
        /// </summary>
        private readonly IAmazonS3 _amazonS3Client;

        public string Endpoint { get; }
        public string Bucket { get; }
        public string AccessKey { get; }
        public string SecretKey { get; }

        public S3Client(string endpoint, string bucket, string accessKey, string secretKey)
        {
            this.Endpoint = endpoint;
            this.Bucket = bucket;
            this.AccessKey = accessKey;
            this.SecretKey = secretKey;

            // ServiceURL sends every request to the given endpoint instead of a region's default
            // one; if construction throws ArgumentNullException or AmazonClientException,
            // S3ClientProvider returns null instead.
            this._amazonS3Client = new AmazonS3Client(accessKey, secretKey, new AmazonS3Config {
                ServiceURL = endpoint,
            });
        }

        /// <summary>
        /// Probes the credentials and bucket access by reading the bucket ACL, and maps the
        /// outcome, including any failure, to a ConnectionStatus instead of throwing.
        /// </summary>
        public ConnectionStatus CheckConnection()
        {
            try
            {
                // A request not finished within 5 seconds is cancelled; the resulting
                // TaskCanceledException arrives wrapped in AggregateException and maps to TIMEOUT
                // below.
                CancellationToken cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token;
                var task = Task.Run(() => this._amazonS3Client.GetACLAsync(this.Bucket, cancellationToken));
                // Result blocks the caller until the ACL arrives and wraps any failure in
                // AggregateException, which is why the catch below inspects InnerException.
                GetACLResponse response = task.Result;

                // Only the grants to the bucket's owner, whose account's keys read its ACL, are taken
                // as the caller's; a grant to another grantee gives the caller nothing. FULL_CONTROL
                // counts as both read and write, so one such grant alone yields OK.
                var ownerGrants = response.AccessControlList.Grants.Where(grant => grant.Grantee.CanonicalUser == response.AccessControlList.Owner.Id);
                bool hasRead = ownerGrants.Any(grant => grant.Permission == S3Permission.READ || grant.Permission == S3Permission.FULL_CONTROL);
                bool hasWrite = ownerGrants.Any(grant => grant.Permission == S3Permission.WRITE || grant.Permission == S3Permission.FULL_CONTROL);
                // Example: a single READ grant gives hasRead true and hasWrite false, so the last
                // branch returns NO_WRITE_PERMISSION; with no owner grants at all the result is
                // NO_READ_WRITE_PERMISSION.
                if (hasRead && hasWrite)
                {
                    return ConnectionStatus.OK;
                }
                else if (!hasRead && !hasWrite)
                {
                    return ConnectionStatus.NO_READ_WRITE_PERMISSION;
                }
                else if (!hasRead)
                {
                    return ConnectionStatus.NO_READ_PERMISSION;
                }
                else
                {
                    return ConnectionStatus.NO_WRITE_PERMISSION;
                }
            }
            catch(AggregateException e)
            {
                if (e.InnerException is AmazonS3Exception amazonS3Exception)
                {
                    // Known S3 error codes become specific statuses, for example an unrecognized
                    // key id becomes WRONG_ACCESSKEY; any other code falls back to UNKNOWN_ERROR.
                    switch (amazonS3Exception.ErrorCode)
                    {
                        case "NoSuchBucket":
                            return ConnectionStatus.BUCKET_DOES_NOT_EXIST;
                        case "InvalidAccessKeyId":
                            return ConnectionStatus.WRONG_ACCESSKEY;
                        case "SignatureDoesNotMatch":
                            return ConnectionStatus.WRONG_SECRETKEY;
                        default:
                            return ConnectionStatus.UNKNOWN_ERROR;
                    }
                }
                else if (e.InnerException is TaskCanceledException)
                {
                    return ConnectionStatus.TIMEOUT;
                }
                else
                {
                    return ConnectionStatus.UNKNOWN_ERROR;
                }
            }
            catch (Exception)
            {
                // Any exception not wrapped by the task, for instance one raised while reading the
                // ACL response, also maps to UNKNOWN_ERROR.
                return ConnectionStatus.UNKNOWN_ERROR;
            }
        }

        /// <summary>
        /// Lists the files and subdirectories directly under directory as Windows-form paths,
        /// across all pages, optionally filtered by searchPattern, which ToRegex turns into a
        /// regular expression. Returns true with files and directories filled, or false with
        /// errorMessage set and the arrays null.
        /// </summary>
        public bool GetItemsFromDirectory(string directory, out string[] files, out string[] directories, out string[] invalidFiles, out string[] invalidDirectories, out string errorMessage, bool sortDirectories = false, string searchPattern = null)
        {
            // Out parameters must be assigned before any return, so each one starts as null, and
            // only files and directories are replaced on success.
            files = null;
            directories = null;
            invalidFiles = null;
            invalidDirectories = null;
            errorMessage = null;

            try
            {
                var request = new ListObjectsV2Request
                {
                    BucketName = this.Bucket,
                    MaxKeys = _numberOfKeys,
                    Prefix = directory.ParseToS3Path(isDirectory: true),
                    Delimiter = _delimiter
                };

                ListObjectsV2Response response;
                List<string> filesList = new List<string>();
                List<string> directoriesList = new List<string>();
                do
                {
                    var task = Task.Run(() => this._amazonS3Client.ListObjectsV2Async(request));
                    response = task.Result;

                    filesList.AddRange(response.S3Objects.Select(s3Object => s3Object.Key.ParseToWindowsPath(isDirectory: false)));
                    directoriesList.AddRange(response.CommonPrefixes.Select(commonPrefix => commonPrefix.ParseToWindowsPath(isDirectory: true)));

                    // Passing NextContinuationToken back makes the next request resume after the
                    // last key returned; the loop stops once IsTruncated is false.
                    request.ContinuationToken = response.NextContinuationToken;
                }
                while (response.IsTruncated);

                // Filtering runs only after all pages are gathered, and it tests each full
                // converted path, not just the last name, ignoring case.
                if (searchPattern != null)
                {
                    var regEx = searchPattern.ToRegex();
                    filesList = filesList.Where(file => Regex.IsMatch(file, regEx, RegexOptions.IgnoreCase)).ToList();
                    directoriesList = directoriesList.Where(dir => Regex.IsMatch(dir, regEx, RegexOptions.IgnoreCase)).ToList();
                }

                files = filesList.ToArray();
                directories = directoriesList.ToArray();

                return true;
            }
            catch (AmazonS3Exception e)
            {
                errorMessage = e.Message;
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
            }

            return false;
        }

        /// <summary>
        /// Reads the object's metadata with a HEAD Object request, without downloading its content,
        /// and turns the user metadata and ContentLength into an IFileInformation. Any failure,
        /// including a missing object, is logged and yields null.
        /// </summary>
        public IFileInformation GetFileInformation(string path)
        {
            try
            {
                var request = new GetObjectMetadataRequest
                {
                    BucketName = this.Bucket,
                    Key = path.ParseToS3Path(isDirectory: false)
                };

                var task = Task.Run(() => this._amazonS3Client.GetObjectMetadataAsync(request));
                var response = task.Result;

                // The Windows-form path becomes the record's path, and the size comes from
                // ContentLength rather than from stored metadata.
                return response.Metadata.ParseToIFileInformation(path.ParseToWindowsPath(isDirectory: false), response.ContentLength);
            }
            catch (AmazonS3Exception e)
            {
                _logger.Error("S3 error occurred in GetFileInformation. Message: " + e.Message);
            }
            catch (Exception e)
            {
                _logger.Error("Exception occured in GetFileInformation. Message: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Sends no request: S3 has no directory objects, so the record is built from the path
        /// alone and the bucket is not checked.
        /// </summary>
        public IDirectoryInformation GetDirectoryInformation(string path)
        {
            return new S3DirectoryInformation(path.ParseToWindowsPath(isDirectory: true));
        }

        /// <summary>
        /// Synchronous one-level listing that S3Directory uses to fill its children. Each common
        /// prefix becomes an S3Directory and each object an S3File, both parented to directory and
        /// holding this client for their own lazy loads. Errors are logged, not thrown, and the
        /// returned tuple holds whatever pages were read before the failure, so it is never null.
        /// </summary>
        public Tuple<IList<IIndexDirectory>, IList<IIndexFile>> GetS3DirectoryContent(IIndexDirectory directory)
        {
            var contents = new Tuple<IList<IIndexDirectory>, IList<IIndexFile>>(new List<IIndexDirectory>(), new List<IIndexFile>());

            try
            {
                var request = new ListObjectsV2Request
                {
                    BucketName = this.Bucket,
                    MaxKeys = _numberOfKeys,
                    Prefix = directory.FullPath.ParseToS3Path(isDirectory: true),
                    Delimiter = _delimiter
                };

                ListObjectsV2Response response;
                do
                {
                    response = this._amazonS3Client.ListObjectsV2(request);

                    foreach(string commonPrefix in response.CommonPrefixes)
                    {
                        contents.Item1.Add(new S3Directory(commonPrefix.ParseToWindowsPath(isDirectory: true), directory, this));
                    }

                    foreach (S3Object s3Object in response.S3Objects)
                    {
                        contents.Item2.Add(new S3File(s3Object.Key.ParseToWindowsPath(isDirectory: false), directory, this));
                    }

                    request.ContinuationToken = response.NextContinuationToken;
                }
                while (response.IsTruncated);

            }
            catch (AmazonS3Exception e)
            {
                _logger.Error("S3 error occurred. Exception: " + e.Message);
            }
            catch (Exception e)
            {
                _logger.Error("Exception: " + e.Message);
            }

            return contents;
        }

        /// <summary>
        /// Awaited counterpart of GetS3DirectoryContent with the same results and error handling;
        /// because await rethrows the original exception rather than an AggregateException, S3
        /// errors reach the AmazonS3Exception catch.
        /// </summary>
        public async Task<Tuple<IList<IIndexDirectory>, IList<IIndexFile>>> GetS3DirectoryContentAsync(IIndexDirectory directory)
        {
            var contents = new Tuple<IList<IIndexDirectory>, IList<IIndexFile>>(new List<IIndexDirectory>(), new List<IIndexFile>());

            try
            {
                var request = new ListObjectsV2Request
                {
                    BucketName = this.Bucket,
                    MaxKeys = _numberOfKeys,
                    Prefix = directory.FullPath.ParseToS3Path(isDirectory: true),
                    Delimiter = _delimiter
                };

                ListObjectsV2Response response;
                do
                {
                    response = await this._amazonS3Client.ListObjectsV2Async(request);

                    foreach (string commonPrefix in response.CommonPrefixes)
                    {
                        contents.Item1.Add(new S3Directory(commonPrefix.ParseToWindowsPath(isDirectory: true), directory, this));
                    }

                    foreach (S3Object s3Object in response.S3Objects)
                    {
                        contents.Item2.Add(new S3File(s3Object.Key.ParseToWindowsPath(isDirectory: false), directory, this));
                    }

                    request.ContinuationToken = response.NextContinuationToken;
                }
                while (response.IsTruncated);
            }
            catch (AmazonS3Exception e)
            {
                _logger.Error("S3 error occurred. Exception: " + e.Message);
            }
            catch (Exception e)
            {
                _logger.Error("Exception: " + e.Message);
            }

            return contents;
        }

        /// <summary>
        /// Wraps the shared client in an S3UploadStream. The default part size is 5 * 1024 * 1024 =
        /// 5,242,880 bytes, which is the S3 minimum for every multipart part but the last, and
        /// concurrency defaults to 10. keyName is passed on without ParseToS3Path.
        /// </summary>
        public S3UploadStream GetOutputStream(string keyName, IFileInformation fileInformation, CancellationToken cancellationToken = default(CancellationToken), int concurrency = 10, long multipartSize = 5 * 1024 * 1024L)
        {
            return new S3UploadStream(this._amazonS3Client, this.Bucket, keyName, fileInformation, cancellationToken, concurrency, multipartSize);
        }

        /// <summary>
        /// As with GetOutputStream, keyName reaches S3DownloadStream without ParseToS3Path
        /// conversion.
        /// </summary>
        public S3DownloadStream GetInputStream(string keyName, CancellationToken cancellationToken = default(CancellationToken))
        {
            return new S3DownloadStream(this._amazonS3Client, this.Bucket, keyName, cancellationToken);
        }

        /// <summary>
        /// Uploads a local file in a single PutObject request and stores fileInformation as the
        /// object's user metadata, which GetFileInformation later reads back. Returns true on
        /// success; any failure, cancellation included, is written to the console and the log and
        /// yields false.
        /// </summary>
        public async Task<bool> UploadFile(string source, string keyName, IFileInformation fileInformation, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                Console.WriteLine("Uploading " + source + " to " + keyName);
                var request = new PutObjectRequest()
                {
                    BucketName = this.Bucket,
                    Key = keyName.ParseToS3Path(isDirectory: false),
                    FilePath = source,
                };
                // The metadata must be set before the put, because user metadata is sent with the
                // same request that writes the object.
                request.Metadata.AddFileInformation(fileInformation);

                Console.WriteLine("Added file information");

                await this._amazonS3Client.PutObjectAsync(request, cancellationToken: cancellationToken);

                Console.WriteLine("Uploaded " + source);

                return true;
            }
            catch (AmazonS3Exception e)
            {
                Console.WriteLine("S3 error occurred. Exception: " + e.Message);
                _logger.Error("S3 error occurred. Exception: " + e.Message);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: " + e.Message);
                _logger.Error("Exception: " + e.Message);
            }

            return false;
        }
    }
}
