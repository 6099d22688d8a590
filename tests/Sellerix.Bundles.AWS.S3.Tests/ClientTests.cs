/*
 * Runs Client's upload, list, download and delete calls, each in blocking and async form, against
 * the moto server that MotoFixture shares across the class, then checks the bucket directly
 * through the fixture's own S3 client. Upload, download and delete use the key as passed, while
 * listing is expected to return full keys under link, bucket and prefix. The last test wipes the
 * server so every call fails, then recreates the bucket.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using Xunit;

namespace Sellerix.Bundles.AWS.S3.Tests
{
    public class ClientTests : IClassFixture<MotoFixture>
    {
        /// <summary>
        /// Grantee URI of the S3 AllUsers group; a READ grant to it is how a public-read object
        /// shows up in its ACL.
        /// </summary>
        private const string AllUsers = "http://acs.amazonaws.com/groups/global/AllUsers";
        private readonly MotoFixture _moto;
        private readonly string _root;

        public ClientTests(MotoFixture moto)
        {
            _moto = moto;
            // Link, bucket name and a slash, so a file under list/ is expected to be listed as
            // link + "/" + bucket + "/list/a.txt".
            _root = ConfigSettings.GetStringFromAppSetting("AWSLink") + "/" + moto.Bucket + "/";
        }

        private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

        [Fact]
        public async Task UploadStoresTheBytesWithPublicRead()
        {
            Assert.True(Client.TryUploadFile(new MemoryStream(Bytes("sync")), "upload/sync.txt"));
            Assert.True(await Client.TryUploadFileAsync(new MemoryStream(Bytes("async")), "upload/async.txt"));

            foreach (var name in new[] { "sync", "async" })
            {
                var key = "upload/" + name + ".txt";
                Assert.Equal(Bytes(name), await _moto.Get(key));
                var acl = await _moto.S3.GetACLAsync(new GetACLRequest { BucketName = _moto.Bucket, Key = key });
                Assert.Contains(acl.AccessControlList.Grants,
                    g => g.Grantee.URI == AllUsers && g.Permission == S3Permission.READ);
            }
        }

        [Fact]
        public async Task ListGivesTheKeysUnderLinkBucketAndPrefix()
        {
            await _moto.Put(_root + "list/a.txt", Bytes("a"));
            await _moto.Put(_root + "list/b.txt", Bytes("b"));
            // Stored without the link-and-bucket root, so it must not appear in the list/ results
            // even though its key starts with list/.
            await _moto.Put("list/outside.txt", Bytes("c"));
            var expected = new[] { _root + "list/a.txt", _root + "list/b.txt" };

            // Sorted before comparing, so the assertion does not depend on the order in which the
            // keys come back.
            Assert.Equal(expected, Client.GetFiles("list/").OrderBy(k => k));
            Assert.Equal(expected, (await Client.GetFilesAsync("list/")).OrderBy(k => k));
            // No match gives an empty collection, unlike a failed call, which gives null.
            Assert.Empty(Client.GetFiles("nothing/"));
            Assert.Empty(await Client.GetFilesAsync("nothing/"));
        }

        [Fact]
        public async Task DownloadGivesTheExactBytesAndThrowsForAMissingKey()
        {
            // Includes 0 and values above 127, which a round trip through text would change.
            var bytes = new byte[] { 0, 1, 2, 250, 255 };
            await _moto.Put("download/file.bin", bytes);

            Assert.Equal(bytes, Client.DownloadFiles("download/file.bin"));
            Assert.Equal(bytes, await Client.DownloadFilesAsync("download/file.bin"));
            // The blocking download is expected to surface the service error wrapped in an
            // AggregateException, and the async one to throw it directly.
            var blocking = Assert.Throws<AggregateException>(() => Client.DownloadFiles("download/missing.bin"));
            Assert.IsType<AmazonS3Exception>(blocking.InnerException);
            await Assert.ThrowsAsync<AmazonS3Exception>(() => Client.DownloadFilesAsync("download/missing.bin"));
        }

        [Fact]
        public async Task DeleteRemovesTheObject()
        {
            await _moto.Put("delete/sync.txt", Bytes("sync"));
            await _moto.Put("delete/async.txt", Bytes("async"));

            Assert.True(Client.TryDeleteFile("delete/sync.txt"));
            Assert.True(await Client.TryDeleteFileAsync("delete/async.txt"));
            var left = await _moto.S3.ListObjectsAsync(new ListObjectsRequest { BucketName = _moto.Bucket, Prefix = "delete/" });
            Assert.Empty(left.S3Objects);
        }

        [Fact]
        public async Task FailedCallsGiveFalseOrNull()
        {
            // Reset removes the bucket too, so each call below fails at the server; the finally
            // block recreates it because the fixture, and with it the bucket, is shared with the
            // other tests.
            await _moto.Reset();
            try
            {
                Assert.False(Client.TryUploadFile(new MemoryStream(Bytes("x")), "failed.txt"));
                Assert.False(await Client.TryUploadFileAsync(new MemoryStream(Bytes("x")), "failed.txt"));
                Assert.Null(Client.GetFiles(""));
                Assert.Null(await Client.GetFilesAsync(""));
                Assert.False(Client.TryDeleteFile("failed.txt"));
                Assert.False(await Client.TryDeleteFileAsync("failed.txt"));
            }
            finally
            {
                await _moto.CreateBucket();
            }
        }
    }
}
