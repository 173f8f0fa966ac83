using ElreRo.Desktop.Forms;
using ElreRo.Desktop.Views;
using Xunit;

namespace ElreRo.Desktop.Tests;

/// <summary>The ECU service pages' form, as ServicePageView builds it.</summary>
public class ServiceFormTests : IDisposable
{
    private readonly List<ServiceRequestDraft> _sent = new();

    private readonly List<string> _files = new();

    private sealed class RecordingSubmitter(List<ServiceRequestDraft> sent) : IServiceSubmitter
    {
        private readonly NotConnectedSubmitter _inner = new();

        public Task<SubmitResult> SubmitAsync(ServiceRequestDraft draft, CancellationToken cancellationToken)
        {
            sent.Add(draft);
            return _inner.SubmitAsync(draft, cancellationToken);
        }
    }

    private ServiceFormModel Form(ServicePageDefinition page)
        => new(page, new PreviewOptionsSource(), new RecordingSubmitter(_sent), new LocalFileProbe());

    private string TempFile(long length)
    {
        var path = TestSite.TempFolder("dump.bin");
        _files.Add(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var stream = File.Create(path);
        stream.SetLength(length);
        return path;
    }

    /// <summary>Each file lives alone in its folder; both go when the test ends.</summary>
    public void Dispose()
    {
        foreach (var path in _files) Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
    }

    [Fact]
    public void Brand_family_and_type_cascade_and_a_new_brand_resets_the_rest()
    {
        var form = Form(ServicePageCatalog.Cloning);
        var (brand, family, type) = (form.Fields[0], form.Fields[1], form.Fields[2]);
        Assert.True(brand.IsEnabled);
        Assert.False(family.IsEnabled);

        brand.Selected = "VAG";
        Assert.Equal(new[] { "Bosch EDC17", "Bosch MED17", "Continental Simos" }, family.Items);
        family.Selected = "Bosch EDC17";
        Assert.Equal(new[] { "EDC17C64", "EDC17CP14", "EDC17C46" }, type.Items);
        type.Selected = "EDC17C46";

        brand.Selected = "BMW";
        Assert.Null(family.Selected);
        Assert.Null(type.Selected);
        Assert.False(type.IsEnabled);
        family.Selected = "Bosch EDC17";
        Assert.Equal(new[] { "EDC17C41", "EDC17CP02" }, type.Items);
    }

    [Fact]
    public void Missing_empty_and_oversized_files_are_refused_with_their_reason()
    {
        var form = Form(ServicePageCatalog.Tuning);
        Assert.False(form.SetFile(0, Path.Combine(Path.GetTempPath(), "elrero-tests", "none", "missing.bin")));
        Assert.Equal("File not found.", form.Slots[0].Display);
        Assert.False(form.SetFile(0, TempFile(0)));
        Assert.Equal("The file is empty.", form.Slots[0].Error);
        Assert.False(form.SetFile(0, TempFile(ServiceFormModel.MaxFileBytes + 1)));
        Assert.Equal("The file is larger than 256 MB.", form.Slots[0].Error);

        Assert.True(form.SetFile(0, TempFile(15800)));
        Assert.Equal("dump.bin  ·  15.4 KB", form.Slots[0].Display);
        form.ClearFile(0);
        Assert.False(form.Slots[0].HasFile);
        Assert.Equal("Drop file or browse", form.Slots[0].Display);
    }

    [Fact]
    public async Task A_complete_form_builds_its_draft_and_ends_not_connected()
    {
        var form = Form(ServicePageCatalog.Airbag);
        form.Fields[0].Selected = "PSA";
        form.Fields[1].Selected = "Continental";
        Assert.False(form.CanSubmit);
        await form.SubmitAsync();
        Assert.Empty(_sent);

        form.Fields[2].Selected = "Airbag control unit";
        var file = TempFile(4096);
        form.SetFile(0, file);
        Assert.True(form.CanSubmit);
        await form.SubmitAsync();

        var draft = Assert.Single(_sent);
        Assert.Equal("airbag", draft.Key);
        Assert.Equal(new[] { new DraftSelection("Brand", "PSA"), new DraftSelection("Module family", "Continental"),
            new DraftSelection("Module type", "Airbag control unit") }, draft.Selections);
        Assert.Equal(new DraftFile("MODULE FILE", file, 4096), Assert.Single(draft.Files));
        Assert.Equal(ServiceFormModel.NotConnectedChip, form.ChipText);
        Assert.Equal(ServiceFormModel.NotConnectedMessage, form.Message);

        // Any edit afterwards means the answer no longer matches the form.
        form.ClearFile(0);
        Assert.Equal(ServiceFormModel.WaitingChip, form.ChipText);
        Assert.False(form.CanSubmit);
    }
}
