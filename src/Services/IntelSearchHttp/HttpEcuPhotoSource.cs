using System;

using System.IO;

using System.Net.Http;

using System.Threading;

using System.Threading.Tasks;

using ElreRo.Desktop.IntelSearch;



namespace ElreRo.Desktop.Services.IntelSearchHttp

{

    /// <summary>
    /// The one place the client reaches the application for an ECU photo: the ecu_photo/get route.  Every fault
    /// -- bad media type, body over the cap, no image signature -- degrades to a bare placeholder and never an exception,
    /// and a cancelled call is reported as such, not as a load failure.  Nothing with content travels off this type
    /// except the bytes needed to decode the image.
    /// </summary>

    public sealed class HttpEcuPhotoSource : IEcuPhotoSource, IDisposable
    {
        /// <summary>The size of each read off the network stream -- large enough that one call is a handful of reads, small enough that a cap overrun is noticed within one.</summary>
        private const int ReadChunk = 16 * 1024;

        private readonly HttpClient _client;

        private readonly EcuPhotoHttpSettings _settings;

        private readonly IClientCredentialSource _credentials;

        /// <summary>
        /// Prepares a source that will call <paramref name="settings"/>'s endpoint with credentials re-read from
        /// <paramref name="credentials"/> on every call. A <paramref name="handler"/> is passed by tests and replaces
        /// the default handler.
        /// </summary>
        public HttpEcuPhotoSource(EcuPhotoHttpSettings settings, IClientCredentialSource credentials, HttpMessageHandler? handler = null)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));

            // One FIXED client: the deadline is re-armed per operation, never by
            // replacing this object between calls.
            _client = ClientRequest.CreateClient(handler);
        }

        /// <summary>
        /// Fetches the photo's bytes for the client -- decoding is platform work and deliberately kept out of here so the logic
        /// stays unit-testable without one.
        /// </summary>
        public async Task<EcuPhotoReply> GetAsync(string photoId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // An id that is not well-formed is refused HERE, before a request is built. 'Unavailable', not a
            // differing reply, so a probe cannot tell this refusal from a malformed answer.
            if (!EcuPhotoId.IsValid(photoId)) return EcuPhotoReply.Unavailable();

            // No signed-in client, so there is nothing to send and nothing to render -- and asking for a photo then would
            // imply this client has the entitlement it is in fact refusing to assume.
            ClientCredentials? credentials;
            // A getter that throws is reported as Unavailable rather than SignInRequired, so a
            // broken session store is not taken for a signed-out one.
            try { credentials = _credentials.Current(); }
            catch (Exception) { return EcuPhotoReply.Unavailable(); }
            // Nothing is sent without credentials, so no request ever leaves without both headers.
            if (credentials is null) return EcuPhotoReply.SignInRequired();

            try
            {
                return await SendAsync(credentials, photoId, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A cancellation the CALLER asked for is not a failure: the previous photo request was abandoned on purpose, and
                // reporting it as one would blank a page the operator is already looking at. A deadline is the linked token
                // firing on our own timer, and is reported as Unavailable.
                if (cancellationToken.IsCancellationRequested) throw;
                // The caller's token was not cancelled, so this came from the linked deadline
                // timer.
                return EcuPhotoReply.Unavailable();
            }
            catch (Exception)
            {
                // Every other fault, transport errors and stream failures included, degrades to
                // the placeholder and never reaches the UI.
                return EcuPhotoReply.Unavailable();
            }
        }

        /// <summary>Releases the connection this source owns.</summary>
        public void Dispose() => _client.Dispose();

        private async Task<EcuPhotoReply> SendAsync(ClientCredentials credentials, string photoId, CancellationToken cancellationToken)
        {
            // Linked, so both the caller's cancellation and the per-call deadline stop the same
            // request, with the deadline measured from this call alone.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // This timer is the only timeout, since the client's own Timeout is infinite.
            deadline.CancelAfter(_settings.Deadline);

            // The id has passed EcuPhotoId.IsValid above and is escaped, so it cannot reshape the request.
            var uri = new Uri($"{_settings.Endpoint.AbsoluteUri}&id={Uri.EscapeDataString(photoId)}");

            using var message = new HttpRequestMessage(HttpMethod.Get, uri);
            // Token and device id come straight from ClientCredentials, whose charset checks keep
            // these header values free of control characters.
            message.Headers.Authorization = new("Bearer", credentials.Token);
            // TryAddWithoutValidation skips header parsing, which is acceptable because the value
            // is already restricted to lowercase hex.
            message.Headers.TryAddWithoutValidation("X-Device-Id", credentials.DeviceId);

            // Both image types: the declared type is checked, and the bytes are re-identified by signature below.
            message.Headers.Accept.Add(new("image/jpeg"));
            message.Headers.Accept.Add(new("image/png"));
            message.Headers.UserAgent.ParseAdd("Garage-Client-Desktop");

            // ResponseHeadersRead returns once the headers arrive, so status, type and length are
            // checked before any body byte is buffered.
            using var response = await _client
                .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                .ConfigureAwait(false);

            // 401 is the same path as an absent client: the session is gone.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return EcuPhotoReply.SignInRequired();

            // 403 is a live client that is refused, and says so -- an entitlement state, not a transport fault.
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden) return EcuPhotoReply.Locked();

            // Any other non-200 status, redirects and 5xx included, gives the same placeholder.
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
                return EcuPhotoReply.Unavailable();

            // A missing Content-Type gives null, which matches neither type and is refused.
            var declaredType = response.Content.Headers.ContentType?.MediaType;
            if (!string.Equals(declaredType, "image/jpeg", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(declaredType, "image/png", StringComparison.OrdinalIgnoreCase))
                return EcuPhotoReply.Unavailable();

            var limit = _settings.ResponseByteLimit;

            // Refused from the header alone when it declares more -- no body is read, so nothing is held for a refused one.
            var declaredLength = response.Content.Headers.ContentLength;
            // A missing Content-Length is null, so this comparison is false and the streaming cap
            // below still applies.
            if (declaredLength > limit) return EcuPhotoReply.Unavailable();

            // The deadline token also covers the body read, so a slow trickle cannot outlast the
            // deadline.
            var bytes = await ReadCappedAsync(response.Content, limit, deadline.Token).ConfigureAwait(false);
            // Null means the body went over the cap.
            if (bytes is null) return EcuPhotoReply.Unavailable();

            // EcuPhotoModel.IsImage is the PLATFORM-FREE check, not the decode: the platform decode runs on the
            // UI thread, so this gate has to be decidable here.
            return EcuPhotoModel.IsImage(bytes) ? EcuPhotoReply.Shown(bytes) : EcuPhotoReply.Unavailable();
        }

        /// <summary>Reads the body chunk by chunk, refusing the moment it crosses <paramref name="limit"/> rather than buffering the whole thing first.</summary>
        internal static async Task<byte[]?> ReadCappedAsync(HttpContent content, int limit, CancellationToken cancellationToken)
        {
            // The stream is disposed on an early return too, so an abandoned oversized body does
            // not keep the connection busy.
            await using var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

            using var kept = new MemoryStream();
            var chunk = new byte[ReadChunk];
            // Counted as a long so the running total cannot overflow before it is compared with
            // the int limit.
            long total = 0;

            while (true)
            {
                var read = await stream.ReadAsync(chunk.AsMemory(0, chunk.Length), cancellationToken).ConfigureAwait(false);
                if (read == 0) break;

                total += read;
                // Checked before the write, so at most limit bytes are ever kept; a body of
                // exactly limit bytes is accepted, and one byte more is refused.
                if (total > limit) return null;

                kept.Write(chunk, 0, read);
            }

            // An empty body gives an empty array, which the image-signature check then refuses.
            return kept.ToArray();
        }
    }
}
