namespace ElreRo.Desktop.Services;

/// <summary>How <see cref="AuthService.RestoreAsync"/> ended.</summary>
public enum RestoreResult
{
    /// <summary>No session was saved.</summary>
    NoSession,

    /// <summary>The saved session is valid and now active.</summary>
    Restored,

    /// <summary>The site refused the saved session, or its reply could not be read.</summary>
    Rejected,

    /// <summary>The site could not be reached; the saved session is kept.</summary>
    Offline,
}
