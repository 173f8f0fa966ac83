using System.Net;
using System.Text;
using ElreRo.Desktop.Services.IntelSearchWiring;
using ElreRo.Desktop.Services.UniversalDecoderHttp;
using ElreRo.Desktop.UniversalDecoder;
using Xunit;

namespace ElreRo.Desktop.Tests;

/// <summary>The Universal IMMO decoder catalogue through the app's wiring and its client's error paths.</summary>
public class UniversalDecoderTests
{
    [Fact]
    public async Task Catalogue_lists_brands_and_a_brands_units_hiding_choices_without_a_unit()
    {
        await TestSite.SignInAsync();
        var reply = await ApplicationUniversalDecoder.Catalog.GetCatalogAsync(default);

        Assert.Equal(DecoderCatalogOutcome.Completed, reply.Outcome);
        var catalog = reply.Catalog!;
        Assert.Equal(new[] { "VAG", "Renault / Dacia" }, catalog.Brands.Select(b => b.Name));
        Assert.Equal(new[] { "Bosch EDC17C46", "Continental Simos 18" }, catalog.UnitsFor("vag").Select(u => u.Label));
        Assert.Equal("External EEPROM 95160", catalog.Unit(catalog.UnitsFor("renault")[0].Key)!.Memory);
        Assert.Empty(catalog.UnitsFor("nobody"));
        // The shared source keeps what it read.
        Assert.Same(reply, await ApplicationUniversalDecoder.Catalog.GetCatalogAsync(default));
    }

    private sealed class StubHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "", DecoderCatalogOutcome.SignInRequired)]
    [InlineData(HttpStatusCode.OK, "{\"ok\":false}", DecoderCatalogOutcome.Failed)]
    [InlineData(HttpStatusCode.OK, "not json", DecoderCatalogOutcome.Failed)]
    [InlineData(HttpStatusCode.ServiceUnavailable, "", DecoderCatalogOutcome.Unavailable)]
    public async Task Refusals_and_bad_bodies_give_their_outcomes(HttpStatusCode status, string body, DecoderCatalogOutcome outcome)
    {
        var source = new HttpDecoderCatalogSource(TestSite.Root,
            new SessionCredentialSource(() => "tok_abcdefghijklmnopqrstuvwxyz", () => "0123456789abcdef0123456789abcdef"),
            new StubHandler(status, body));
        var reply = await source.GetCatalogAsync(default);
        Assert.Equal(outcome, reply.Outcome);
        Assert.Null(reply.Catalog);
    }
}
