using ElreRo.Desktop.VagCoding;
using Xunit;

namespace ElreRo.Desktop.Tests;

/// <summary>The VAG Coding Intelligence page's model, as VagCodingView drives it.</summary>
public class VagCodingTests
{
    private const string Vin = "wvwzzz 1kz9w123456";

    private static string[] Cells(IReadOnlyList<VagCell> cells) => cells.Select(c => c.Label + "=" + c.Value).ToArray();

    [Fact]
    public void A_valid_vin_resolves_platform_vehicle_and_vin_cells_for_the_module()
    {
        var model = new VagCodingModel { Vin = Vin };
        model.Analyze();

        Assert.True(model.HasAnalysis);
        Assert.Equal("1K", model.PlatformText);
        Assert.Equal("VW Golf/Jetta V (2004 > 2009)", model.VehicleText);
        Assert.Equal(new[] { "BYTE[01]=3B", "BYTE[03]=0D", "BYTE[05]=24", "BYTE[07]=FD", "BYTE[09]=0F", "BYTE[11]=E9", "BYTE[13]=1F" },
            Cells(model.VinCells));

        // Another module re-runs the analysis with its own view of the VIN.
        model.SelectedModule = model.Modules.Single(m => m.Code == "19");
        Assert.Equal(new[] { "WMI=WVW", "Platform=1K", "Year=9", "Plant=W" }, Cells(model.VinCells));
        Assert.Equal("19", Assert.Single(model.ExpectedModules, t => t.Highlight).Text);
        Assert.Equal("Example: WVWZZZ1KZ9W123456", model.VinHint);

        model.Vin = "WVWZZZ99Z9W123456";
        model.Analyze();
        Assert.Equal(VagCodingData.UnknownPlatform, model.VehicleText);
        Assert.Equal(new[] { "No platform module map found", "Use VCDS evidence" }, model.ExpectedModules.Select(t => t.Text));
    }

    [Theory]
    [InlineData("WVWZZZ1KZ9W12345", VagVin.ErrorLength)]
    [InlineData("WVWZZZ1KZ9W12345O", VagVin.ErrorLetters)]
    public void An_invalid_vin_shows_its_error_and_clears_the_result(string vin, string error)
    {
        var model = new VagCodingModel { Vin = Vin };
        model.Analyze();
        model.Vin = vin;
        model.Analyze();
        Assert.Equal(error, model.ErrorText);
        Assert.False(model.HasAnalysis);
        Assert.Empty(model.VinCells);
        Assert.Equal("—", model.VehicleText);
        Assert.False(model.ShowWaiting);
    }

    [Fact]
    public void Coding_check_marks_matching_mismatching_and_missing_mirror_bytes()
    {
        var model = new VagCodingModel { Vin = Vin, Coding = "01 00 03 00 0f 00 12 00 80 00 C0 00 00 00" };
        model.Analyze();
        Assert.Equal("010003000F0012008000C0000000", model.CodingPreview);
        Assert.Equal(new[]
        {
            ("B00 → B08", "01/80", VagCellState.Match), ("B02 → B10", "03/C0", VagCellState.Match),
            ("B04 → B12", "0F/00", VagCellState.Mismatch), ("B06 → B14", "12/--", VagCellState.Missing),
        }, model.CheckCells.Select(c => (c.Label, c.Value, c.State)));

        model.SelectModule("09");
        Assert.Contains(model.CheckCells, c => c.Label == "Bytes" && c.Value == "14");
        model.Coding = "";
        model.Analyze();
        Assert.True(model.ShowNothingToCheck);
    }

    [Fact]
    public void Reset_restores_the_defaults()
    {
        var model = new VagCodingModel { Vin = Vin, Coding = "0102", PartNumber = "1K0907379AC" };
        model.SelectModule("02");
        model.SelectedProfile = model.Profiles[3];
        model.Analyze();

        model.Reset();
        Assert.Same(VagCodingData.Modules[0], model.SelectedModule);
        Assert.Same(VagCodingData.Profiles[0], model.SelectedProfile);
        Assert.Equal(("", "", ""), (model.Vin, model.Coding, model.PartNumber));
        Assert.True(model.ShowWaiting);
        Assert.Equal("The coding appears here after the analysis.", model.CodingPreview);
    }
}
