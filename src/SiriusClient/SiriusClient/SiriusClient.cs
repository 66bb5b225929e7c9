/*
 * Talks to an update service over HTTP. CheckForUpdates posts a JSON UpdateRequest and returns the
 * parsed UpdateResponse; DownloadFile and DownloadFileAsync copy a URL's body into a caller's
 * stream. Two lazily built HttpClient instances are kept: one set up for the service with base
 * address and headers, and one plain client for downloads. Both wrap the shared base handler,
 * through the logging handler when a logger exists. Each call rebuilds its client when Timeout no
 * longer matches, and turns an HttpClient timeout into TimeoutException while letting caller
 * cancellation through.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Sirius
{
    public class SiriusClient
    {
        private readonly ISiriusLogger logger;
        private HttpClient downloadClient;

        private HttpClient siriusHttpClient;

        /// <summary>
        /// Shared by every client getClient builds; it is replaced only through SetBaseHttpHandler.
        /// </summary>
        private HttpMessageHandler baseHandler = new HttpClientHandler();

        #region Configurable properties
        public string ConsumerApiToken { get; set; }

        public Uri Host { get; set; }

        /// <summary>
        /// Checked against the client's timeout on every call. Against HttpClient's 100-second
        /// default, the first call builds a client, finds 100 s ≠ 120 s and builds a fresh one set
        /// to 120 s.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(2.0);
        #endregion

        public SiriusClient()
        {
        }

        public SiriusClient(ISiriusLogger logger)
        {
            this.logger = logger;
        }

        public virtual Task<UpdateResponse> CheckForUpdates(UpdateRequest ur, CancellationToken cancel)
        {
            return CheckForUpdates( ur, false, cancel );
        }

        /// <summary>
        /// ignoreMetering goes out as an ignore-metering header of true or false. A non-success
        /// status is logged and recorded before EnsureSuccessStatusCode throws, so LogError
        /// receives it; failures before any response leave statusCode null.
        /// </summary>
        public virtual async Task<UpdateResponse> CheckForUpdates(UpdateRequest ur, bool ignoreMetering, CancellationToken cancel)
        {
            HttpStatusCode? statusCode = null;

            try
            {
                var c = getSiriusHttpClient(ignoreMetering);

                if (c.Timeout != this.Timeout)
                {
                    // A client that has sent a request can't change its timeout: start a new one
                    siriusHttpClient = null;
                    c = getSiriusHttpClient(ignoreMetering);
                    c.Timeout = this.Timeout;
                }

                var content = new StringContent(JsonConvert.SerializeObject(ur), Encoding.UTF8, "application/json");
                // Because of the leading slash, the path resolves against the root of Host,
                // replacing any path Host carries.
                var response = await c.PostAsync("/api/v1/updates/manifest", content, cancel);

                LogInfo($"Response status code {response.StatusCode}");

                statusCode = response.StatusCode;

                response.EnsureSuccessStatusCode();
                var body = await response.Content.ReadAsStringAsync();

                LogInfo($"Response body {body}");

                return JsonConvert.DeserializeObject<UpdateResponse>(body);
            }
            catch (TaskCanceledException tce)
            {
                // A TaskCanceledException while the caller's token is untouched comes from
                // HttpClient's own timeout. Exceptions thrown from this catch skip the general
                // catch below, so timeouts and cancellations never reach LogError.
                if (cancel.IsCancellationRequested)
                    throw;
                throw new TimeoutException($"Http request timed out({this.Timeout})", tce);
            }
            catch (Exception ex)
            {
                LogError("Error checking for updates", statusCode, ex);
                throw;
            }

        }

        /// <summary>
        /// GetAsync without a completion option buffers the whole body before CopyToAsync writes
        /// it; strm is not disposed here.
        /// </summary>
        public virtual async Task DownloadFile(Uri uri, Stream strm, CancellationToken cancel)
        {
            HttpStatusCode? statusCode = null;

            try
            {
                var client = getDownloadClient();

                if (client.Timeout != Timeout)
                {
                    client = downloadClient = getClient();
                    client.Timeout = Timeout;
                }

                using (var response = await client.GetAsync(uri, cancel))
                {
                    LogInfo($"Response status code {response.StatusCode}");
                    statusCode = response.StatusCode;
                    response.EnsureSuccessStatusCode();
                    await response.Content.CopyToAsync(strm);
                }
            }
            catch (TaskCanceledException tce)
            {
                if (cancel.IsCancellationRequested)
                    throw;
                throw new TimeoutException($"Http request timed out({Timeout})", tce);
            }
            catch (Exception ex)
            {
                LogError("Error Downloading", statusCode, ex);
                throw;
            }

        }

        /// <summary>
        /// Reads the headers first, then streams the body in 4096-byte chunks into strm. Progress,
        /// as a percentage, is reported only when a progress sink is given and Content-Length is
        /// known; e.g. a 10000-byte body read as 4096, 4096 and 1808 bytes reports 40.96, 81.92 and
        /// 100.
        /// </summary>
        public virtual async Task DownloadFileAsync(Uri uri, Stream strm, CancellationToken token, IProgress<double> progress)
        {
            HttpStatusCode? statusCode = null;

            try
            {
                // Get the http client object and create a request
                var client = getDownloadClient();

                if (client.Timeout != Timeout)
                {
                    client = downloadClient = getClient();
                    client.Timeout = Timeout;
                }

                var msg = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);

                LogInfo($"Response status code {msg.StatusCode}");
                statusCode = msg.StatusCode;
                msg.EnsureSuccessStatusCode();
                var len = msg.Content.Headers.ContentLength ?? -1;

                var canReportProgress = progress != null && len != -1;

                using (var s = await msg.Content.ReadAsStreamAsync())
                {
                    var totalRead = 0L;
                    var buffer = new byte[4096];
                    int read;

                    while ((read = await s.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        strm.Write(buffer, 0, read);
                        totalRead += read;

                        if (canReportProgress)
                        {
                            progress.Report((double)totalRead / len * 100);
                        }

                        // This raises OperationCanceledException, which the TaskCanceledException
                        // catch does not match, so the general catch logs it and rethrows.
                        token.ThrowIfCancellationRequested();
                    }
                }
            }
            catch (TaskCanceledException tce)
            {
                if (token.IsCancellationRequested)
                    throw;

                throw new TimeoutException($"Http request timed out({Timeout})", tce);
            }
            catch (Exception ex)
            {
                LogError("Error Downloading Async", statusCode, ex);
                throw;
            }
        }

        /// <summary>
        /// Affects only clients built afterwards; existing clients keep their handler until a
        /// Timeout change rebuilds them.
        /// </summary>
        public void SetBaseHttpHandler(HttpMessageHandler handler)
        {
            this.baseHandler = handler;
        }

        private HttpClient getClient()
        {
            if (logger != null)
            {
                return new HttpClient(new HttpMessageLoggingHandler(baseHandler, logger));
            }
            else
            {
                return new HttpClient(baseHandler);
            }
        }

        /// <summary>
        /// Host and ConsumerApiToken are read only when the client is first built, so later changes
        /// to them are ignored until a rebuild. The ignore-metering header is removed before it is
        /// added, so the default headers hold one value matching this call.
        /// </summary>
        private HttpClient getSiriusHttpClient(bool ignoreMetering = false)
        {
            if (siriusHttpClient == null)
            {
                siriusHttpClient = getClient();

                siriusHttpClient.BaseAddress = Host;
                siriusHttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                siriusHttpClient.DefaultRequestHeaders.Add("Authorization", $"Token token=\"{ConsumerApiToken}\"");
            }
            siriusHttpClient.DefaultRequestHeaders.Remove("ignore-metering");
            siriusHttpClient.DefaultRequestHeaders.Add("ignore-metering", ignoreMetering ? "true" : "false");
            return siriusHttpClient;
        }

        private HttpClient getDownloadClient()
        {
            if (downloadClient == null)
            {
                downloadClient = getClient();
            }

            return downloadClient;
        }

        /// <summary>
        /// With no logger, both logging helpers do nothing.
        /// </summary>
        private void LogInfo(string message)
        {
            if (logger != null)
            {
                logger.LogInfo(message);
            }
        }

        private void LogError(string message, HttpStatusCode? statusCode, Exception exception)
        {
            if (logger != null)
            {
                logger.LogError(message, statusCode, exception);
            }
        }
    }
}
