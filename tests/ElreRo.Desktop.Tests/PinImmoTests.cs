using System.Text;
using ElreRo.Desktop.Forms;
using ElreRo.Desktop.PinImmo;
using ElreRo.Desktop.Services;
using ElreRo.Desktop.Services.PinImmoHttp;
using Xunit;

namespace ElreRo.Desktop.Tests;

/// <summary>The PIN / IMMO page's model over the app's wiring, against the site's stand-in.</summary>
public class PinImmoTests
{
    private sealed class CountingService : IPinImmoService
    {
        public int Calls;

        public Task<PinImmoAnalyzeReply> AnalyzeAsync(PinImmoRequest request, CancellationToken cancellationToken)
        {
            Calls++;
            return ApplicationPinImmo.Service.AnalyzeAsync(request, cancellationToken);
        }
    }

    private sealed class KeepingTarget : IPinImmoSaveTarget
    {
        public PinImmoExportFile? Saved;

        public PinImmoSaveOutcome Save(PinImmoExportFile file)
        {
            Saved = file;
            return PinImmoSaveOutcome.Saved;
        }
    }

    private readonly CountingService _service = new();

    private PinImmoFormModel Model()
        => new(ApplicationPinImmo.Catalog, new LocalFileProbe(), _service, () => new DateTimeOffset(2026, 12, 14, 9, 30, 0, TimeSpan.Zero));

