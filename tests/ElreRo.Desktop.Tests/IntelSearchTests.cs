using System.Net;
using System.Text;
using ElreRo.Desktop.IntelSearch;
using ElreRo.Desktop.Services.IntelSearchHttp;
using ElreRo.Desktop.Services.IntelSearchWiring;
using Xunit;

namespace ElreRo.Desktop.Tests;

/// <summary>IntelSearch, the balance and the photo through the app's wiring against the site's stand-in.</summary>
public class IntelSearchTests
{
    private static async Task<IntelSearchModel> SignedInModelAsync(int tokens = 0)
    {
        await TestSite.SignInAsync();
        TestSite.Store.SetBalance(TestSite.Email, tokens);
        TestSite.Store.FreeSearches.Clear();
        return IntelSearchComposition.CreateDefault();
    }

    [Fact]
    public async Task Search_completes_with_the_match_then_drills_down_and_goes_back()
    {
        var model = await SignedInModelAsync();
        model.Query = "0281 010 254";
        await model.SearchAsync();

        Assert.Equal(IntelSearchState.Completed, model.State);
        var match = Assert.Single(model.Matches);
        Assert.Equal("0281010254", match.Title);
        Assert.Equal(IntelSearchResultLabels.HardwareHeadline, match.Headline);
        Assert.Contains(match.Fields, f => f.Label == "Brand" && f.Value == "Audi");
        var software = match.DisplayLists.Single(l => l.Kind == ResultListKind.Software);
        Assert.Equal(new[] { "1037362728", "1037366536" }, software.Items);
        // Only software and model lists lead to a search; the vehicles are shown, not searched.
        Assert.True(software.IsSearchable);
        Assert.False(match.DisplayLists.Single(l => l.Kind == ResultListKind.Vehicles).IsSearchable);
        Assert.True(software.Entries[0].HasPhoto);
        Assert.Equal("HIGH CONFIDENCE", match.ConfidenceText);
        // The free tier: two versions shown, one locked, and the shop on offer.
        Assert.Equal(AccessTier.Free, model.Access.Tier);
        Assert.Equal(1, model.Access.LockedCount);
        Assert.Equal("Free searches left: 4 of 5 (last 24 hours).", model.LockedText);
        Assert.True(model.CanBuy);
        Assert.StartsWith(IntelSearchAccess.ShopUrl, model.Access.BuyUrl);

        await model.SearchForAsync(software.Entries[1].Value);
        Assert.Equal(IntelSearchState.Completed, model.State);
        Assert.Equal(IntelSearchResultLabels.SoftwareHeadline, model.Matches[0].Headline);
        Assert.True(model.CanGoBack);
        model.GoBack();
        Assert.Equal("0281 010 254", model.Query);
        Assert.Equal("0281010254", model.Matches[0].Title);
    }

    [Fact]
    public async Task Unknown_reference_ends_not_found_with_its_reason()
    {
        var model = await SignedInModelAsync();
        await model.SearchForAsync("9999999999");
        Assert.Equal(IntelSearchState.NotFound, model.State);
        Assert.Equal(NotFoundReason.ReferenceNotInDatabase, model.Reason);
        Assert.Equal(IntelSearchTexts.NotFoundMessageFor(NotFoundReason.ReferenceNotInDatabase), model.Message);
        Assert.Empty(model.Matches);

        // A refused query is not counted against the free searches; the answered one above is.
        await model.SearchForAsync("EDC1*");
        Assert.Equal(NotFoundReason.WildcardNotSupported, model.Reason);
        Assert.Single(TestSite.Store.FreeSearches[TestSite.Email]);
    }

    [Fact]
    public async Task A_family_lists_its_models_and_a_model_its_ECUs_down_to_a_software_reference()
    {
        var model = await SignedInModelAsync(tokens: 1);
        await model.SearchForAsync("edc 15");
        var family = Assert.Single(model.Matches);
        Assert.Equal(MatchLayout.Explorer, family.Layout);
        var models = family.DisplayLists.Single(l => l.IsSearchable);
        Assert.Equal(new[] { "EDC15VM+", "EDC15P+" }, models.Items);

        await model.SearchForAsync(models.Entries[0].Value);
        var node = Assert.Single(model.Matches);
        Assert.Equal((MatchLayout.Node, "0281010254"), (node.Layout, node.Title));
        var software = node.DisplayLists.Single(l => l.IsSearchable);
        Assert.Equal(3, software.Items.Count);

        await model.SearchForAsync(software.Entries[2].Value);
        Assert.Equal(IntelSearchState.Completed, model.State);
        Assert.Equal(IntelSearchResultLabels.SoftwareHeadline, model.Matches[0].Headline);
        Assert.Contains(model.Matches[0].Fields, f => f.Label == "ECU Model" && f.Value == "EDC15VM+");
    }

