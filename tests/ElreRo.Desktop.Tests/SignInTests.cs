using System.Net;
using System.Net.Http.Headers;
using ElreRo.Desktop.Services;
using ElreRo.Desktop.Services.Persistence;
using Xunit;

namespace ElreRo.Desktop.Tests;

/// <summary>Sign in, stay signed in and sign out, through AuthService against the site's stand-in.</summary>
public class SignInTests
{
    [Fact]
    public async Task Sign_in_with_a_known_user_starts_a_session_with_the_first_name()
    {
        await TestSite.SignInAsync();
        Assert.True(Session.IsSignedIn);
        Assert.Equal("anna", Session.FirstName);
    }

    [Fact]
    public async Task Wrong_password_and_missing_fields_give_their_messages()
    {
        TestSite.Ensure();
        var wrong = await AuthService.LoginAsync(TestSite.Email, "not-the-password");
        Assert.Equal(new LoginResult(false, "invalid_credentials", "Invalid email or password."), wrong);
        var empty = await AuthService.LoginAsync(TestSite.Email, "");
        Assert.Equal("Check your email and password.", empty.Message);
    }

    [Fact]
    public async Task A_plain_http_site_root_off_this_machine_is_refused_before_the_password_is_sent()
    {
        TestSite.Ensure();
        Session.Clear();
        var loopback = Environment.GetEnvironmentVariable(SiteAddress.Variable);
        Environment.SetEnvironmentVariable(SiteAddress.Variable, "http://example.invalid/");
        try
        {
            Assert.Throws<ArgumentException>(() => SiteAddress.Root);
            var refused = await AuthService.LoginAsync(TestSite.Email, TestSite.Password);
            Assert.Equal("site_root", refused.ErrorCode);
            Assert.False(Session.IsSignedIn);
        }
        finally
        {
            Environment.SetEnvironmentVariable(SiteAddress.Variable, loopback);
        }
        Assert.True((await AuthService.LoginAsync(TestSite.Email, TestSite.Password)).Success);
    }

    [Fact]
    public async Task Sign_out_revokes_the_token_at_the_site_and_locally()
    {
        await TestSite.SignInAsync();
        var token = Session.AccessToken!;
        AuthService.Vault.Save(token, "anna");

        await AuthService.LogoutAsync();

        Assert.False(Session.IsSignedIn);
        Assert.Equal(HttpStatusCode.Unauthorized, await MeStatusAsync(token));
        Assert.Equal(LoadStatus.NoSession, AuthService.Vault.Load().Status);
    }

    [Fact]
    public async Task A_remembered_session_is_restored_until_the_site_refuses_it_then_removed()
    {
        await TestSite.SignInAsync();
        var token = Session.AccessToken!;
        AuthService.Vault.Save(token, "anna");
        Session.Clear();

        Assert.Equal(RestoreResult.Restored, await AuthService.RestoreAsync());
        Assert.Equal("anna", Session.FirstName);

        TestSite.Store.Revoke(token);
        Session.Clear();
        Assert.Equal(RestoreResult.Rejected, await AuthService.RestoreAsync());
        Assert.False(Session.IsSignedIn);
        Assert.Equal(LoadStatus.NoSession, AuthService.Vault.Load().Status);
        Assert.Equal(RestoreResult.NoSession, await AuthService.RestoreAsync());
    }

    private static async Task<HttpStatusCode> MeStatusAsync(string token)
    {
        using var http = new HttpClient { BaseAddress = TestSite.Root };
        using var request = new HttpRequestMessage(HttpMethod.Get, "index.php?route=api/client/auth/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Add("X-Device-Id", DeviceIdentity.Current);
        using var response = await http.SendAsync(request);
        return response.StatusCode;
    }
}
