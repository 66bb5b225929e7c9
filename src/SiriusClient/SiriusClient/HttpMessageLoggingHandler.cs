/*
 * Logs each outgoing request before passing it on. It sits in front of an inner handler and writes
 * the URI, then all request headers as one multi-line entry with Authorization masked, then the
 * body. Finally it hands the unchanged request to the inner handler. SiriusClient puts it into a
 * client only when it was given a logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Sirius
{
    public class HttpMessageLoggingHandler : DelegatingHandler
    {
        private readonly ISiriusLogger logger;

        public HttpMessageLoggingHandler(HttpMessageHandler innerHandler, ISiriusLogger logger)
            : base(innerHandler)
        {
            this.logger = logger;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            logger.LogInfo($"Sending request to {request.RequestUri}");
            if (request.Headers != null)
            {
                var s = new List<string>();
                s.Add("Headers");
                foreach (var kvp in request.Headers)
                {
                    string val = null;
                    // Authorization values are joined and replaced by five asterisks plus the four
                    // characters ending just before the last one; e.g. "abcdefgh" logs as
                    // *****defg, and a value of five characters or fewer logs as ***** alone.
                    if( string.Equals(kvp.Key, "Authorization", StringComparison.OrdinalIgnoreCase) )
                    {
                        var t = string.Join(",", kvp.Value.ToArray());
                        val = "*****";
                        if(t.Length > 5)
                        {
                            val += t.Substring(t.Length - 5, 4);
                        }
                    }
                    else if (kvp.Value != null)
                    {
                        val = string.Join(",", kvp.Value.ToArray());
                    }
                    s.Add($"{kvp.Key}={val}");
                }

                logger.LogInfo(string.Join(Environment.NewLine, s));
            }

            if (request.Content != null)
            {
                // Blocks until the body has been read as a string, so it is logged before the
                // request goes out.
                var t = request.Content.ReadAsStringAsync();
                t.Wait();
                logger.LogInfo($"Request content {t.Result}");
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