    [Fact]
    public async Task Used_free_searches_stop_at_the_wall_and_tokens_open_every_version()
    {
        var model = await SignedInModelAsync();
        for (var i = 0; i < 5; i++) await model.SearchForAsync("8200391966" + (i % 2 == 0 ? "" : " "));
        await model.SearchForAsync("0281010254");
        Assert.True(model.IsFreeLimit);
        Assert.Equal("Free limit", model.StateLabel);
        Assert.StartsWith("You have used your 5 free searches of the last 24 hours. Next free search in ", model.LockedText);
        Assert.True(model.CanBuy);

        TestSite.Store.SetBalance(TestSite.Email, 3);
        await model.SearchForAsync("0281010254");
        Assert.Equal(IntelSearchState.Completed, model.State);
        Assert.Equal(3, model.Matches[0].Lists.First(l => l.Kind == ResultListKind.Software).Items.Count);
        Assert.Equal("Token balance: 3", model.BalanceText);
        Assert.False(model.CanBuy);
    }

    private sealed class CountingService : IIntelSearchService
    {
        public int Calls;
        public bool IsDemo => false;

        public async Task<IntelSearchReply> SubmitAsync(IntelSearchRequest request, CancellationToken cancellationToken)
        {
            Calls++;
            await Task.Delay(Timeout.Infinite, cancellationToken);
            throw new InvalidOperationException();
        }

        public Task<IntelSearchReply> GetStatusAsync(JobTicket ticket, CancellationToken cancellationToken) => throw new InvalidOperationException();
    }

    [Fact]
    public async Task Too_short_query_is_refused_before_any_request_and_a_running_search_cancels()
    {
        var service = new CountingService();
        var model = new IntelSearchModel(service, new TaskPollDelay(), PollingPolicy.Provisional) { Query = " 12/_3 " };
        Assert.False(model.CanSearch);
        Assert.Equal("Enter at least 4 characters (spaces, / and _ do not count).", model.QueryHint);
        await model.SearchAsync();
        Assert.Equal(0, service.Calls);
        Assert.Equal(IntelSearchState.Idle, model.State);

        model.Query = "0281 010 254";
        var running = model.SearchAsync();
        Assert.True(model.CanCancel);
        model.Cancel();
        await running;
        Assert.Equal(IntelSearchState.Canceled, model.State);
        Assert.Equal(1, service.Calls);
    }

    [Fact]
    public async Task Balance_refreshes_from_the_site()
    {
        await SignedInModelAsync();
        var balance = new TokenBalanceModel(ApplicationIntelSearch.Balance);
        await balance.RefreshAsync();
        Assert.Equal("0", balance.BalanceText);
        Assert.Equal("5 of 5 left (last 24 hours)", balance.FreeSearchesText);

        TestSite.Store.SetBalance(TestSite.Email, 12);
        await balance.RefreshAsync();
        Assert.Equal("12", balance.BalanceText);
        Assert.Equal(TokenBalanceModel.WithTokens, balance.FreeSearchesText);
        Assert.Equal(string.Empty, balance.StatusText);
    }

    [Fact]
    public async Task Photo_loads_for_a_paid_member_and_is_locked_for_a_free_one()
    {
        await SignedInModelAsync();
        var locked = new EcuPhotoModel(ApplicationIntelSearch.Photos, "edc15-1037362728", "1037362728");
        await locked.LoadAsync();
        Assert.Equal(IntelSearchTexts.PhotoLockedMessage, locked.Message);

        TestSite.Store.SetBalance(TestSite.Email, 1);
        var photo = new EcuPhotoModel(ApplicationIntelSearch.Photos, "edc15-1037362728", "1037362728");
        await photo.LoadAsync();
        Assert.Equal(EcuPhotoState.Shown, photo.State);
        Assert.True(EcuPhotoModel.IsImage(photo.Bytes));
        Assert.Equal("ECU photo · 1037362728", photo.Title);
    }

    // --- the clients' and the reader's error paths ------------------------------------------

