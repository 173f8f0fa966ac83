/*
 * Holds the fixed English text used to lay out search results, and turns server codes into that
 * text. The codes "hw" and "sw" pick the hardware or software headline and subline, and any other
 * code, null included, picks the generic reference pair. Confidence codes map to MatchConfidence,
 * which then maps to badge text; unknown values give None and an empty badge. IntelSearchMatch
 * compares some of these strings by exact ordinal text to decide what a Node card shows.
 */
namespace ElreRo.Desktop.IntelSearch;

/// <summary>Labels, headings and badges used when a search result is laid out.</summary>
public static class IntelSearchResultLabels
{
    public const string Brand = "Brand";
    public const string CarType = "Type";
    public const string EcuType = "ECU";
    /// <summary>
    /// IntelSearchMatch.RowFields keeps a Node field only when its label exactly equals this or
    /// PartNumber, so changing the text changes what the Node header shows.
    /// </summary>
    public const string Manufacturer = "Manufacturer";
    public const string Family = "ECU Family";
    public const string Model = "ECU Model";
    public const string ManufacturerRef = "Ref";
    /// <summary>
    /// Has the same text "PN" as PartNumbers; RowFields compares field labels with this constant,
    /// while RowLists compares list headings with the other.
    /// </summary>
    public const string PartNumber = "PN";
    public const string Hardware = "HW";
    public const string Software = "SW";
    public const string SoftwareVersions = "ECU Software Versions";
    public const string Vehicles = "Compatible Vehicles";
    /// <summary>
    /// On a Node card, RowLists keeps only lists whose heading equals this text, compared
    /// case-sensitively.
    /// </summary>
    public const string PartNumbers = "PN";
    public const string HardwareVersions = "HW";
    public const string NodeSoftware = "SW";
    public const string Models = "ECU Models";
    public const string FamilyTitle = "ECU family";
    public const string MultipleChassis = "Several chassis";
    public const string HardwareHeadline = "HW Reference Detected";
    public const string HardwareSubline = "Compatible with multiple software versions";
    public const string SoftwareHeadline = "Software Version Detected";
    public const string SoftwareSubline = "Compatible vehicle(s) identified";
    public const string ReferenceHeadline = "Reference identified";
    public const string ReferenceSubline = "ECU data detected";
    public const string OneEcuNote = "The details above describe one ECU with this reference. The software list covers every ECU that carries it.";

    /// <summary>Headline for the kind of reference the service detected.</summary>
    public static string HeadlineFor(string? typeDetected) => typeDetected switch
    {
        "hw" => HardwareHeadline,
        "sw" => SoftwareHeadline,
        _ => ReferenceHeadline,
    };

    /// <summary>Second line for the kind of reference the service detected.</summary>
    public static string SublineFor(string? typeDetected) => typeDetected switch
    {
        "hw" => HardwareSubline,
        "sw" => SoftwareSubline,
        _ => ReferenceSubline,
    };

    /// <summary>Convert the server's confidence code; unknown codes give <see cref="MatchConfidence.None"/>.</summary>
    public static MatchConfidence ConfidenceFromCode(string? code) => code switch
    {
        "very_high" => MatchConfidence.VeryHigh,
        "high" => MatchConfidence.High,
        "medium" => MatchConfidence.Medium,
        "low" => MatchConfidence.Low,
        _ => MatchConfidence.None,
    };

    /// <summary>Badge text for a confidence, or empty when there is none.</summary>
    public static string ConfidenceBadge(MatchConfidence confidence) => confidence switch
    {
        MatchConfidence.VeryHigh => "HIGH CONFIDENCE",
        MatchConfidence.High => "GOOD MATCH",
        MatchConfidence.Medium => "MEDIUM MATCH",
        MatchConfidence.Low => "LOW MATCH",
        _ => string.Empty,
    };
}
