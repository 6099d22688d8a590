/*
 * Wraps object-storage operations on the configured bucket: upload with a public-read ACL, list
 * keys under a prefix, download one object into a byte array, and delete. Every method creates its
 * own client through Init and disposes it when done, so no client state is shared between calls.
 * Only the bucket name and link settings are common, and they are re-read from app settings on
 * each access. Blocking variants wait on the SDK's async calls and the async variants await them;
 * upload, list and delete turn exceptions into false or null, while download lets them reach the
 * caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Sellerix.Logger;

namespace Sellerix.Bundles.AWS.S3
{
    public static class Client
    {
        /// <summary>
        /// Re-read on every access. A missing or empty setting throws from ConfigSettings; the Try
        /// and Get methods catch this, but the download methods do not.
        /// </summary>
        private static string BucketName => ConfigSettings.GetStringFromAppSetting("AWSBucketName");
        private static string AWSLink => ConfigSettings.GetStringFromAppSetting("AWSLink");
        
        /// <summary>
        /// No credentials or region are passed, so the SDK's default resolution chain supplies
        /// them; each caller disposes the returned client.
        /// </summary>
        private static AmazonS3Client Init()
        {
            return new AmazonS3Client();
        }

        /// <summary>
        /// Returns true once the transfer finishes, and false after logging any failure, including
        /// a missing bucket setting.
        /// </summary>
        public static bool TryUploadFile(Stream stream, string keyName)
        {
            try
            {
                using (var client = Init())
                {
                    // x-amz-acl with public-read is the S3 canned ACL that makes the stored object
                    // readable without credentials.
                    var uploadRequest = new TransferUtilityUploadRequest
                    {
                        InputStream = stream,
                        BucketName = BucketName,
                        Key = keyName,
                        Headers =
                        {
                            ["x-amz-acl"] = "public-read"
                        }
                    };
                    // The transfer utility is disposed before the client it wraps, because the
                    // inner using block closes first.
                    using (var fileTransferUtility = new TransferUtility(client))
                    {
                        fileTransferUtility.Upload(uploadRequest);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Same request as TryUploadFile but awaited; exceptions are still caught and logged,
        /// giving false.
        /// </summary>
        public static async Task<bool> TryUploadFileAsync(Stream stream, string keyName)
        {
            try
            {
                using (var client = Init())
                {
                    var uploadRequest = new TransferUtilityUploadRequest
                    {
                        InputStream = stream,
                        BucketName = BucketName,
                        Key = keyName,
                        Headers =
                        {
                            ["x-amz-acl"] = "public-read"
                        }
                    };
                    using (var fileTransferUtility = new TransferUtility(client))
                    {
                        await fileTransferUtility.UploadAsync(uploadRequest);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns null on any failure and an empty array when nothing matches, so callers must
        /// check for null separately.
        /// </summary>
        public static string[] GetFiles(string prefix)
        {
            try
            {
                using (var client = Init())
                {
                    // The listing prefix joins AWSLink, the bucket name and the caller's prefix
                    // with slashes: AWSLink "a", bucket "b" and prefix "c" give "a/b/c", and only
                    // keys starting with that string come back.
                    var request = new ListObjectsRequest
                    {
                        BucketName = BucketName,
                        Prefix = AWSLink + "/" + BucketName + "/" + prefix
                    };
                    // Waiting on Result wraps SDK failures in an AggregateException, which the
                    // catch still handles. Only this one listing response is read; truncated
                    // results are not continued.
                    var result = client.ListObjectsAsync(request).Result;
                    return result.S3Objects.Select(x => x.Key).ToArray();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return null;
            }
        }

        public static async Task<string[]> GetFilesAsync(string prefix)
        {
            try
            {
                using (var client = Init())
                {
                    var request = new ListObjectsRequest
                    {
                        BucketName = BucketName,
                        Prefix = AWSLink + "/" + BucketName + "/" + prefix
                    };
                    // Awaiting rethrows the SDK exception unwrapped; null still signals failure to
                    // the caller.
                    var result = await client.ListObjectsAsync(request);
                    return result.S3Objects.Select(x => x.Key).ToArray();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Treats prefix as an exact object key and buffers the whole object in memory. With no try
        /// block, missing settings, absent keys and network errors reach the caller, wrapped in
        /// AggregateException because of Result.
        /// </summary>
        public static byte[] DownloadFiles(string prefix)
        {
            using (var client = Init())
            {
                var request = new GetObjectRequest
                {
                    BucketName = BucketName,
                    Key = prefix
                };
                using (var result = client.GetObjectAsync(request).Result)
                using (var ms = new MemoryStream())
                {
                    result.ResponseStream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        public static async Task<byte[]> DownloadFilesAsync(string prefix)
        {
            using (var client = Init())
            {
                var request = new GetObjectRequest
                {
                    BucketName = BucketName,
                    Key = prefix
                };
                // Here await rethrows the original SDK exception instead of an AggregateException.
                using (var result = await client.GetObjectAsync(request))
                using (var ms = new MemoryStream())
                {
                    result.ResponseStream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Failures give false without being logged, unlike the upload and list methods.
        /// </summary>
        public static bool TryDeleteFile(string keyName)
        {
            try
            {
                using (var client = Init())
                {
                    var request = new DeleteObjectRequest
                    {
                        BucketName = BucketName,
                        Key = keyName
                    };
                    // The response is discarded; getting past this call without an exception is
                    // what counts as success.
                    _ = client.DeleteObjectAsync(request).Result;
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static async Task<bool> TryDeleteFileAsync(string keyName)
        {
            try
            {
                using (var client = Init())
                {
                    var request = new DeleteObjectRequest
                    {
                        BucketName = BucketName,
                        Key = keyName
                    };
                    await client.DeleteObjectAsync(request);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