    private sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(answer(request));
    }

    private static readonly SessionCredentialSource Credentials =
        new(() => "tok_abcdefghijklmnopqrstuvwxyz", () => "0123456789abcdef0123456789abcdef");

    private static HttpResponseMessage Answer(HttpStatusCode status, string body, string type = "application/json")
        => new(status) { Content = new StringContent(body, Encoding.UTF8, type) };

    private static Task<IntelSearchReply> SearchWith(HttpResponseMessage response)
        => ApplicationIntelSearch.Create(Credentials, new StubHandler(_ => response))
            .SubmitAsync(new IntelSearchRequest("0281010254"), CancellationToken.None);

    [Fact]
    public async Task Search_client_tells_statuses_bad_bodies_and_oversized_replies_apart()
    {
        Assert.Equal(ReplyKind.Unauthorized, (await SearchWith(Answer(HttpStatusCode.Unauthorized, ""))).Kind);
        Assert.Equal(ReplyKind.Forbidden, (await SearchWith(Answer(HttpStatusCode.Forbidden, ""))).Kind);
        var wall = await SearchWith(Answer(HttpStatusCode.PaymentRequired,
            """{"error":"free_limit_reached","access":{"tier":"free","tokens":0,"free_limit":5,"free_left":0,"free_resets_in":60}}"""));
        Assert.Equal((FailureKind.FreeLimitReached, 5), (wall.Failure, wall.Access.FreeLimit));
        Assert.Equal(FailureKind.Server, (await SearchWith(Answer(HttpStatusCode.BadGateway, ""))).Failure);
        Assert.Equal(FailureKind.Protocol, (await SearchWith(Answer(HttpStatusCode.OK, "<html>"))).Failure);
        Assert.Equal(FailureKind.Protocol, (await SearchWith(Answer(HttpStatusCode.OK, new string(' ', IntelSearchReplyReader.MaxBodyLength + 1)))).Failure);

        var signedOut = ApplicationIntelSearch.Create(new SessionCredentialSource(() => null, () => "x"),
            new StubHandler(_ => throw new InvalidOperationException("nothing may be sent")));
        Assert.Equal(ReplyKind.Unauthorized, (await signedOut.SubmitAsync(new IntelSearchRequest("0281010254"), default)).Kind);
    }

    [Theory]
    [InlineData("""{"status":"error","message":"Missing ECU query"}""", FailureKind.BadQuery)]
    [InlineData("""{"error":"Invalid query","status":"ok"}""", FailureKind.BadQuery)]
    [InlineData("""{"error":"db down"}""", FailureKind.Service)]
    [InlineData("""{"status":"ok","outcome":{"found":"maybe"}}""", FailureKind.Protocol)]
    [InlineData("""{"status":"ok","result_type":"galaxy"}""", FailureKind.Protocol)]
    [InlineData("""{"status":"ok","outcome":{"found":true},"ecu":{}}""", FailureKind.Protocol)]
    [InlineData("[1,2]", FailureKind.Protocol)]
    public void Reader_turns_every_unreadable_body_into_a_failure(string body, FailureKind failure)
    {
        var reply = IntelSearchReplyReader.Read(body);
        Assert.Equal((ReplyKind.Failed, failure), (reply.Kind, reply.Failure));
    }

    [Fact]
    public void Reader_voids_an_access_block_whose_counts_do_not_hold()
    {
        Assert.Equal(AccessTier.None, IntelSearchReplyReader.ReadAccessReply("""{"access":{"tier":"free","sw_total":1,"sw_shown":2}}""").Tier);
        Assert.Equal(AccessTier.None, IntelSearchReplyReader.ReadAccessReply("""{"access":{"tier":"free","free_limit":5}}""").Tier);
        var ok = IntelSearchReplyReader.ReadAccessReply("""{"access":{"tier":"full","tokens":-1}}""");
        Assert.Equal((AccessTier.Full, (int?)null), (ok.Tier, ok.Tokens));
    }

    [Fact]
    public async Task Photo_and_balance_clients_map_refusals_and_bad_content()
    {
        async Task<EcuPhotoState> Photo(HttpResponseMessage response)
            => (await ApplicationIntelSearch.CreatePhotosForApplication(new StubHandler(_ => response)).GetAsync("abc", default)).State;

        await TestSite.SignInAsync();
        Assert.Equal(EcuPhotoState.SignInRequired, await Photo(Answer(HttpStatusCode.Unauthorized, "")));
        Assert.Equal(EcuPhotoState.Locked, await Photo(Answer(HttpStatusCode.Forbidden, "")));
        Assert.Equal(EcuPhotoState.Unavailable, await Photo(Answer(HttpStatusCode.OK, "<html>", "image/png")));
        Assert.Equal(EcuPhotoState.Unavailable, (await ApplicationIntelSearch.Photos.GetAsync("../x", default)).State);

        async Task<BalanceOutcome> Balance(HttpResponseMessage response)
            => (await new HttpTokenBalanceSource(TestSite.Root, Credentials, new StubHandler(_ => response)).GetAsync(default)).Outcome;
        Assert.Equal(BalanceOutcome.SignInRequired, await Balance(Answer(HttpStatusCode.Unauthorized, "")));
        Assert.Equal(BalanceOutcome.NotAvailable, await Balance(Answer(HttpStatusCode.OK, """{"access":{}}""")));
        Assert.Equal(BalanceOutcome.Failed, await Balance(Answer(HttpStatusCode.OK, new string(' ', 5000))));
        Assert.Throws<ArgumentException>(() => IntelSearchHttpSettings.ForSite(new Uri("http://www.dallemex.fr/")));
    }
}
