using System;

using ElreRo.Desktop.Services.IntelSearchHttp;



namespace ElreRo.Desktop.Services.IntelSearchWiring

{

    /// <summary>
    /// Supplies the client's credentials from a token getter and a device-id getter. Exposed so a caller (and the tests)
    /// can wire the search service to whatever source holds the session, without binding to this application's session layout.
    ///
    /// Each getter is read per request, because a sign-out mid-screen must stop the next search rather than the one after it.
    /// </summary>
    public sealed class SessionCredentialSource : IClientCredentialSource
    {
        private readonly Func<string?> _token;

        private readonly Func<string?> _deviceId;

        public SessionCredentialSource(Func<string?> token, Func<string?> deviceId)
        {
            // Both getters are required; a missing one would fail only at the first request, so it
            // is refused here at construction instead.
            ArgumentNullException.ThrowIfNull(token);
            ArgumentNullException.ThrowIfNull(deviceId);
            // Only the getters are stored, never their values, so a sign-out takes effect on the
            // very next Current() call.
            _token = token;
            _deviceId = deviceId;
        }

        /// <summary>A source reading the application's own session and device identity.</summary>
        public static SessionCredentialSource ForApplication() => new(
            static () => Session.AccessToken,
            static () => DeviceIdentity.Current);

        /// <summary>
        /// The credentials for the next request, or null when either half is missing or malformed.
        /// </summary>
        public ClientCredentials? Current() => ClientCredentials.TryCreate(_token(), _deviceId());
    }
}
