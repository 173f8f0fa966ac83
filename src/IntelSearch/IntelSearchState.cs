namespace ElreRo.Desktop.IntelSearch;

/// <summary>
/// Every state the search window can be in, as used by the GUI and
/// <see cref="IntelSearchTexts"/>.
/// </summary>
public enum IntelSearchState
{
    /// <summary>Nothing submitted yet, or the user reset the window.</summary>
    Idle,

    /// <summary>The search request is being created.</summary>
    Submitting,

    /// <summary>Accepted and waiting for the service to pick it up.</summary>
    Pending,

    /// <summary>The service is searching.</summary>
    Processing,

    /// <summary>Finished and at least one ECU matched.</summary>
    Completed,

    /// <summary>Finished, but nothing matched this reference.</summary>
    NotFound,

    /// <summary>The search could not be completed; see <see cref="FailureKind"/>.</summary>
    Failed,

    /// <summary>The user canceled before the search finished.</summary>
    Canceled,

    /// <summary>The user is signed out or its token expired.</summary>
    AuthenticationRequired,

    /// <summary>The service refused this request.</summary>
    AccessDenied,
}

/// <summary>Small predicates so the window can ask questions without repeating state lists.</summary>
public static class IntelSearchStateExtensions
{
    /// <summary>True while a background search is still running.</summary>
    public static bool IsBusy(this IntelSearchState state) =>
        state == IntelSearchState.Submitting || state == IntelSearchState.Pending || state == IntelSearchState.Processing;

    /// <summary>True when the window should show an error treatment.</summary>
    public static bool IsProblem(this IntelSearchState state) =>
        state == IntelSearchState.Failed
        || state == IntelSearchState.AccessDenied
        || state == IntelSearchState.AuthenticationRequired;
}
