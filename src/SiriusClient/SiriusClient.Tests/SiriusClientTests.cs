/*
 * Tests SiriusClient against an in-memory HttpMessageHandler instead of the network. Each test
 * builds a client through NewClient. Its Handler records each outgoing request and its body text
 * in this instance's lists, then lets the test's respond delegate produce the reply. The test
 * class is also the client's ISiriusLogger and collects info messages and error status codes. The
 * tests cover the manifest request's shape and parsing, the per-call ignore-metering header, token
 * masking in the log, both download methods, and how timeouts differ from caller cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Sirius.Tests
{
    public class SiriusClientTests : ISiriusLogger
    {
        private const string Token = "secret-token-9876";

        /// <summary>
        /// The second package omits incremental and most file_hash fields, so parsing is also
        /// exercised with absent fields.
        /// </summary>
        private const string ResponseJson = @"{""Status"":""ok"",""Manifest"":{""product"":""app"",""build"":""7"",""semver"":""1.0.0"",""packages"":[
            {""name"":""core"",""available_packages"":[{""semver"":""1.1.0"",""channel"":""stable"",""incremental"":false,
                ""file_hash"":{""url"":""http://sirius.test/files/core.zip"",""file_size"":5,""original_filename"":""core.zip"",""content_type"":""application/zip""},
                ""md5"":""aa"",""sha256"":""bb""}]},
            {""name"":""data"",""available_packages"":[{""semver"":""2.0.0"",""channel"":""beta"",""file_hash"":{""url"":""u""},""md5"":""cc"",""sha256"":""dd""}]}]}}";

        /// <summary>
        /// xUnit creates a new instance for every test, so these lists start empty in each test.
        /// </summary>
        private readonly List<HttpRequestMessage> requests = new List<HttpRequestMessage>();
        private readonly List<string> bodies = new List<string>();
        private readonly List<string> log = new List<string>();
        private readonly List<HttpStatusCode?> errors = new List<HttpStatusCode?>();

        /// <summary>
        /// withLogger picks between the two constructors, so tests passing false also show the
        /// client working without a logger; SetBaseHttpHandler routes the client's requests to
        /// Handler.
        /// </summary>
        private SiriusClient NewClient(bool withLogger, Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> respond)
        {
            var client = withLogger ? new SiriusClient(this) : new SiriusClient();
            client.Host = new Uri("http://sirius.test");
            client.ConsumerApiToken = Token;
            client.SetBaseHttpHandler(new Handler(this, respond));
            return client;
        }

        /// <summary>
        /// Returns an already completed task whose content is the UTF-8 bytes of body; status
        /// defaults to 200 OK.
        /// </summary>
        private static Task<HttpResponseMessage> Answer(string body, HttpStatusCode status = HttpStatusCode.OK)
        {
            return Task.FromResult(new HttpResponseMessage(status) { Content = new ByteArrayContent(Encoding.UTF8.GetBytes(body)) });
        }

        private static UpdateRequest Request()
        {
            return new UpdateRequest { product = "app", semver = "1.0.0", installed_packages = new[] { new InstalledPackage { name = "core", semver = "1.0.0", channel = "stable" } } };
        }

        public void LogInfo(string message)
        {
            log.Add(message);
        }

        public void LogError(string message, HttpStatusCode? statusCode, Exception exception)
        {
            errors.Add(statusCode);
        }

        [Fact]
        public async Task CheckForUpdatesPostsRequestAndParsesManifest()
        {
            var client = NewClient(true, (r, c) => Answer(ResponseJson));

            var response = await client.CheckForUpdates(Request(), CancellationToken.None);

            // Single also asserts that one check sends exactly one HTTP request.
            var request = requests.Single();
            Assert.Equal(HttpMethod.Post, request.Method);
            Assert.Equal("http://sirius.test/api/v1/updates/manifest", request.RequestUri.ToString());
            Assert.Equal("application/json", request.Headers.Accept.Single().MediaType);
            Assert.Equal($"Token token=\"{Token}\"", request.Headers.GetValues("Authorization").Single());
            Assert.Equal("false", request.Headers.GetValues("ignore-metering").Single());
            // Only a fragment is matched, so other request fields may appear in any order; the
            // fragment shows each installed package serialized as exactly name, semver and
            // channel.
            Assert.Contains(@"""installed_packages"":[{""name"":""core"",""semver"":""1.0.0"",""channel"":""stable""}]", bodies[0]);
            Assert.Equal("ok", response.Status);
            Assert.Equal(new[] { "core", "data" }, response.Manifest.Packages.Select(p => p.Name));
            var core = response.Manifest.Packages[0].AvailablePackages.Single();
            Assert.Equal("1.1.0", core.Semver);
            Assert.Equal(5UL, core.FileHash.FileSize);
            Assert.Equal("core.zip", core.FileHash.OriginalFilename);
            Assert.Equal("aa", core.Md5);
            // A value read from the sparse second package shows it was parsed despite its missing
            // fields.
            Assert.Equal("dd", response.Manifest.Packages[1].AvailablePackages[0].Sha256);
        }

        [Fact]
        public async Task EachCheckSendsItsOwnIgnoreMeteringValue()
        {
            var client = NewClient(false, (r, c) => Answer(ResponseJson));

            // The order false, true, false would expose a "true" carried over from an earlier call
            // into the third request.
            foreach (var ignore in new[] { false, true, false })
            {
                await client.CheckForUpdates(Request(), ignore, CancellationToken.None);
            }

            Assert.Equal(new[] { "false", "true", "false" }, requests.Select(r => r.Headers.GetValues("ignore-metering").Single()));
        }

        [Fact]
        public async Task LogShowsUrlBodyAndMaskedToken()
        {
            var client = NewClient(true, (r, c) => Answer(ResponseJson));

            await client.CheckForUpdates(Request(), CancellationToken.None);

            var all = string.Join("\n", log);
            Assert.Contains("Sending request to http://sirius.test/api/v1/updates/manifest", all);
            Assert.Contains("Request content {\"product\":\"app\"", all);
            Assert.Contains("Authorization=*****9876", all);
            // The full token must never appear; the line before expects asterisks followed by only
            // its last four characters.
            Assert.DoesNotContain(Token, all);
            Assert.Contains("Response status code OK", all);
        }

        [Fact]
        public async Task DownloadFileWritesBodyAndThrowsOnNotFound()
        {
            // Only the path /a.txt gets a body; any other path gets an empty 404.
            var client = NewClient(true, (r, c) => r.RequestUri.AbsolutePath == "/a.txt" ? Answer("hello") : Answer("", HttpStatusCode.NotFound));
            var strm = new MemoryStream();

            await client.DownloadFile(new Uri("http://files.test/a.txt"), strm, CancellationToken.None);

            Assert.Equal("hello", Encoding.UTF8.GetString(strm.ToArray()));
            await Assert.ThrowsAsync<HttpRequestException>(() => client.DownloadFile(new Uri("http://files.test/missing"), strm, CancellationToken.None));
            // The 404 throws HttpRequestException and reaches LogError exactly once with its
            // status, while the successful download logs no error.
            Assert.Equal(new HttpStatusCode?[] { HttpStatusCode.NotFound }, errors);
        }

        [Fact]
        public async Task DownloadFileAsyncWritesBodyAndReportsProgress()
        {
            // A 10000-byte body, for which the test expects more than one progress report, ordered
            // and ending at 100.
            var body = new string('x', 10000);
            var client = NewClient(false, (r, c) => Answer(body));
            var strm = new MemoryStream();
            var reported = new Progress();

            await client.DownloadFileAsync(new Uri("http://files.test/big"), strm, CancellationToken.None, reported);

            Assert.Equal(body.Length, strm.Length);
            Assert.True(reported.Count > 1);
            // Equality with its sorted copy means the reported values never decrease.
            Assert.Equal(reported.OrderBy(p => p), reported);
            Assert.Equal(100d, reported.Last());
        }

        [Fact]
        public async Task TimeoutsThrowTimeoutExceptionButCancellationDoesNot()
        {
            // The reply never completes unless its token is cancelled, and Task.Delay then throws,
            // so return null is never reached.
            var client = NewClient(true, async (r, c) =>
            {
                await Task.Delay(System.Threading.Timeout.Infinite, c);
                return null;
            });
            client.Timeout = TimeSpan.FromMilliseconds(100);
            var uri = new Uri("http://files.test/slow");
            var calls = new Func<CancellationToken, Task>[]
            {
                t => client.CheckForUpdates(Request(), t),
                t => client.DownloadFile(uri, new MemoryStream(), t),
                t => client.DownloadFileAsync(uri, new MemoryStream(), t, null),
            };

            foreach (var call in calls)
            {
                // With no caller cancellation, only the client's own timeout can end the call, and
                // it must surface as TimeoutException.
                await Assert.ThrowsAsync<TimeoutException>(() => call(CancellationToken.None));
                // ThrowsAnyAsync plus IsAssignableFrom accept any OperationCanceledException
                // subtype, such as TaskCanceledException, which keeps a caller's cancellation
                // distinguishable from a timeout.
                var cancelled = await Assert.ThrowsAnyAsync<Exception>(() => call(new CancellationToken(true)));
                Assert.IsAssignableFrom<OperationCanceledException>(cancelled);
            }

            // Timeout is changed after the client has already sent requests, and every call must
            // still end in TimeoutException.
            client.Timeout = TimeSpan.FromMilliseconds(200);
            foreach (var call in calls)
            {
                await Assert.ThrowsAsync<TimeoutException>(() => call(CancellationToken.None));
            }
        }

        private class Handler : HttpMessageHandler
        {
            private readonly SiriusClientTests test;
            private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> respond;

            public Handler(SiriusClientTests test, Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> respond)
            {
                this.test = test;
                this.respond = respond;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                test.requests.Add(request);
                // The body is read before the reply is produced; requests without content, such as
                // downloads, record null so bodies stays aligned with requests.
                test.bodies.Add(request.Content == null ? null : await request.Content.ReadAsStringAsync());
                return await respond(request, cancellationToken);
            }
        }

        /// <summary>
        /// Keeps every reported value in arrival order, and being a List it lets the test use LINQ
        /// on them.
        /// </summary>
        private class Progress : List<double>, IProgress<double>
        {
            public void Report(double value)
            {
                Add(value);
            }
        }
    }
}
