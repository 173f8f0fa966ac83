namespace ElreRo.Desktop.Services.Auth;

/// <summary>
/// The closed local token contract: character set and length only.
/// </summary>
public static class TokenContract
{
    /// <summary>Minimum accepted length in characters.</summary>
    public const int MinLength = 20;

    /// <summary>Maximum accepted length in characters.</summary>
    public const int MaxLength = 128;

    /// <summary>
    /// Whether a token is acceptable by the closed local contract: length
    /// 20-128 and only [A-Za-z0-9_-].
    /// </summary>
    /// <param name="token">Candidate token; may be <see langword="null"/>.</param>
    /// <returns><see langword="true"/> when valid; otherwise <see langword="false"/>.</returns>
    public static bool IsValid(string? token)
    {
        // A null token is rejected rather than thrown on. Callers can pass unchecked input.
        if (token is null)
        {
            return false;
        }

        // Length counts UTF-16 code units, with both bounds inclusive. For example, a 20-character
        // token passes and a 129-character token fails.
        if (token.Length < MinLength || token.Length > MaxLength)
        {
            return false;
        }

        // The check compares UTF-16 code units against ASCII ranges. Letters and digits outside
        // ASCII, and surrogate halves, are rejected.
        foreach (char c in token.AsSpan())
        {
            bool upper = c >= 'A' && c <= 'Z';
            bool lower = c >= 'a' && c <= 'z';
            bool digit = c >= '0' && c <= '9';
            bool allowed = upper || lower || digit || c == '_' || c == '-';
            if (!allowed)
            {
                return false;
            }
        }

        return true;
    }
}
