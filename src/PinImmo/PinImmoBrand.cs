namespace ElreRo.Desktop.PinImmo;

/// <summary>
/// Brand checkbox definition discovered from the Chrome extension source.
/// </summary>
public sealed record PinImmoBrand(string Key, string Label, bool Enabled);
