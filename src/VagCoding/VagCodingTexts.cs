/*
 * Collects the fixed English strings of the VAG coding screen as constants, so labels, input
 * hints, waiting messages and card titles sit in one place.
 */
namespace ElreRo.Desktop.VagCoding;

public static class VagCodingTexts
{
    /// <summary>
    /// The › between the two parts is a literal character, not markup.
    /// </summary>
    public const string Breadcrumb = "ECU Services  ›  VAG Coding Intelligence";
    public const string Title = "VAG Coding Intelligence Center";
    public const string Subtitle = "VIN-first coding analysis for ABS, BCM, ECU, TCM/DSG, Gateway and other VAG modules.";
    public const string InputTitle = "Vehicle / Module Input";
    public const string InputChip = "Analyzer";
    public const string VinLabel = "VIN Number";
    public const string ModuleLabel = "Target Module";
    public const string ProfileLabel = "Profile / Mode";
    public const string PartLabel = "Part Number";
    public const string HwLabel = "HW";
    public const string SwLabel = "SW";
    public const string ComponentLabel = "Component";
    public const string CodingLabel = "Current Coding (Optional)";
    public const string AsamLabel = "ASAM";
    public const string RodLabel = "ROD";
    public const string AnalyzeLabel = "Analyze Module";
    public const string ResetLabel = "Reset";
    public const string Notice = "V2 works as an intelligence center. Safe profiles may produce controlled suggestions; sensitive modules stay read-only with expert review.";
    /// <summary>
    /// This sample passes VagVin.Resolve: it has 17 characters and no I, O or Q, and its platform
    /// part is 1K.
    /// </summary>
    public const string VinHint = "Example: WVWZZZ1KZ9W123456";
    /// <summary>
    /// Matches the opening text of VinHint and the other example hints, including its trailing
    /// space.
    /// </summary>
    public const string ExamplePrefix = "Example: ";
    public const string PartHint = "Part number";
    public const string HwHint = "HW reference";
    public const string SwHint = "SW reference";
    public const string ComponentHint = "Component name";
    public const string CodingHint = "Paste current module coding here";
    public const string AsamHint = "Optional ASAM";
    public const string RodHint = "Optional ROD";
    /// <summary>
    /// Names the button by the same text that AnalyzeLabel holds.
    /// </summary>
    public const string Waiting = "Enter the VIN, then press Analyze Module.";
    public const string PlatformLabel = "Detected Platform";
    public const string VehicleLabel = "Vehicle Family";
    public const string SelectedLabel = "Selected Module";
    public const string ModeLabel = "Intelligence Mode";
    /// <summary>
    /// An em dash that fills a field which has no value yet.
    /// </summary>
    public const string NoValue = "—";
    public const string EngineLabel = "Engine Type";
    public const string PolicyLabel = "Policy";
    public const string RiskLabel = "Risk Level";
    public const string VinCardTitle = "VIN / Platform Resolution";
    public const string VinCardChip = "Auto-filled";
    public const string Mk60Title = "Resolved MK60EC1 VIN Bytes";
    /// <summary>
    /// Lists the same seven byte keys, in the same order, that VagVin.Resolve puts into Mk60Bytes.
    /// </summary>
    public const string Mk60Chip = "BYTE[01/03/05/07/09/11/13]";
    public const string SignalsTitle = "Resolved VIN / Platform Signals";
    /// <summary>
    /// Names the four entries of VagVin.Resolve's VinParts in their order.
    /// </summary>
    public const string SignalsChip = "WMI + Platform + Year + Plant";
    public const string ExpectedTitle = "Expected / Useful Modules";
    public const string ExpectedChip = "from platform map";
    public const string NoPlatformMap = "No platform module map found";
    public const string UseVcdsEvidence = "Use VCDS evidence";
    public const string VinWaiting = "The VIN bytes and the platform appear here after the analysis.";
    public const string CodingWaiting = "The coding appears here after the analysis.";
    public const string NothingToCheck = "Paste the current coding to check its bytes.";
    public const string EvidenceTitle = "VCDS Evidence Candidates";
    public const string EvidenceChip = "Database matcher";
    public const string EvidenceNotConnected = "Evidence database not connected yet.";
    public const string ExportLabel = "Export Report";
    public const string ExpertLabel = "Request Expert Review";
    public const string ComingSoon = "Coming soon";
    public const string ConfirmTitle = "Required Confirmation";
    public const string ConfirmChip = "Before final suggestion";
    /// <summary>
    /// This is a readonly field rather than a const because arrays cannot be constants. The field
    /// cannot be reassigned, and the list keeps these four badges in this order.
    /// </summary>
    public static readonly IReadOnlyList<string> Badges = new[]
    {
        "Multi Module V2",
        "VIN Auto Resolver",
        "VCDS Matcher",
        "Risk Scoring",
    };
}
