/*
 * Runs the S3 storage code against a local S3 server: Bucket's writes, copies, listings and file
 * information, S3ClientProvider's connection checks, the storage browser dialog's view model and
 * the engine's UpdateS3Buckets. xUnit makes a new instance for each test, so the constructor gives
 * each test its own server bucket and temporary folder, and Dispose deletes that folder. Local
 * files hold seeded random bytes, and AssertReadsBack compares what the bucket returns with them.
 * Tests that change state shared beyond the instance (the CloudIntegration settings, the server's
 * key checks, registry values) put it back in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Amazon.S3;
using Amazon.S3.Model;
using BrateNix;
using BusinessLogic.Engine;
using DialogComponent;
using FenleNex.Win.SharedDependencies.S3Controller.Client;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.Constants;
using FenleNex.Win.SharedDependencies.StorageBrowserDialog.ViewModels;
using IBusinessLogic.Entities.FileSystem;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Storage;
using Microsoft.Win32;
using Xunit;

namespace Offload.Tests
{
    /// <summary>
    /// S3 buckets on the local S3 server (moto_server on 127.0.0.1, port S3_PORT or 5123, started
    /// by .ci/run), each test on a new bucket of its own.
    /// </summary>
    public class BucketTests : IDisposable
    {
        private static readonly string Endpoint = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("S3_PORT") ?? "5123");
        /// <summary>
        /// Any pair works while the server checks no keys; each client and Bucket in these tests
        /// uses this pair except the pairs built from NewUserKeys in the key-check test.
        /// </summary>
        private const string AccessKey = "offload";
        private const string SecretKey = "offload-secret";
        /// <summary>
        /// The Guid "N" format gives 32 lowercase hex digits, so the name is 40 characters of
        /// lowercase letters, digits and hyphens, within S3's 3 to 63 character bucket rule even
        /// with the "-missing" (48) or "-other" (46) suffixes the tests add.
        /// </summary>
        private readonly string m_BucketName = "offload-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// A new folder under the system temp path for each instance, holding the files LocalFile
        /// writes.
        /// </summary>
        private readonly string m_Root = Path.Combine(Path.GetTempPath(), "bucket-" + Guid.NewGuid().ToString("N"));

        public BucketTests()
        {
            // Made here because LocalFile writes into it without creating it.
            Directory.CreateDirectory(m_Root);
            // The server checks no keys until a test turns its checks on.
            using (var client = new AmazonS3Client(AccessKey, SecretKey, new AmazonS3Config { ServiceURL = Endpoint }))
            {
                // The constructor cannot await, so it blocks on the task; if the server is down
                // the test fails here before its body runs.
                client.PutBucketAsync(m_BucketName).GetAwaiter().GetResult();
            }
        }

        public void Dispose()
        {
            Directory.Delete(m_Root, true);
        }

        private Bucket NewBucket()
        {
            // Each test builds its Bucket through this, so it reads and writes the server bucket
            // the constructor made, with the shared keys.
            return new Bucket("S3Bucket_" + m_BucketName, S3ProviderType.GENERIC, Endpoint, m_BucketName, null, "Cloud", AccessKey, SecretKey);
        }

        private string LocalFile(string name, int size)
        {
            var path = Path.Combine(m_Root, name);
            var data = new byte[size];
            // Seeding with the size makes the bytes repeat from run to run for a given size.
            new Random(size).NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// The object lists in its folder, reads back as the local file, and keeps the local
        /// file's size and times.
        /// </summary>
        private static void AssertReadsBack(Bucket bucket, string path, string localFile)
        {
            // The listing of the folder Path.GetDirectoryName gives for the object must hold the
            // object's path exactly as given; GetItemsFromDirectoryListsFoldersAndFiles shows
            // listed paths are relative to the bucket.
            Assert.True(bucket.GetItemsFromDirectory(Path.GetDirectoryName(path), out var files, out _, out _, out _, out _));
            Assert.Contains(path, files);

            var information = bucket.GetFileInformation(path);
            // Size and both times must equal the local file's to the tick, so the bucket has to
            // keep the values it was given and return them unchanged.
            Assert.Equal(new FileInfo(localFile).Length, information.Size);
            Assert.Equal(File.GetLastWriteTimeUtc(localFile), information.LastWriteTimeUtc);
            Assert.Equal(File.GetCreationTimeUtc(localFile), information.CreationTimeUtc);

            // Reads the whole object back through the stream provider, the same one that wrote it
            // in two of the three callers, and compares byte for byte.
            using (var input = bucket.StreamProvider.GetStream(path, FileMode.Open, FileAccess.Read))
            using (var copy = new MemoryStream())
            {
                input.CopyTo(copy);
                Assert.Equal(File.ReadAllBytes(localFile), copy.ToArray());
            }
        }

        private void WriteThroughStreamProvider(Bucket bucket, string path, string localFile)
        {
            // The FileInformation of the local file carries its size and times, which
            // AssertReadsBack expects back; the object is read right after this returns, so the
            // upload must be complete once the output stream is disposed at the end of the using
            // block.
            using (var output = bucket.StreamProvider.GetOutputStream(path, new FileInformation(localFile), 64 * 1024, false, false))
            using (var input = File.OpenRead(localFile))
            {
                // Copies in 64 KiB chunks, the same size passed to GetOutputStream above.
                input.CopyTo(output, 64 * 1024);
            }
        }

        /// <summary>
        /// Posts to the server's own API (moto's /moto-api/ or, with a made-up signature the server
        /// reads only to find the service while it checks no keys, its IAM).
        /// </summary>
        private static string Post(string path, string body, string contentType, string authorization = null)
        {
            // WebClient's UploadString sends a POST and throws WebException for an error status,
            // so a refused call fails the test.
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = contentType;
                if (authorization != null)
                {
                    client.Headers[HttpRequestHeader.Authorization] = authorization;
                }
                return client.UploadString(Endpoint + path, body);
            }
        }

        /// <summary>
        /// After this many requests the server checks every request's keys; returns the count it
        /// had.
        /// </summary>
        private static string SetServerChecksKeysAfter(string count)
        {
            // The body is the count as plain text; "0" turns the checks on from the next request.
            var response = Post("/moto-api/reset-auth", count, "text/plain");
            // The answer is JSON; the regex takes the earlier count from its
            // "PREVIOUS_INITIAL_NO_AUTH_ACTION_COUNT" field so the caller can restore it.
            return Regex.Match(response, "\"PREVIOUS_INITIAL_NO_AUTH_ACTION_COUNT\": \"([^\"]*)\"").Groups[1].Value;
        }

        /// <summary>
        /// A user of the server's IAM and its keys.
        /// </summary>
        private static Tuple<string, string> NewUserKeys()
        {
            var user = "offload-" + Guid.NewGuid().ToString("N");
            var iam = "AWS4-HMAC-SHA256 Credential=none/20260101/us-east-1/iam/aws4_request, SignedHeaders=host, Signature=none";
            // The user must exist before CreateAccessKey names it, so the two posts run in this
            // order.
            Post("/", "Action=CreateUser&Version=2010-05-08&UserName=" + user, "application/x-www-form-urlencoded", iam);
            var keys = Post("/", "Action=CreateAccessKey&Version=2010-05-08&UserName=" + user, "application/x-www-form-urlencoded", iam);
            // Both answers are XML; the access key id and the secret are cut out with non-greedy
            // regexes and become Item1 and Item2.
            return Tuple.Create(Regex.Match(keys, "<AccessKeyId>(.*?)</AccessKeyId>").Groups[1].Value, Regex.Match(keys, "<SecretAccessKey>(.*?)</SecretAccessKey>").Groups[1].Value);
        }

        [Fact]
        public void CheckConnectionAnswersOkForGoodKeysAndTheWrongKeyStatusForBadOnes()
        {
            // Made while the server still checks no keys, which NewUserKeys' made-up signature
            // needs.
            var keys = NewUserKeys();

            // OK and BUCKET_DOES_NOT_EXIST are checked with the key checks still off, so they
            // depend on the bucket name alone.
            Assert.Equal(ConnectionStatus.OK, S3ClientProvider.GetS3Client(Endpoint, m_BucketName, AccessKey, SecretKey).CheckConnection());
            Assert.Equal(ConnectionStatus.BUCKET_DOES_NOT_EXIST, S3ClientProvider.GetS3Client(Endpoint, m_BucketName + "-missing", AccessKey, SecretKey).CheckConnection());
            // Keeps the server's earlier count for the finally block, which runs even when an
            // assert fails, so the server does not stay checking keys for later tests.
            var previous = SetServerChecksKeysAfter("0");
            try
            {
                // An access key id the server's IAM does not know, paired with a real secret, must
                // give WRONG_ACCESSKEY.
                Assert.Equal(ConnectionStatus.WRONG_ACCESSKEY, S3ClientProvider.GetS3Client(Endpoint, m_BucketName, "AKIAOFFLOADUNKNOWN00", keys.Item2).CheckConnection());
                // While it checks keys the server refuses this SDK's signature for any secret, the
                // right one too: it leaves out the User-Agent header, which the SDK signs. So OK
                // is asked for above, with the checks off.
                Assert.Equal(ConnectionStatus.WRONG_SECRETKEY, S3ClientProvider.GetS3Client(Endpoint, m_BucketName, keys.Item1, "wrong" + keys.Item2).CheckConnection());
            }
            finally
            {
                SetServerChecksKeysAfter(previous);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task CheckConnectionAnswersNoWritePermissionWhenOnlyAnotherAccountMayWrite()
        {
            using (var client = new AmazonS3Client(AccessKey, SecretKey, new AmazonS3Config { ServiceURL = Endpoint }))
            {
                // The keys' account, the bucket's owner, keeps read; another account gets full control.
                var acl = (await client.GetACLAsync(m_BucketName)).AccessControlList;
                // Cleared first, so no grant from the bucket's creation still gives the owner
                // write.
                acl.Grants.Clear();
                acl.AddGrant(new S3Grantee { CanonicalUser = acl.Owner.Id }, S3Permission.READ);
                // Full control goes to a canonical user id other than the owner's, so the bucket
                // still has a writer, just not the keys' account.
                acl.AddGrant(new S3Grantee { CanonicalUser = "79a59df900b949e55d96a1e698fbacedfd6e09d98eacf8f8d5218e7cd47ef2be" }, S3Permission.FULL_CONTROL);
                // Replaces the bucket's whole ACL with the edited list.
                await client.PutACLAsync(new PutACLRequest { BucketName = m_BucketName, AccessControlList = acl });
            }

            // The bucket belongs to this test alone, so its ACL is not put back.
            Assert.Equal(ConnectionStatus.NO_WRITE_PERMISSION, S3ClientProvider.GetS3Client(Endpoint, m_BucketName, AccessKey, SecretKey).CheckConnection());
        }

        [Fact]
        public void AFileWrittenThroughTheStreamProviderReadsBackWithItsFileInformation()
        {
            var bucket = NewBucket();
            // 100 KiB, written through one output stream.
            var localFile = LocalFile("clip.mov", 100 * 1024);

            WriteThroughStreamProvider(bucket, @"day1\clip.mov", localFile);

            AssertReadsBack(bucket, @"day1\clip.mov", localFile);
        }

        [Fact]
        public void AFileWrittenInPartsThroughTheStreamProviderReadsBackWithItsFileInformation()
        {
            // SettingProvider.Instance is shared by the whole test run, so the old values are read
            // first and put back in the finally block.
            var cloudIntegration = SettingProvider.Instance.GetSetting("CloudIntegration");
            var partSize = cloudIntegration.GetValue<long>("PartSize");
            var concurrency = cloudIntegration.GetValue<int>("Concurrency");
            // S3's smallest part (all but the last) is 5 MiB; three parts, two at a time.
            cloudIntegration.SetValue(5 * 1024 * 1024L, "PartSize");
            cloudIntegration.SetValue(2, "Concurrency");
            try
            {
                var bucket = NewBucket();
                // 11 MiB + 5 bytes = 11534341 bytes; with 5 MiB (5242880 byte) parts that is two
                // full parts and a last one of 1048581 bytes.
                var localFile = LocalFile("large.mov", 11 * 1024 * 1024 + 5);

                WriteThroughStreamProvider(bucket, @"day1\large.mov", localFile);

                AssertReadsBack(bucket, @"day1\large.mov", localFile);
            }
            finally
            {
                // Restored even when the upload or an assert fails, so later tests see the old
                // part size and concurrency.
                cloudIntegration.SetValue(partSize, "PartSize");
                cloudIntegration.SetValue(concurrency, "Concurrency");
            }
        }

        [Fact]
        public void AFileCopiedToTheBucketReadsBackWithItsFileInformation()
        {
            var bucket = NewBucket();
            var localFile = LocalFile("clip2.mov", 4096);

            // CopyFile returns true on success; the destination is two folders deep.
            Assert.True(bucket.CopyFile(localFile, @"day2\A001\clip2.mov"));

            AssertReadsBack(bucket, @"day2\A001\clip2.mov", localFile);
        }

        [Fact]
        public void GetItemsFromDirectoryListsFoldersAndFiles()
        {
            var bucket = NewBucket();
            var localFile = LocalFile("clip.mov", 10);
            // Objects at the root, one folder down and two folders down, to check that a listing
            // shows only direct children.
            bucket.CopyFile(localFile, "notes.txt");
            bucket.CopyFile(localFile, @"day1\a.mov");
            bucket.CopyFile(localFile, @"day1\cards\b.mov");

            // An empty path lists the bucket's root: only notes.txt as a file and only day1 as a
            // folder, not day1\cards.
            Assert.True(bucket.GetItemsFromDirectory(string.Empty, out var files, out var directories, out _, out _, out _));
            Assert.Equal(new[] { "notes.txt" }, files);
            Assert.Equal(new[] { "day1" }, directories);
            // A path starting with the bucket's name lists the folder below it, and results come
            // back relative to the bucket, without its name.
            Assert.True(bucket.GetItemsFromDirectory(m_BucketName + @"\day1", out files, out directories, out _, out _, out _));
            Assert.Equal(new[] { @"day1\a.mov" }, files);
            Assert.Equal(new[] { @"day1\cards" }, directories);
        }

        [Fact]
        public void AnUpdatedBucketListsTheFilesOfTheBucketItNowNames()
        {
            var bucket = NewBucket();
            // A second server bucket, filled through a separate Bucket object, so its file is the
            // only one a listing of it can show.
            var otherName = m_BucketName + "-other";
            using (var client = new AmazonS3Client(AccessKey, SecretKey, new AmazonS3Config { ServiceURL = Endpoint }))
            {
                client.PutBucketAsync(otherName).GetAwaiter().GetResult();
            }
            new Bucket("S3Bucket_" + otherName, S3ProviderType.GENERIC, Endpoint, otherName, null, "Other", AccessKey, SecretKey).CopyFile(LocalFile("clip.mov", 10), "clip.mov");

            // Points the first Bucket at the other server bucket; the listing below can only come
            // from there, since the test's own bucket holds no objects.
            bucket.UpdateBucket(Endpoint, otherName, null, "Other", AccessKey, SecretKey);

            Assert.True(bucket.GetItemsFromDirectory(string.Empty, out var files, out _, out _, out _, out _));
            Assert.Equal(new[] { "clip.mov" }, files);
        }

        [Fact]
        public void ABucketsDataIsWhatIsNoLongerAvailable()
        {
            var bucket = NewBucket();

            // With long.MaxValue − 1000 available, 1000 are expected in use: TotalBytesOfData is
            // taken as long.MaxValue minus BytesAvailable, so the test treats the bucket's whole
            // size as long.MaxValue.
            bucket.BytesAvailable = long.MaxValue - 1000;

            Assert.Equal(1000, bucket.TotalBytesOfData);
        }

        /// <summary>
        /// Stands in for the dialog window: it only holds DialogResult, so the test can read what
        /// the view model sets there.
        /// </summary>
        private class TestDialog : IDialog
        {
            public bool? DialogResult { get; set; }
        }

        [Fact]
        public void TheStorageBrowserExpandsTheBucketMakesANewFolderAndReturnsTheSelectedPath()
        {
            var bucket = NewBucket();
            var localFile = LocalFile("clip.mov", 10);
            bucket.CopyFile(localFile, @"day1\a.mov");
            bucket.CopyFile(localFile, @"day2\b.mov");
            // The view model reports through this service; its Dialog and DialogCallbackResult are
            // read after SelectClick.
            var dialogService = new DialogServiceComponent { Dialog = new TestDialog() };

            // Opened on the bucket's index root in folder view.
            var viewModel = new StorageBrowserDialogViewModel(bucket.IndexRoot, ViewMode.Folders, dialogService);
            var root = viewModel.StorageBrowserVM.TreeviewRoot[0];
            // The root is expanded on opening, and its children are the bucket's folders in the
            // order day1, day2.
            Assert.True(root.IsExpanded);
            Assert.Equal(new[] { "day1", "day2" }, root.Children.Select(child => child.Name));

            // Selecting day2 makes it the parent of the folder NewFolderClick makes.
            root.Children[1].IsSelected = true;
            viewModel.NewFolderClick.Execute(null);
            viewModel.SelectClick.Execute(null);

            // day2 holds b.mov, yet its only child is the new folder, so the folder view lists no
            // files.
            Assert.Equal(new[] { "New folder" }, root.Children[1].Children.Select(child => child.Name));
            // The result is the new folder's path relative to the bucket, not that of day2, which
            // was selected before NewFolderClick.
            Assert.Equal(@"day2\New folder", dialogService.DialogCallbackResult);
            // The view model sets the dialog's result to true on selection.
            Assert.True(dialogService.Dialog.DialogResult);
        }

        [Fact]
        public async System.Threading.Tasks.Task WithTheLicenceRefusedUpdateS3BucketsRemovesTheBuckets()
        {
            // The engine is one shared instance, so the test adds to its lists and counts on
            // UpdateS3Buckets to take the buckets out again.
            var engine = SFIEngineProvider.Instance;
            var cloudIntegration = SettingProvider.Instance.GetSetting("CloudIntegration");
            var list = cloudIntegration.GetValue<string[]>("List");
            // A unique settings entry name, so this configuration cannot overwrite another's.
            var entry = "Offload" + Guid.NewGuid().ToString("N");
            // The bucket as configured; its Id names the registry key the credentials below go
            // under.
            var configured = new LocalS3Bucket(null, Endpoint, m_BucketName, null, "Cloud", AccessKey, SecretKey);
            // A bucket the engine has from before the licence was refused.
            var connected = NewBucket();
            // A connected bucket and its node among the unused ones, both of which UpdateS3Buckets
            // must take out.
            engine.ConnectedStorage.Add(connected);
            engine.Unused.Add(new Node(connected, NodeLocation.Unused));
            // The entry holds the configured buckets as a JSON array, and List gets the entry's
            // name added.
            cloudIntegration.SetValue(Newtonsoft.Json.JsonConvert.SerializeObject(new[] { configured }), entry);
            cloudIntegration.SetValue(list.Concat(new[] { entry }).ToArray(), "List");
            // Stores the keys as UserName and Secret under the credentials key named by the
            // bucket's Id.
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Hedge\Credentials\" + configured.Id, "UserName", AccessKey);
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Hedge\Credentials\" + configured.Id, "Secret", SecretKey);
            try
            {
                // The configured bucket itself is reachable with its stored keys.
                Assert.Equal(ConnectionStatus.OK, S3ClientProvider.GetS3Client(configured.Address, configured.Location, AccessKey, SecretKey).CheckConnection());

                // Since the configured bucket answers OK, the removal checked below cannot come
                // from a failed connection.
                await engine.UpdateS3Buckets();

                // No Bucket of any kind may remain, neither the one added above nor one made from
                // the configured entry.
                Assert.DoesNotContain(engine.ConnectedStorage, storage => storage is Bucket);
                Assert.DoesNotContain(engine.Unused, node => node.Storage is Bucket);
            }
            finally
            {
                // Puts List back first, then deletes the entry's value and the credentials key
                // straight from the registry under the current user.
                cloudIntegration.SetValue(list, "List");
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Hedge\CloudIntegration", true))
                {
                    key.DeleteValue(entry);
                }
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Hedge\Credentials\" + configured.Id);
            }
        }
    }
}
