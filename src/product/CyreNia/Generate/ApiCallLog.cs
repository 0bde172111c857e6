using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Anthropic.Core;

namespace CyreNia.Generate
{
    /// <summary>
    /// What the model's API calls do, written down.
    /// </summary>
    /// <remarks>
    /// The traffic goes through a middleware on the client's <see cref="HttpClient"/>, so
    /// every call that goes wrong leaves its own log line: a retry, a call that was
    /// cancelled or timed out, one that failed without an answer, and one answered with
    /// an error status. A 404 to a DELETE is not logged.
    /// </remarks>
    public static class ApiCallLog
    {
        /// <summary>
        /// The header in which the client counts a call's retries.
        /// </summary>
        internal const string RetryHeader = "x-stainless-retry-count";

        /// <summary>
        /// The handler to attach as a client's <c>Middleware</c>; <paramref name="write"/> is where the
        /// lines go.
        /// </summary>
        public static Func<HttpRequestMessage, NextHandler, CancellationToken, Task<HttpResponseMessage>> Logging(Action<string> write)
        {
            // A null writer is refused here, when the handler is built, rather than on the first
            // call that goes wrong.
            if (write == null) throw new ArgumentNullException("write");
            return (request, next, token) => Handle(request, next, token, write);
        }

        private static async Task<HttpResponseMessage> Handle(HttpRequestMessage request, NextHandler next, CancellationToken token, Action<string> write)
        {
            string call = request.Method.Method + " " + (request.RequestUri == null ? "?" : request.RequestUri.AbsolutePath);
            // 0 is the first attempt, so only real retries get a line; the call itself is still
            // logged below if it fails.
            int retry = RetryCount(request);
            if (retry > 0) write(string.Format(CultureInfo.InvariantCulture, "Generate: the API call {0} was retried (retry {1})", call, retry));
            HttpResponseMessage response;
            try
            {
                response = await next(request, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancelled or timed out: no answer is coming for this one.
                write("Generate: the API call " + call + " was stopped: cancelled or timed out");
                // Logging only: the cancellation still reaches the caller unchanged.
                throw;
            }
            catch (Exception ex)
            {
                // Connection refused, DNS, TLS: as a request with no answer at all.
                write("Generate: the API call " + call + " failed: " + ex.GetType().Name + ": " + ex.Message);
                throw;
            }
            int status = (int)response.StatusCode;
            // A 404 answering a DELETE is left out; every other status of 400 or more is logged.
            bool queried = response.StatusCode == HttpStatusCode.NotFound && request.Method == HttpMethod.Delete;
            if (status >= 400 && !queried)
                write(string.Format(CultureInfo.InvariantCulture, "Generate: the API call {0} answered {1} {2}", call, status, response.ReasonPhrase));
            return response;
        }

        /// <returns>The retry count on this request: 0 for the first attempt (and for any request without the header).</returns>
        internal static int RetryCount(HttpRequestMessage request)
        {
            System.Collections.Generic.IEnumerable<string> values;
            if (!request.Headers.TryGetValues(RetryHeader, out values)) return 0;
            int count;
            // A header value that isn't a whole number counts as the first attempt.
            return int.TryParse(values.FirstOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture, out count) ? count : 0;
        }
    }
}
