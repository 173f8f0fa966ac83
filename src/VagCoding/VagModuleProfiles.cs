using System.Collections.Generic;

namespace ElreRo.Desktop.VagCoding
{
    /// <summary>
    /// Display texts for one module's panel; Tone sets the status colour and Tags feed ModuleTags.
    /// </summary>
    public sealed record VagModuleProfile(
        string Code, string Title, string Short, string Mode, string Intelligence, VagTone Tone,
        string Generator, string Status, string Risk, string Preview, string Consistency,
        string ConsistencyMetric,
        string PrimaryLabel, IReadOnlyList<string> Tags, IReadOnlyList<VagConfirmation> Confirmations);

    public sealed record VagConfirmation(string Title, string Body);

    /// <summary>
    /// Highlight marks the entry the view emphasises, such as the selected module.
    /// </summary>
    public sealed record VagTag(string Text, bool Highlight);

    public sealed record VagExamples(
        string Part, string Hw, string Sw, string Component, string Coding);
}
