/*
 * Exposes one S3 object as a forward-only, read-only stream. The GET request is sent lazily and
 * synchronously by the first Read or Length access, and its response is kept until disposal;
 * Position only counts bytes read.
 */
using System;
using System.IO;
using System.Threading;
using Amazon.S3;
using Amazon.S3.Model;

namespace FenleNex.Win.SharedDependencies.S3Controller.Transfer
{
    /// <summary>
    /// Reads one object; the request is made on the first read.
    /// </summary>
    public class S3DownloadStream : Stream
    {
        private readonly IAmazonS3 m_Client;
        private readonly string m_Bucket;
        private readonly string m_Key;
        private readonly CancellationToken m_CancellationToken;
        private GetObjectResponse m_Response;
        private long m_Position;

        public S3DownloadStream(IAmazonS3 client, string bucket, string keyName, CancellationToken cancellationToken)
        {
            m_Client = client;
            m_Bucket = bucket;
            // The key is normalised as a file path before any request uses it.
            m_Key = keyName.ParseToS3Path(isDirectory: false);
            m_CancellationToken = cancellationToken;
        }

        /// <summary>
        /// The request blocks the calling thread; if it throws, m_Response stays null and the next
        /// access sends it again. The token cancels only this request.
        /// </summary>
        private GetObjectResponse Response => m_Response ?? (m_Response = m_Client.GetObjectAsync(m_Bucket, m_Key, m_CancellationToken).GetAwaiter().GetResult());

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => Response.ContentLength;

        public override long Position
        {
            get => m_Position;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // May return fewer bytes than asked; 0 marks the end of the object.
            var read = Response.ResponseStream.Read(buffer, offset, count);
            m_Position += read;
            return read;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Null when nothing was ever read, so disposing an unread stream sends no request.
                m_Response?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
