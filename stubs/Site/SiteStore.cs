// The company site's stand-in: its accounts, the tokens it issued and each account's token balance.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace ElreRo.Site;

public sealed record SiteUser(string Email, string Password, string FirstName);

public sealed class SiteStore
{
    private const string TokenAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789_-";

    private readonly Dictionary<string, SiteUser> _users;
    private readonly ConcurrentDictionary<string, (SiteUser User, string DeviceId)> _tokens = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, int> _balances = new(StringComparer.OrdinalIgnoreCase);

    public SiteStore(string dataFolder)
    {
        DataFolder = dataFolder;
        _users = Load<List<SiteUser>>("users.json").ToDictionary(u => u.Email, StringComparer.OrdinalIgnoreCase);
    }

    public string DataFolder { get; }

    /// <summary>Each free member's searches, by email (IntelSearch's quota).</summary>
    public ConcurrentDictionary<string, List<DateTimeOffset>> FreeSearches { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Analyses run per "email|profile|unit|operation|day" (PIN/IMMO's daily limit of an operation).</summary>
    public ConcurrentDictionary<string, int> DailyRuns { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads a data file of the site (camelCase JSON).</summary>
    public T Load<T>(string name)
        => JsonSerializer.Deserialize<T>(File.ReadAllBytes(Path.Combine(DataFolder, name)), JsonSerializerOptions.Web)!;

    public SiteUser? FindUser(string email, string password)
        => _users.TryGetValue(email, out var user) && user.Password == password ? user : null;

    public SiteUser? FindByEmail(string email) => _users.GetValueOrDefault(email);

    /// <summary>Issues a new token for the user on that device.</summary>
    public string Issue(SiteUser user, string deviceId)
    {
        var token = RandomNumberGenerator.GetString(TokenAlphabet, 48);
        _tokens[token] = (user, deviceId);
        return token;
    }

    public void Revoke(string token) => _tokens.TryRemove(token, out _);

    /// <summary>The user behind the request's Bearer token, when it was issued for the request's X-Device-Id.</summary>
    public SiteUser? Authenticate(HttpRequest request, out string token)
    {
        token = "";
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
            return null;
        token = header["Bearer ".Length..];
        var device = request.Headers["X-Device-Id"].ToString();
        return _tokens.TryGetValue(token, out var issued) && issued.DeviceId == device ? issued.User : null;
    }

    /// <summary>A user's token balance: 0 (unpaid) unless a test's own call set it; nothing can be bought.</summary>
    public int Balance(SiteUser user) => _balances.TryGetValue(user.Email, out var tokens) ? tokens : 0;

    public void SetBalance(string email, int tokens) => _balances[email] = tokens;

    /// <summary>Spends tokens when the balance holds them.</summary>
    public bool TrySpend(SiteUser user, int tokens)
    {
        while (true)
        {
            var balance = Balance(user);
            if (balance < tokens)
                return false;
            if (_balances.TryUpdate(user.Email, balance - tokens, balance))
                return true;
        }
    }
}
