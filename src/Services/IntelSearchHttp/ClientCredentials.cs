using System;



namespace ElreRo.Desktop.Services.IntelSearchHttp

{

    /// <summary>
    /// The credentials a counter call is made with: the member's bearer token and the hex device id, as one value.
    ///

    /// Constructing one only through TryCreate guarantees both halves are inside the server's own validation rules,
    /// so a request built from these can never carry a maimed header. Length bounds and the charset deliberately mirror
    /// api/_client_security.php: a token the server would reject is one this client must not send at all.
    /// </summary>
    public sealed class ClientCredentials
    {
        /// <summary>
        /// A token of 19 characters, or of 129, is refused before any character is inspected.
        /// </summary>
        public const int TokenMinLength = 20;

        public const int TokenMaxLength = 128;

        public const int DeviceIdMinLength = 32;

        public const int DeviceIdMaxLength = 64;

        private ClientCredentials(string token, string deviceId)
        {
            Token = token;
            DeviceId = deviceId;
        }

        public string Token { get; }

        public string DeviceId { get; }

        /// <summary>
        /// Validates both halves without trimming the token -- a token with stray whitespace is not this client's token,
        /// and silently fixing it here would hide a corrupted session record. The device id is normalised first, because
        /// the same value written with different case names the same device.
        /// </summary>
        public static ClientCredentials? TryCreate(string? token, string? deviceId)
        {
            // The token is checked as given, without trimming, so a token carrying a stray space
            // yields null rather than a repaired credential.
            if (!IsValidToken(token)) return null;

            // " AB12... " becomes "ab12...": the trim and lowercase run before the hex-only check,
            // so an uppercase id is still accepted.
            var normalised = deviceId?.Trim().ToLowerInvariant();
            return IsValidDeviceId(normalised) ? new ClientCredentials(token!, normalised!) : null;
        }

        /// <summary>Prints the type name only, so neither half of the credential pair ever reaches a log.</summary>
        public override string ToString() => nameof(ClientCredentials);

        private static bool IsValidToken(string? token)
        {
            // Length is checked before the character loop, so the loop never walks an oversized
            // string.
            if (token is null || token.Length is < TokenMinLength or > TokenMaxLength) return false;

            foreach (var c in token)
            {
                // Only ASCII letters, digits, '_' and '-' pass; any other character, including a
                // non-ASCII letter, refuses the whole token.
                if (!((c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') || c == '_' || c == '-'))
                    return false;
            }

            return true;
        }

        private static bool IsValidDeviceId(string? device)
        {
            if (device is null || device.Length is < DeviceIdMinLength or > DeviceIdMaxLength) return false;

            foreach (var c in device)
            {
                // Lowercase hex only; this holds for normalised input, since TryCreate lowercases
                // before the check.
                if (!((c is >= '0' and <= '9') || (c is >= 'a' and <= 'f'))) return false;
            }

            return true;
        }
    }
}