    private static string Dump(string name, byte[] content)
    {
        var path = TestSite.TempFolder(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        return path;
    }

    private static async Task<PinImmoFormModel> ChooseAsync(PinImmoFormModel model, params string[] choices)
    {
        await model.LoadAsync();
        for (var i = 0; i < choices.Length; i++) model.Fields[i].Selected = choices[i];
        return model;
    }

    [Fact]
    public async Task A_failed_load_says_why_and_retry_loads_the_catalogue_that_narrows_each_choice()
    {
        TestSite.Ensure();
        Session.Clear();
        var model = Model();
        await model.LoadAsync();
        Assert.Equal("Sign in again to load the PIN / IMMO catalogue.", model.StateText);
        Assert.True(model.CanRetry);

        await TestSite.SignInAsync();
        await model.LoadAsync();
        Assert.Equal("", model.StateText);
        Assert.False(model.CanRetry);
        Assert.Equal(new[] { "VAG", "Renault / Dacia" }, model.Fields[0].Items);

        model.Fields[0].Selected = "Renault / Dacia";
        Assert.Equal(new[] { "Bosch", "Continental" }, model.Fields[1].Items);
        model.Fields[1].Selected = "Bosch";
        Assert.Equal(new[] { "Bosch EDC16C3" }, model.Fields[2].Items);

        model.Fields[0].Selected = "VAG";
        Assert.Equal(new[] { "Bosch" }, model.Fields[1].Items);
        Assert.Empty(model.Fields[2].Items);
        model.Fields[1].Selected = "Bosch";
        Assert.Equal(new[] { "Bosch EDC17C46", "Bosch EDC16C3" }, model.Fields[2].Items);
        model.Fields[2].Selected = "Bosch EDC17C46";
        Assert.Equal(new[] { "Read IMMO data" }, model.Fields[3].Items);
        Assert.Equal(new[] { "EEPROM", "FLASH" }, model.Slots.Select(s => s.Rule.Label));
        Assert.False(model.Slots[0].Required);

        model.Fields[3].Selected = "Read IMMO data";
        Assert.Equal("Sign-in required · Uses 1 token per analysis · Daily limit: 20", model.PolicyText);
        Assert.True(model.Slots[0].Required);
        Assert.False(model.Slots[1].Required);
        Assert.Equal("Tricore TC1766, internal data flash", model.NoticeText);
    }

    [Fact]
    public async Task Files_of_the_wrong_type_or_size_are_refused_before_anything_is_sent()
    {
        await TestSite.SignInAsync();
        var model = await ChooseAsync(Model(), "VAG", "Bosch", "Bosch EDC17C46", "Read IMMO data");

        model.SetFile(0, Dump("eeprom.txt", new byte[16]));
        Assert.Equal("EEPROM takes .bin or .eep files.", model.Slots[0].Error);
        model.SetFile(0, Dump("eeprom.bin", new byte[65537]));
        Assert.Equal("The file is larger than 64 KB.", model.Slots[0].Error);
        Assert.False(model.CanAnalyze);
        await model.AnalyzeAsync();
        Assert.Equal(0, _service.Calls);

        model.SetFile(0, Dump("eeprom.EEP", new byte[65536]));
        Assert.True(model.CanAnalyze);
    }

    [Fact]
    public async Task Without_tokens_the_access_state_is_shown_and_with_tokens_the_result_is_saved_as_json()
    {
        await TestSite.SignInAsync();
        TestSite.Store.DailyRuns.Clear();
        TestSite.Store.SetBalance(TestSite.Email, 0);
        var model = await ChooseAsync(Model(), "VAG", "Bosch", "Bosch EDC17C46", "Read IMMO data");
        var eeprom = new byte[512];
        Encoding.ASCII.GetBytes("WVWZZZ1KZ9W123456").CopyTo(eeprom, 100);
        model.SetFile(0, Dump("eeprom.bin", eeprom));

        await model.AnalyzeAsync();
        Assert.Equal(1, _service.Calls);
        Assert.True(model.ShowsAccess);
        Assert.Equal("NO TOKENS", model.AccessBadge);
        Assert.Equal(new[] { "Tokens: 0", "Today: 0 of 20" }, model.AccessChips);
        Assert.Equal("This analysis uses 1 token. Buy a token pack on the site.", model.Message);
        Assert.False(model.HasResult);

        TestSite.Store.SetBalance(TestSite.Email, 2);
        await model.AnalyzeAsync();
        Assert.Equal("ALLOWED", model.AccessBadge);
        var run = model.Run!;
        Assert.Equal(new PinImmoRow("VIN", "WVWZZZ1KZ9W123456"), Assert.Single(run.ImmoRows));
        Assert.Contains(new PinImmoRow("EEPROM size", "512 bytes"), run.UnitRows);
        Assert.Equal("VAG · Bosch · Bosch EDC17C46 · Read IMMO data · 2026-12-14 09:30", model.LastAnalysisText);
        Assert.Equal(1, TestSite.Store.Balance(new ElreRo.Site.SiteUser(TestSite.Email, "", "")));

        var target = new KeepingTarget();
        Assert.Equal(PinImmoSaveOutcome.Saved, await run.DownloadAsync(target));
        Assert.Equal("immo-data-edc17c46-20261214-093000.json", target.Saved!.FileName);
        var json = Encoding.UTF8.GetString(target.Saved.ToArray());
        Assert.Contains("\"immo_data\"", json);
        Assert.Contains("WVWZZZ1KZ9W123456", json);

        // A refused run, or another unit, leaves no earlier result or access on screen.
        TestSite.Store.SetBalance(TestSite.Email, 0);
        await model.AnalyzeAsync();
        Assert.False(model.HasResult);
        model.Fields[2].Selected = "Bosch EDC16C3";
        Assert.False(model.ShowsAccess);
    }

    [Fact]
    public async Task The_site_follows_the_catalogue_and_a_file_without_a_vin_gives_the_empty_immo_text()
    {
        await TestSite.SignInAsync();
        TestSite.Store.DailyRuns.Clear();
        var eeprom = new byte[2048];
        // 19 characters in a row are no VIN, though 17 of them would be.
        Encoding.ASCII.GetBytes("XWVWZZZ1KZ9W1234567").CopyTo(eeprom, 10);
        var dump = Dump("95160.bin", eeprom);
        Task<PinImmoAnalyzeReply> Analyze(string brand, string profile, string unit)
            => ApplicationPinImmo.Service.AnalyzeAsync(new PinImmoRequest(brand, profile, unit, "read_immo", new[] { new PinImmoUpload("eeprom", dump) }), default);

        // The daily limit counts each unit and operation apart: five SID305 runs leave EDC16C3's five free.
        TestSite.Store.SetBalance(TestSite.Email, 5);
        for (var i = 0; i < 5; i++) Assert.Equal(PinImmoOutcome.Completed, (await Analyze("renault", "continental", "sid305")).Outcome);
        // A disabled brand, or a unit the brand is not offered, is refused.
        Assert.Equal(PinImmoOutcome.Rejected, (await Analyze("psa", "bosch", "edc16c3")).Outcome);
        Assert.Equal(PinImmoOutcome.Rejected, (await Analyze("renault", "bosch", "edc17c46")).Outcome);

        // FLASH is required only to read the PIN, and takes any size.
        var model = await ChooseAsync(Model(), "Renault / Dacia", "Bosch", "Bosch EDC16C3", "Read IMMO data");
        model.SetFile(0, dump);
        await model.AnalyzeAsync();
        Assert.False(model.Run!.HasImmo);
        Assert.Equal(PinImmoRun.ImmoEmpty, model.Run.ImmoEmptyText);
        model.SetFile(1, Dump("flash.bin", new byte[4096]));
        await model.AnalyzeAsync();
        Assert.Contains(new PinImmoRow("FLASH size", "4096 bytes"), model.Run!.UnitRows);
    }
}
