// The company site's stand-in: sign-in, the session check and sign-out, answered as the desktop's AuthService reads them.
using System.Text.Json;

namespace ElreRo.Site;

public static class AuthRoutes
{
    public static async Task<IResult> LoginAsync(HttpContext context, SiteStore site)
    {
        var body = await SiteApp.ReadJsonAsync(context.Request);
        var email = Text(body, "email");
        var password = Text(body, "password");
        var device = Text(body, "device_id");
        if (email.Length == 0 || password.Length == 0 || !IsDeviceId(device))
            return SiteApp.Error(StatusCodes.Status400BadRequest, "invalid_input", "Email, password and device are required.");

        var user = site.FindUser(email, password);
        if (user is null)
            return SiteApp.Error(StatusCodes.Status401Unauthorized, "invalid_credentials", "Invalid email or password.");

        return SiteApp.Ok(new
        {
            access_token = site.Issue(user, device),
            customer = new { first_name = user.FirstName },
        });
    }

    public static Task<IResult> MeAsync(HttpContext context, SiteStore site)
    {
        var user = site.Authenticate(context.Request, out _);
        return Task.FromResult(user is null
            ? Unauthorized()
            : SiteApp.Ok(new { customer = new { first_name = user.FirstName } }));
    }

    public static Task<IResult> LogoutAsync(HttpContext context, SiteStore site)
    {
        if (site.Authenticate(context.Request, out var token) is null)
            return Task.FromResult(Unauthorized());
        site.Revoke(token);
        return Task.FromResult(SiteApp.Ok(new { }));
    }

    public static IResult Unauthorized()
        => SiteApp.Error(StatusCodes.Status401Unauthorized, "unauthorized", "Sign in again.");

    private static string Text(JsonElement? body, string name)
        => body is { } b && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";

    /// <summary>32 to 64 lowercase hex characters, as the desktop's DeviceIdentity sends.</summary>
    private static bool IsDeviceId(string device)
        => device.Length is >= 32 and <= 64 && device.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
