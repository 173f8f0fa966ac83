/*
 * Immutable positional records for VAG modules, platforms, confirmations, choices, example values
 * and per-module profiles; equality compares every field, so list fields depend on the list's own
 * Equals.
 */
using System.Collections.Generic;

namespace ElreRo.Desktop.VagCoding;

public sealed record VagModule(string Code, string Name, string ComboLabel);

public sealed record VagPlatform(string Code, string Brand, string Name, IReadOnlyList<string> Modules);

public sealed record VagConfirmation(string Title, string Text);

public sealed record VagChoice(string Key, string Label);

public sealed record VagExamples(string Part, string Hw, string Sw, string Component, string Coding);

/// <summary>
/// Most parameters are strings, so swapping two positional arguments still compiles; keep this
/// order in step with every constructor call.
/// </summary>
public sealed record VagModuleProfile(
    string Code,
    string Title,
    string Selected,
    string Mode,
    string Status,
    VagTone StatusTone,
    string Engine,
    string Policy,
    string Risk,
    string DynamicTitle,
    string DynamicPill,
    string CheckTitle,
    string CheckPill,
    IReadOnlyList<string> Tags,
    IReadOnlyList<VagConfirmation> Confirmations);
