using System.Net;
using System.Text;
using ElreRo.Desktop.IntelSearch;
using ElreRo.Desktop.Services.IntelSearchWiring;
using ElreRo.Desktop.Services.TcuImmoHttp;
using ElreRo.Desktop.TcuImmo;
using ElreRo.Desktop.Views;
using Xunit;

namespace ElreRo.Desktop.Tests;

/// <summary>The TCU / IMMO page's model over the app's client, against the site's stand-in.</summary>
public class TcuImmoTests
{
    private const string Vin = "WVWZZZ1KZ9W123456";

    private sealed class NoDelay : IPollDelay
    {
        public Task DelayAsync(TimeSpan interval, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private sealed class KeepingTarget : ITcuImmoSaveTarget
    {
        public TcuImmoExport.TcuImmoResultFile? Json;
        public (string Name, byte[] Bytes)? Eeprom;

        public TcuImmoSaveOutcome SaveJson(TcuImmoExport.TcuImmoResultFile file)
        {
            Json = file;
            return TcuImmoSaveOutcome.Saved;
        }

        public TcuImmoSaveOutcome SaveEeprom(string fileName, TcuImmoEepromFile file)
        {
            Eeprom = (fileName, file.ToArray());
            return TcuImmoSaveOutcome.Saved;
        }
    }

    /// <summary>Answers the access check with a coded 422 and no access block; every other call reaches the site.</summary>
    private sealed class RefusingAccess() : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => request.RequestUri!.Query.EndsWith("tcu_immo/access", StringComparison.Ordinal)
                ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.UnprocessableEntity) { Content = new StringContent("""{"status":"denied","code":"TCU_UNIT_NOT_FOUND"}""") })
                : base.SendAsync(request, cancellationToken);
    }

    /// <summary>A dump of DQ200's EEPROM size (4 KB); DQ250's is 8 KB.</summary>
    private static string Dump(string vin, int size = 4096)
    {
        var bytes = new byte[size];
        for (var i = 0; i < bytes.Length; i++) bytes[i] = (byte)(i * 7 + 3);
        if (vin.Length > 0) Encoding.ASCII.GetBytes(vin).CopyTo(bytes, 64);
        var path = TestSite.TempFolder("eeprom.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private static void Attach(TcuImmoPageModel model, string key, string path)
        => model.Fields.Single(f => f.Field.Key == key).SetFile(path, new FileInfo(path).Length);

    private static async Task<TcuImmoPageModel> ChooseAsync(int tokens, string operation, HttpMessageHandler? handler = null)
    {
        await TestSite.SignInAsync();
        TestSite.Store.SetBalance(TestSite.Email, tokens);
        var client = handler is null ? HttpTcuImmoClient.ForApplication : new HttpTcuImmoClient(TestSite.Root, SessionCredentialSource.ForApplication(), handler);
        var model = new TcuImmoPageModel(client, new NoDelay(), () => new DateTimeOffset(2026, 12, 14, 10, 0, 0, TimeSpan.Zero));
        await model.LoadAsync();
        model.SelectedProfile = model.Profiles[0];
        model.SelectedUnit = model.Units[0];
        model.SelectedOperation = operation;
        await model.CheckAccessAsync();
        return model;
    }

    [Fact]
    public async Task Catalogue_loads_marks_coming_soon_profiles_and_shows_the_unit()
    {
        await TestSite.SignInAsync();
        var model = new TcuImmoPageModel(HttpTcuImmoClient.ForApplication, new NoDelay());
        await model.LoadAsync();

        Assert.Equal("", model.LoadMessage);
        Assert.Equal(new[] { "VAG DSG", "ZF 8HP - Coming soon" }, model.Profiles.Select(p => p.DisplayTitle));
        model.SelectedProfile = model.Profiles[1];
        Assert.Empty(model.Units);
        Assert.Equal(TcuImmoTexts.ComingSoonText, model.ProfileNote);

        model.SelectedProfile = model.Profiles[0];
        Assert.Equal(new[] { "DQ200 MQB (0CW)", "DQ250 MQB (0D9)" }, model.Units.Select(u => u.Title));
        model.SelectedUnit = model.Units[0];
        Assert.Equal("DQ200 MQB (0CW)\nFamily: DQ200 Gen2 | Memory: 95320 EEPROM | Target: DQ200\nSupported: 0CW300, 0CW300L", model.UnitMeta);
        Assert.Equal(new[] { "get_immo_data", "edit_immo_data", "clone_transfer" }, model.Operations.Select(o => o.Value));
        Assert.Equal(TcuImmoTexts.NotCheckedBadge, model.AccessBadge);
    }

    [Fact]
    public async Task Access_is_refused_unpaid_and_allowed_with_tokens()
    {
        var model = await ChooseAsync(0, "get_immo_data");
        Assert.False(model.IsAllowed);
        Assert.Equal(TcuImmoTexts.DeniedBadge, model.AccessBadge);
        Assert.Equal("The account does not have enough tokens.", model.AccessSummary);
        Assert.Equal(new[] { TcuImmoTexts.GetTokensLabel }, model.AccessActions);
        Assert.Contains(new TcuImmoChip("tokens: INSUFFICIENT (0/1)", TcuImmoChipTone.Warn), model.AccessChips);
        Assert.False(model.CanAnalyze);

        TestSite.Store.SetBalance(TestSite.Email, 3);
        await model.CheckAccessAsync();
        Assert.True(model.IsAllowed);
        Assert.Equal("TOKEN", model.AccessBadge);
        Assert.Equal("Access requirements are satisfied. Token requirement: 1 (not reserved).", model.AccessSummary);
        Assert.True(model.CanAnalyze);

        // A coded refusal without an access block is shown as denied, with its code's text.
        var refused = await ChooseAsync(3, "get_immo_data", new RefusingAccess());
        Assert.Equal((TcuImmoTexts.DeniedBadge, "TCU request rejected by trusted configuration."), (refused.AccessBadge, refused.AccessSummary));
        Assert.False(refused.CanAnalyze);
    }

    [Fact]
    public async Task Get_immo_data_runs_from_preflight_to_a_result_saved_as_json()
    {
        var model = await ChooseAsync(3, "get_immo_data");
        // Only this operation's fields: no SOURCE / TARGET files and no New VIN.
        Assert.Equal(new[] { "eeprom", "notify_email" }, model.Fields.Select(f => f.Field.Key));
        await model.AnalyzeAsync();
        Assert.Equal(TcuImmoTexts.SelectFileText, model.Fields[0].Error);

        // A DQ250 dump sent as DQ200 is told apart by its size.
        Attach(model, "eeprom", Dump(Vin, 8192));
        await model.AnalyzeAsync();
        Assert.Equal(TcuImmoTexts.ValidationAttention, model.StepTitle);
        Assert.Contains(new TcuImmoRow("Detected unit", "dq250_mqb", false), model.DecisionRows);
        Assert.Equal("MISMATCH", Assert.Single(model.FileCards).State);

        Attach(model, "eeprom", Dump(Vin));
        await model.AnalyzeAsync();
        Assert.Equal(TcuImmoTexts.FilesValidated, model.StepTitle);
        var card = Assert.Single(model.FileCards);
        Assert.Equal(("EEPROM", "IDENTIFIED"), (card.Title, card.State));
        Assert.Contains(new TcuImmoRow("Size", "4.00 KB", false), card.Rows);
        Assert.Contains(new TcuImmoRow("Confidence", "95%", false), card.Rows);
        Assert.Equal(new[] { TcuImmoTexts.ContinueLabel, TcuImmoTexts.CancelLabel }, model.DecisionActions.Select(a => a.Label));

        await model.RunActionAsync("continue");
        Assert.True(model.HasResult);
        Assert.Equal("Analysis Completed", model.ResultTitle);
        Assert.Equal(new TcuImmoRow("VIN", Vin, true), Assert.Single(model.ResultImmoRows));
        Assert.False(model.CanDownloadEeprom);
        Assert.StartsWith("TCU-", model.OperationRef);
        Assert.Equal(2, TestSite.Store.Balance(TestSite.Store.FindByEmail(TestSite.Email)!));
        // The finished job checks access again: the chips show the balance after it.
        Assert.Contains(new TcuImmoChip("tokens: PASS (2/1)", TcuImmoChipTone.Pass), model.AccessChips);

        var target = new KeepingTarget();
        Assert.Equal(TcuImmoSaveOutcome.Saved, model.SaveJson(target));
        Assert.Equal("tcu-immo-dq200_mqb-get_immo_data-20261214-100000.json", target.Json!.FileName);
        Assert.Contains("\"vin\": \"" + Vin + "\"", target.Json.Json);

        // Another dump, same choice: a second analysis runs and shows its own result.
        Assert.True(model.CanAnalyze);
        Attach(model, "eeprom", Dump("WVWZZZ1KZ9W654321"));
        await model.AnalyzeAsync();
        Assert.False(model.HasResult);
        await model.RunActionAsync("continue");
        Assert.Equal(new TcuImmoRow("VIN", "WVWZZZ1KZ9W654321", true), Assert.Single(model.ResultImmoRows));

        // The site refuses a file whose role belongs to another operation.
        var keys = TcuImmoKeys.TryCreate("tcu_immo_services", "vag_dsg", "dq200_mqb", "get_immo_data")!;
        var dump = Dump(Vin);
        var parts = new[] { "eeprom", "source_eeprom" }.Select(role => TcuImmoFormPart.Of(TcuImmoUpload.TryCreate(role, dump, 4096)!)).ToArray();
        var refused = await HttpTcuImmoClient.ForApplication.PreflightAsync(
            new TcuImmoStartRequest(keys, "tcu_immo_services", "DQ200", "95320 EEPROM", "tcu_immo", parts), default);
        Assert.Equal("TCU_INVALID_FILE_ROLE", refused.Code);
    }

    [Fact]
    public async Task Edit_writes_the_new_vin_into_an_eeprom_that_downloads_verified()
    {
        var model = await ChooseAsync(5, "edit_immo_data");
        Attach(model, "eeprom", Dump(Vin));
        var newVin = model.Fields.Single(f => f.Field.Key == "new_vin");
        newVin.Value = "WVWZZZ1KZ9W12345O";
        await model.AnalyzeAsync();
        Assert.Equal(TcuImmoTexts.PatternText, newVin.Error);

        newVin.Value = "WAUZZZ8P7AA000001";
        await model.AnalyzeAsync();
        await model.RunActionAsync("continue");
        Assert.Equal(TcuImmoTexts.ModifiedImmoData, model.ImmoTitle);
        Assert.True(model.CanDownloadEeprom);

        var target = new KeepingTarget();
        Assert.Equal(TcuImmoSaveOutcome.Saved, await model.SaveEepromAsync(target));
        Assert.Equal(TcuImmoTexts.EepromDone, model.SaveMessage);
        Assert.Equal("WAUZZZ8P7AA000001", Encoding.ASCII.GetString(target.Eeprom!.Value.Bytes, 64, 17));
        Assert.Equal(4096, target.Eeprom.Value.Bytes.Length);
    }

    [Fact]
    public async Task A_failed_job_offers_retry_and_a_blank_dump_needs_continue_anyway()
    {
        var model = await ChooseAsync(5, "get_immo_data");
        Attach(model, "eeprom", Dump(""));
        await model.AnalyzeAsync();
        await model.RunActionAsync("continue");
        Assert.False(model.HasResult);
        Assert.Equal(TcuImmoTexts.RetryNotePrefix + "2 retry attempts remaining.", model.Status.Message);
        Assert.True(model.CanRetry);

        var blank = TestSite.TempFolder("blank.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(blank)!);
        File.WriteAllBytes(blank, Enumerable.Repeat((byte)0xFF, 128).ToArray());
        Attach(model, "eeprom", blank);
        await model.RetryAsync();
        Assert.Equal(TcuImmoTexts.ValidationAttention, model.StepTitle);
        Assert.Equal("The uploaded dump looks empty, erased or invalid.", model.Status.Message);
        Assert.Equal(new[] { "continue_anyway", "cancel" }, model.DecisionActions.Select(a => a.Action));
        await model.RunActionAsync("cancel");
        Assert.Equal(TcuImmoTexts.CancelledTitle, model.StepTitle);
    }

    [Fact]
    public async Task A_file_changed_since_it_was_chosen_is_not_sent()
    {
        var model = await ChooseAsync(5, "get_immo_data");
        var path = Dump(Vin);
        Attach(model, "eeprom", path);
        File.AppendAllText(path, "more");
        await model.AnalyzeAsync();
        Assert.Equal(TcuImmoTexts.FileChangedText, model.Status.Message);
        Assert.Equal(TcuImmoTone.Error, model.Status.Tone);
    }

    // --- the readers' and TcuJs's rules ---------------------------------------------------------

    [Fact]
    public void Readers_gate_routes_before_reading_and_refuse_bad_bodies()
    {
        Assert.Equal(TcuImmoOutcome.SignInRequired, TcuImmoReplyReader.ReadAccess(401, """{"status":"allowed","access_nonce":"x"}""").Outcome);
        Assert.Equal(TcuImmoOutcome.NotOpen, TcuImmoReplyReader.ReadPreflight(403, """{"code":"TCU_CLIENT_NOT_OPEN"}""").Outcome);
        Assert.Equal(TcuImmoOutcome.Ok, TcuImmoReplyReader.ReadPreflight(403, """{"code":"OTHER_CODE"}""").Outcome);
        Assert.Equal(TcuImmoOutcome.RouteOff, TcuImmoReplyReader.ReadDispatch(503, """{"code":"TCU_CLIENT_OFF"}""").Outcome);
        Assert.Equal(TcuImmoOutcome.BadReply, TcuImmoReplyReader.ReadStatus(200, "[1]").Outcome);
        Assert.False(TcuImmoReplyReader.ReadAccess(200, """{"status":"allowed"}""").IsAllowed);

        var preflight = TcuImmoReplyReader.ReadPreflight(200, """{"status":"ready","preflight_id":"PF-20261214100000-abcdef012345","preflight_token":"x"}""");
        Assert.Null(preflight.Ticket);
        var status = TcuImmoReplyReader.ReadStatus(200, """{"preflight":{"operation":" edit_immo_data ","worker_status":"failed"},"retry":{"allowed":"yes","remaining":"2","code":"TCU_RETRY_LIMIT_REACHED"}}""");
        Assert.Equal(("edit_immo_data", false, 2d), (status.Operation, status.Retry.Allowed, status.Retry.Remaining));
        Assert.Equal(TcuImmoTexts.RetryLimitNote, TcuImmoTexts.FailureNote(status.Retry, false));

        var access = TcuImmoReplyReader.ReadAccess(200,
            """{"access":{"decision":"ALLOW","checks":{"daily_limit":{"status":"ACTIVE","used":3,"limit":0},"login":"required","tokens":{"status":"PASS","available":2}}}}""").Access!;
        Assert.Equal(new[]
        {
            new TcuImmoChip("daily limit: ACTIVE (3/unlimited)", TcuImmoChipTone.Pass), new TcuImmoChip("login: required", TcuImmoChipTone.Fail),
            new TcuImmoChip("tokens: PASS (2/0)", TcuImmoChipTone.Pass),
        }, access.Checks);
        Assert.Equal("Unknown response", TcuImmoTexts.MessageFor("TCU_ML350_TIMEOUT"));
    }

    [Fact]
    public void Catalogue_reader_drops_disabled_profiles_bad_keys_and_unusable_patterns()
    {
        var catalog = TcuImmoCatalogReader.Read(
            """{"profiles":[{"profile_key":"a","status":"disabled"},{"profile_key":"bad key"},{"profile_key":"b","units":[{"key":"u"}]},{"profile_key":"b"}]}""",
            """{"units":{"u":{"title":"U","target":"T","fields":[{"key":"f","type":"HEX","pattern":"(","maxlength":5000,"required_for":["x",1,"x"]}]}}}""")!;
        Assert.Equal("tcu_immo_services", catalog.Service);
        Assert.Equal(new[] { "b" }, catalog.Profiles.Select(p => p.Key));
        var field = catalog.Units["u"].Fields[0];
        Assert.Equal((TcuImmoFieldType.Hex, "", (int?)null, 3), (field.Type, field.Pattern, field.MaxLength, field.RawRequiredForCount));
        Assert.Equal(new[] { "x" }, field.RequiredFor);
        Assert.Equal("T", catalog.Units["u"].Family);
        Assert.True(TcuJs.IsUndefined(catalog.Units["u"].ImmoType));
        Assert.Null(TcuImmoCatalogReader.Read("{}", """{"units":{}}"""));
        Assert.Equal(TcuImmoTexts.PatternText, field.Check("12 zz", "x"));
        Assert.Equal(TcuImmoTexts.FillOutText, field.Check("", "x"));
        Assert.Null(field.Check("", "y"));
    }

    [Theory]
    [InlineData(1e21, "1e+21")]
    [InlineData(123456789012345680000d, "123456789012345680000")]
    [InlineData(0.000001, "0.000001")]
    [InlineData(1e-7, "1e-7")]
    [InlineData(-2.5, "-2.5")]
    [InlineData(double.NaN, "NaN")]
    public void Number_prints_as_javascript_does(double value, string text) => Assert.Equal(text, TcuJs.Number(value));

    [Fact]
    public void Javascript_values_keep_undefined_truthiness_number_string_trim_and_stringify()
    {
        var obj = TcuJs.ParseObject("""{"b":1,"2":"x","a":[null,true,"s"],"1":{},"b":2.5}""")!;
        Assert.Equal(new[] { "1", "2", "b", "a" }, obj.Keys);
        Assert.Equal(2.5, obj.Get("b"));
        Assert.True(TcuJs.IsUndefined(obj.Get("missing")));
        Assert.True(TcuJs.IsUndefined(TcuJs.Get("text", "length")));
        Assert.Null(TcuJs.ParseObject("[]"));

        Assert.False(TcuJs.Truthy(0d) || TcuJs.Truthy(double.NaN) || TcuJs.Truthy("") || TcuJs.Truthy(null) || TcuJs.Truthy(TcuJs.Undefined));
        Assert.True(TcuJs.Truthy("0") && TcuJs.Truthy(new List<object?>()) && TcuJs.Truthy(obj.Get("1")));

        Assert.Equal(0, TcuJs.ToNumber(" "));
        Assert.Equal(255, TcuJs.ToNumber("0xff"));
        Assert.Equal(12.5, TcuJs.ToNumber(" 12.5\n"));
        Assert.True(double.IsNaN(TcuJs.ToNumber("12px")));
        Assert.True(double.IsNaN(TcuJs.ToNumber(TcuJs.Undefined)));
        Assert.Equal(7, TcuJs.ToNumber(new List<object?> { "7" }));

        Assert.Equal(",true,s", TcuJs.String(obj.Get("a")));
        Assert.Equal("[object Object]", TcuJs.String(obj.Get("1")));
        Assert.Equal("a b", TcuJs.TrimJs("\uFEFF\u00A0a b\u2028\t"));
        Assert.Equal("\u0085a", TcuJs.TrimJs("\u0085a"));

        Assert.Equal("""{"1":{},"2":"x","b":2.5,"a":[null,true,"s"]}""", TcuJs.Stringify(obj, false));
        Assert.Equal("{\n  \"q\": \"\\\"\\n\\u0001\"\n}", TcuJs.Stringify(TcuJs.ParseObject("{\"q\":\"\\\"\\n\\u0001\"}"), true));
        Assert.Null(TcuJs.Stringify(TcuJs.Undefined, false));
    }
}
