/*
 * Streams written bytes into one S3 object without knowing its size in advance. Write fills an
 * in-memory part; each full part starts a multipart upload if none exists and is sent on the
 * thread pool, with the semaphore holding back Write once concurrency parts are in flight. Close
 * runs Complete, which either puts a small object in one request or sends the last part, awaits
 * every part and completes the upload, aborting on any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using FenleNex.Win.SharedDependencies.S3Controller.Exceptions;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

namespace FenleNex.Win.SharedDependencies.S3Controller.Transfer
{
    /// <summary>
    /// Writes one object, with the file information as its metadata. What is written is cut into
    /// parts of multipartSize that are uploaded while writing goes on, at most concurrency at a
    /// time; closing the stream uploads the rest and completes the object. An object smaller than
    /// one part is put in one request. A failed or cancelled upload is aborted and closing throws
    /// S3UploadException.
    /// </summary>
    public class S3UploadStream : Stream
    {
        private readonly IAmazonS3 m_Client;
        private readonly string m_Bucket;
        private readonly string m_Key;
        private readonly IFileInformation m_FileInformation;
        private readonly CancellationToken m_CancellationToken;
        private readonly long m_MultipartSize;
        /// <summary>
        /// Bounds parts in flight, so memory holds at most concurrency uploading parts plus the one
        /// being filled.
        /// </summary>
        private readonly SemaphoreSlim m_Slots;
        private readonly List<Task<PartETag>> m_Parts = new List<Task<PartETag>>();
        private MemoryStream m_Part = new MemoryStream();
        private string m_UploadId;
        private long m_Length;
        private bool m_Closed;

        public S3UploadStream(IAmazonS3 client, string bucket, string keyName, IFileInformation fileInformation, CancellationToken cancellationToken, int concurrency, long multipartSize)
        {
            m_Client = client;
            m_Bucket = bucket;
            m_Key = keyName.ParseToS3Path(isDirectory: false);
            m_FileInformation = fileInformation;
            m_CancellationToken = cancellationToken;
            m_MultipartSize = multipartSize;
            m_Slots = new SemaphoreSlim(concurrency);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => m_Length;

        public override long Position
        {
            get => m_Length;
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                // Example with multipartSize 8 MiB: with 6 MiB buffered, a 5 MiB write takes 2
                // MiB, sends the full part, then buffers the other 3 MiB in a new one.
                var take = (int)Math.Min(count, m_MultipartSize - m_Part.Length);
                m_Part.Write(buffer, offset, take);
                m_Length += take;
                offset += take;
                count -= take;
                // Only a part of exactly multipartSize is sent here; a shorter tail waits for
                // Complete.
                if (m_Part.Length == m_MultipartSize)
                {
                    UploadPart();
                }
            }
        }

        private void UploadPart()
        {
            // The upload is started lazily, so an object that never fills a part never becomes a
            // multipart upload; metadata goes on the initiate request.
            if (m_UploadId == null)
            {
                var initiate = new InitiateMultipartUploadRequest { BucketName = m_Bucket, Key = m_Key };
                AddMetadata(initiate.Metadata);
                m_UploadId = Wait(m_Client.InitiateMultipartUploadAsync(initiate, m_CancellationToken)).UploadId;
            }

            var part = m_Part;
            // Counting before the add gives numbers 1, 2, 3 and so on, as S3 part numbers start at
            // 1.
            var partNumber = m_Parts.Count + 1;
            m_Part = new MemoryStream();
            // Blocks the writer while all slots are busy; cancellation throws from Write.
            Wait(m_Slots.WaitAsync(m_CancellationToken));
            // Errors of this task are not seen until Complete awaits all parts.
            m_Parts.Add(Task.Run(async () =>
            {
                try
                {
                    part.Position = 0;
                    var response = await m_Client.UploadPartAsync(new UploadPartRequest
                    {
                        BucketName = m_Bucket,
                        Key = m_Key,
                        UploadId = m_UploadId,
                        PartNumber = partNumber,
                        PartSize = part.Length,
                        InputStream = part
                    }, m_CancellationToken);
                    return new PartETag(partNumber, response.ETag);
                }
                finally
                {
                    // Released in finally so a failed or cancelled part frees its slot.
                    m_Slots.Release();
                }
            }));
        }

        private void AddMetadata(MetadataCollection metadata)
        {
            if (m_FileInformation != null)
            {
                metadata.AddFileInformation(m_FileInformation);
            }
        }

        private T Wait<T>(Task<T> task)
        {
            return task.GetAwaiter().GetResult();
        }

        private void Wait(Task task)
        {
            task.GetAwaiter().GetResult();
        }

        public override void Flush()
        {
        }

        public override void Close()
        {
            // Guards against a second Close, e.g. Dispose after Close, completing or aborting
            // again.
            if (!m_Closed)
            {
                m_Closed = true;
                try
                {
                    Complete();
                }
                catch (Exception)
                {
                    // Only a started multipart upload needs aborting; the abort gets no token, so
                    // it still runs after cancellation.
                    if (m_UploadId != null)
                    {
                        m_Client.AbortMultipartUploadAsync(m_Bucket, m_Key, m_UploadId).Wait();
                    }
                    // Callers get S3UploadException whatever the cause; the caught exception is
                    // not attached.
                    throw new S3UploadException();
                }
            }
            base.Close();
        }

        private void Complete()
        {
            // Cancellation before Close thus fails the upload and, if multipart, aborts it.
            m_CancellationToken.ThrowIfCancellationRequested();
            if (m_UploadId == null)
            {
                // Nothing was ever uploaded, so the whole object, possibly empty, is in m_Part;
                // AutoCloseStream false keeps the SDK from closing it.
                m_Part.Position = 0;
                var put = new PutObjectRequest { BucketName = m_Bucket, Key = m_Key, InputStream = m_Part, AutoCloseStream = false };
                AddMetadata(put.Metadata);
                Wait(m_Client.PutObjectAsync(put, m_CancellationToken));
                return;
            }

            if (m_Part.Length > 0)
            {
                UploadPart();
            }
            // Any failed part rethrows here, which makes Close abort the upload.
            var parts = Wait(Task.WhenAll(m_Parts));
            var complete = new CompleteMultipartUploadRequest { BucketName = m_Bucket, Key = m_Key, UploadId = m_UploadId };
            // S3 needs the part list in ascending part number order.
            complete.AddPartETags(parts.OrderBy(part => part.PartNumber));
            Wait(m_Client.CompleteMultipartUploadAsync(complete, m_CancellationToken));
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
