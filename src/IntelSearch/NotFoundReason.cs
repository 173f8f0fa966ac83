using System;

namespace ElreRo.Desktop.IntelSearch;

/// <summary>
/// Why a search found nothing, so the screen can tell the user what to change.
/// <see cref="Unknown"/> covers a missing or unrecognized code, which is shown as the
/// ordinary "no results" state.
/// </summary>
public enum NotFoundReason
{
    /// <summary>No reason was reported, or it was one this client does not recognize.</summary>
    Unknown,

    /// <summary>The reference is too short to search.</summary>
    ReferenceTooShort,

    /// <summary>A plain reference that is not in the database.</summary>
    ReferenceNotInDatabase,

    /// <summary>An ECU family name that is not recognized.</summary>
    FamilyUnknown,

    /// <summary>A whole ECU family group, which is not searchable yet.</summary>
    FamilyGroupNotSupported,

    /// <summary>An ASAM reference that is not in the database.</summary>
    AsamNotInDatabase,

    /// <summary>A reference that contains wildcards, which is not supported yet.</summary>
    WildcardNotSupported,

    /// <summary>A partial reference, which is not supported yet.</summary>
    PartialNotSupported,

    /// <summary>A model that is not in the database.</summary>
    ModelNotFound,

    /// <summary>A family name that is not in the database.</summary>
    FamilyRootNotFound,

    /// <summary>An ECU unit that is not in the database.</summary>
    UnitNotFound,

    /// <summary>The text did not match any known reference format.</summary>
    PatternNotRecognized,
}

/// <summary>
/// Reads the reason code reported with a NOT_FOUND result. An unknown code yields
/// <see cref="NotFoundReason.Unknown"/>.
/// </summary>
public static class NotFoundReasons
{
    /// <summary>Convert the server's code into a reason. Null and unknown codes give <see cref="NotFoundReason.Unknown"/>.</summary>
    public static NotFoundReason FromServer(string? value) => value switch
    {
        "reference_too_short" => NotFoundReason.ReferenceTooShort,
        "reference_not_in_database" => NotFoundReason.ReferenceNotInDatabase,
        "family_unknown" => NotFoundReason.FamilyUnknown,
        "family_group_not_supported_yet" => NotFoundReason.FamilyGroupNotSupported,
        "wildcard_not_supported_yet" => NotFoundReason.WildcardNotSupported,
        "partial_search_not_supported_yet" => NotFoundReason.PartialNotSupported,
        "pattern_not_recognized" => NotFoundReason.PatternNotRecognized,
        "asam_not_in_database" => NotFoundReason.AsamNotInDatabase,
        "ecu_model_not_found" => NotFoundReason.ModelNotFound,
        "family_root_not_found" => NotFoundReason.FamilyRootNotFound,
        "ecu_unit_not_found" => NotFoundReason.UnitNotFound,
        _ => NotFoundReason.Unknown,
    };
}
