using ElreRo.Desktop.Services;
using ElreRo.Desktop.Services.Persistence;
using ElreRo.Site;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

// The app's services are static (one session, one site root per process), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElreRo.Desktop.Tests;

/// <summary>
/// Starts the site's stand-in once for the test run on a loopback port and points the app at it
/// through ELRERO_SITE, as a user would; the session vault keeps its files in a temporary folder.
/// </summary>
internal static class TestSite
{
    public const string Email = "anna@workshop.test";
    public const string Password = "anna-pass-1";

    private static readonly Lazy<WebApplication> App = new(Start);

    public static SiteStore Store => SiteApp.Store(App.Value);

    public static Uri Root => SiteAddress.Root;

    public static string TempFolder(string name)
        => Path.Combine(Path.GetTempPath(), "elrero-tests", Guid.NewGuid().ToString("N"), name);

    public static SessionVault NewVault(string folder, Func<DateTimeOffset>? clock = null) => new(
        new LocalSessionFile(Path.Combine(folder, "session.dat")),
        new PlainProtector(),
        new IRevocationMarkerChannel[] { new FileMarkerChannel(Path.Combine(folder, "revoked.json")) },
        clock);

    /// <summary>Starts the site, then signs the test user in through the app's own AuthService.</summary>
    public static async Task SignInAsync()
    {
        _ = App.Value;
        var result = await AuthService.LoginAsync(Email, Password);
        Assert.True(result.Success, result.Message);
    }

    public static void Ensure() => _ = App.Value;

    /// <summary>
    /// Some surfaces keep the site root they first read, so the stand-in starts before any test can touch it.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void StartFirst() => Ensure();

    private static WebApplication Start()
    {
        var app = SiteApp.Create(new[] { "--urls", "http://127.0.0.1:0" });
        app.StartAsync().GetAwaiter().GetResult();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Environment.SetEnvironmentVariable(SiteAddress.Variable, address + "/");
        // DPAPI is Windows-only; everything else in the vault is the app's own.
        AuthService.Vault = NewVault(TempFolder("vault"));
        return app;
    }

    /// <summary>Stands in for DPAPI only.</summary>
    public sealed class PlainProtector : ISecretProtector
    {
        public byte[] Protect(byte[] plain) => plain;

        public byte[] Unprotect(byte[] cipher) => cipher;
    }
}
