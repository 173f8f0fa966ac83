namespace ElreRo.Desktop.VagCoding
{
    /// <summary>
    /// Code is the diagnostic address used as the key in every lookup; Option is the text shown in
    /// the picker.
    /// </summary>
    public sealed record VagModule(string Code, string Name, string Option);

    public sealed record VagChoice(string Value, string Label);
}
