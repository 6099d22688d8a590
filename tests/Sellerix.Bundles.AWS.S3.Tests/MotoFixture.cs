/*
 * Starts moto's S3 server on a free port of this machine, points the AWS SDK at it through the
 * environment, creates the bucket named in App.config, and ends the server when the tests end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;

namespace Sellerix.Bundles.AWS.S3.Tests
{
    /// <summary>
    /// Created once by xUnit for ClientTests and disposed after its last test, so the server,
    /// bucket and S3 client are shared by all of them.
    /// </summary>
    public sealed class MotoFixture : IDisposable
    {
        private readonly Process _server;
        private readonly HttpClient _http = new HttpClient();
        private readonly string _endpoint;
        public string Bucket { get; } = ConfigSettings.GetStringFromAppSetting("AWSBucketName");
        public AmazonS3Client S3 { get; }

        public MotoFixture()
        {
            // Port 0 lets the system pick a free port; the listener is stopped right away so moto
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _endpoint = "http://127.0.0.1:" + port;
            _server = Process.Start(new ProcessStartInfo("python3", $"-m moto.server -H 127.0.0.1 -p {port}")
            {
                RedirectStandardError = true
            });
            // The handler discards moto's stderr; reading it asynchronously keeps the pipe drained
            // so the server does not stall on a full buffer.
            _server.ErrorDataReceived += (_, _) => { };
            _server.BeginErrorReadLine();
            // Polls every 200 ms and gives up after 150 failed tries, about 30 seconds.
            for (var tries = 0; !Answers(); tries++)
            {
                if (tries == 150) throw new TimeoutException("moto's S3 server did not answer at " + _endpoint);
                Thread.Sleep(200);
            }

            // The AWS SDK reads these variables when a client is built: fake credentials, a fixed
            // region, no EC2 metadata lookup, and S3 requests sent to moto; any client built later
            // in this process with default settings reads them too.
            Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "test");
            Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "test");
            Environment.SetEnvironmentVariable("AWS_REGION", "us-east-1");
            Environment.SetEnvironmentVariable("AWS_EC2_METADATA_DISABLED", "true");
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", _endpoint);
            S3 = new AmazonS3Client();
            CreateBucket().Wait();
        }

        /// <summary>
        /// Any HTTP response, even an error status, counts as up; only a failed request, which
        /// .Result wraps in an AggregateException, gives false.
        /// </summary>
        private bool Answers()
        {
            try
            {
                _http.GetAsync(_endpoint).Result.Dispose();
                return true;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        public Task CreateBucket() => S3.PutBucketAsync(new PutBucketRequest { BucketName = Bucket });

        /// <summary>Wipes everything on the server, the bucket included.</summary>
        public async Task Reset() =>
            (await _http.PostAsync(_endpoint + "/moto-api/reset", null)).EnsureSuccessStatusCode();

        /// <summary>
        /// Stores under the key exactly as given, with no link or bucket prefix.
        /// </summary>
        public Task Put(string key, byte[] bytes) =>
            S3.PutObjectAsync(new PutObjectRequest { BucketName = Bucket, Key = key, InputStream = new MemoryStream(bytes) });

        public async Task<byte[]> Get(string key)
        {
            using var response = await S3.GetObjectAsync(Bucket, key);
            using var ms = new MemoryStream();
            await response.ResponseStream.CopyToAsync(ms);
            return ms.ToArray();
        }

        public void Dispose()
        {
            S3.Dispose();
            _http.Dispose();
            // Kill(true) ends the whole process tree started for moto.
            _server.Kill(true);
            _server.Dispose();
        }
    }
}
