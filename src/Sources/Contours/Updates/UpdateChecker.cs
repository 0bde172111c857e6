using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CyreNia.Updates
{
    /// <summary>A manifest request that was answered with an HTTP error.</summary>
    public sealed class UpdateHttpException : IOException
    {
        public UpdateHttpException(string message) : base(message) {}
    }

    /// <summary>
    /// Reads the manifest, verifies it, and leaves the download to the caller.
    /// </summary>
    public sealed class UpdateChecker : IDisposable
    {
        /// <summary>Where the manifest is read from, unless told otherwise.</summary>
        public const string DefaultManifestUrl = "https://downloads.vendor.example/contours/latest.json";

        /// <summary>
        /// The environment variable that points the app at another manifest, such as a test copy.
        ///
        /// It redirects which website is asked, not what it may say: the signature is still checked.
        /// </summary>
        public const string ManifestVariable = "CONTOURS_UPDATE_MANIFEST";

        private readonly HttpClient client;
        private readonly string publicKeyXml;

        public UpdateChecker(
            HttpMessageHandler handler = null,
            string publicKeyXml = "<RSAKeyValue><Modulus>s3CTMcGVUPCxF5OvJLCfk39/MCf+mhbcXvaZC2btLFRjoYu3vEok7uAAAtfTzyvGgyD/5zUaIjAdrJeNDGsKw54KxRLJg9Gvwq2dUihcV96TKO20mFUAZQApad5xf4+6rncpBDyxscVPX4M4Ts0eDSkL5DQOH/n6PAvhHJgZ4cRLaLnH2hKRW5YacjUT6QyspR0FNLn5tsti1na/STZgft6WlzpnG6UPM5/4vwBiWqwqmEkv4ay9Ni+3yOfQ49SWS3cY4401GJlQ9Z9p1JvbbeyOJly6BsSVCSDawU9gcFNz6hEC5QCzOedfSZZ1CxUQjxuBeq+9QW+LUiUWSAJlxuxk0O6Q5x8xEJzSQypQp6O8imtNThrYsv1zdqsQqJ8IMdFIB7XtkVkYlNNOrXDO70IA7IW0H1qXFaXa3xYDA0y0q8TMUpjXQsPC0aIXezdw8fbPkyythgH2HS3NJRIAlesBpVyPPcGzOiu/G/3N8OSbiL52Cj6lJjVVMjJwDGf5</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
            string manifestUrl = null)
        {
            // A supplied handler replaces the default network stack for every request this checker
            // makes.
            client = handler is null ? new HttpClient() : new HttpClient(handler);
            // A request that runs past this ends in TaskCanceledException, which CheckAsync
            // reports as no answer.
            client.Timeout = Timeout;

            client.DefaultRequestHeaders.UserAgent.Add(
                new System.Net.Http.Headers.ProductInfoHeaderValue("Contours", RunningVersion.ToString()));

            // The manifest and its signature are one answer; a cached copy of one is a
            // mismatch that verifies as alteration.
            client.DefaultRequestHeaders.CacheControl =
                new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };

            this.publicKeyXml = publicKeyXml;
            // An explicit URL wins over the environment variable.
            ManifestUrl = manifestUrl ?? ManifestUrlNow();
        }

        public string ManifestUrl { get; private set; }
        public HttpClient Client { get { return client; } }

        /// <summary>The release number baked into this build.</summary>
        public static Version RunningVersion
        {
            get { return typeof(UpdateChecker).Assembly.GetName().Version; }
        }

        /// <summary>
        /// The manifest this session should ask for, read when it is asked rather than at startup
        /// so one set after launch still applies.
        /// </summary>
        public static string ManifestUrlNow()
        {
            var set = Environment.GetEnvironmentVariable(ManifestVariable);
            // Only an https value is used; anything else, unset included, falls back to the
            // default.
            return UpdateManifest.IsHttps(set) ? set.Trim() : DefaultManifestUrl;
        }

        /// <summary>How long the answer may take before the button puts itself back.</summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Fetches the manifest and says whether it is newer than <paramref name="current"/>.
        ///
        /// Network failures come back as a failed result; only cancellation is rethrown.
        /// </summary>
        public async Task<UpdateCheckResult> CheckAsync(Version current, CancellationToken token)
        {
            byte[] manifest;
            string sig;
            // Order matters: cancellation by the caller is rethrown first, so any
            // TaskCanceledException that reaches the next catch is the timeout.
            try
            {
                manifest = await GetAsync(ManifestUrl, token);
                // The signature is read from the manifest's URL with ".sig" appended, as ASCII
                // text, after the manifest has arrived.
                sig = System.Text.Encoding.ASCII.GetString(await GetAsync(ManifestUrl + ".sig", token));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (TaskCanceledException)
            {
                return UpdateCheckResult.Failed(Host + " didn't answer in " + Timeout.TotalSeconds + " s");
            }
            catch (UpdateHttpException ex)
            {
                // UpdateHttpException is an IOException, but is caught by name because its message
                // is already written for the user.
                return UpdateCheckResult.Failed(ex.Message);
            }
            catch (HttpRequestException ex)
            {
                // The innermost exception's message is shown, the one nearest the actual cause.
                return UpdateCheckResult.Failed("Contours couldn't reach " + Host + " (" + Innermost(ex).Message + ")");
            }

            return Read(manifest, sig, current, publicKeyXml);
        }

        /// <summary>
        /// Decides an answer that is already in hand — the app's own copy of the manifest and
        /// its signature, or one that was fetched. Kept apart from the network so that checking
        /// the installed bytes is exactly as thorough as checking the downloaded ones.
        /// </summary>
        public static UpdateCheckResult Read(byte[] manifest, string signature, Version current, string publicKeyXml)
        {
            // The signature is checked before anything is parsed, so bytes that don't verify are
            // never read as a manifest.
            if (!UpdateSignature.Verify(manifest, signature, publicKeyXml))
                return UpdateCheckResult.Failed("the update information's signature didn't check, so it was ignored");

            string detail;
            var parsed = UpdateManifest.Parse(manifest, out detail);
            return parsed is not null
                ? UpdateCheckResult.Of(parsed, current, manifest, signature)
                : UpdateCheckResult.Failed(detail);
        }

        private string Host
        {
            get
            {
                Uri uri;
                // Only the host goes into messages; a URL that won't parse is shown whole.
                return Uri.TryCreate(ManifestUrl, UriKind.Absolute, out uri) ? uri.Host : ManifestUrl;
            }
        }

        private async Task<byte[]> GetAsync(string url, CancellationToken token)
        {
            using (var response = await client.GetAsync(url, token))
            {
                // A 404 gets its own message, ahead of the general HTTP error.
                if (response.StatusCode == HttpStatusCode.NotFound)
                    throw new UpdateHttpException("there is no update information at " + url + " yet");

                if (!response.IsSuccessStatusCode)
                    throw new UpdateHttpException(
                        Host + " answered " + (int)response.StatusCode + " " + response.ReasonPhrase);

                var bytes = await response.Content.ReadAsByteArrayAsync();
                // 64 * 1024 is 65536 bytes. The whole body is read before this test.
                if (bytes.Length > 64 * 1024)
                    throw new UpdateHttpException("the update information is too large to be real");

                return bytes;
            }
        }

        private static Exception Innermost(Exception ex)
        {
            while (ex.InnerException is not null) ex = ex.InnerException;
            return ex;
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
