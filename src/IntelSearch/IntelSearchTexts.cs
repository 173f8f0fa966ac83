using System.Globalization;

namespace ElreRo.Desktop.IntelSearch;

/// <summary>
/// User-visible wording for the search window. Keeping it here means the GUI and
/// future screens agree on the words.
/// </summary>
public static class IntelSearchTexts
{
    public const string IdleLabel = "Ready";
    public const string IdleMessage = "Enter a part number, hardware or software reference, then search.";

    public const string SubmittingLabel = "Sending…";
    public const string SubmittingMessage = "Sending your search…";

    public const string PendingLabel = "Queued";
    public const string PendingMessage = "Your search is queued. It can take a moment.";

    public const string ProcessingLabel = "Searching…";
    public const string ProcessingMessage = "Searching the ECU reference…";

    public const string CompletedLabel = "Done";

    public const string NotFoundLabel = "No match";
    public const string NotFoundMessage = "No ECU matched this reference. Check the number and try again.";

    public const string FailedLabel = "Failed";

    public const string CanceledLabel = "Canceled";
    public const string CanceledMessage = "The search was canceled.";

    public const string AuthenticationLabel = "Sign in";
    public const string AuthenticationMessage = "Please sign in again to use this search.";

    public const string AccessDeniedLabel = "Not allowed";
    public const string AccessDeniedMessage = "This search is not available for your account right now. Contact support if this continues.";

    public const string DemoBadge = "Demo · sample results";
    public const string SampleNote = "Sample data for preview. No real search was made.";
    public const string BackButton = "‹ Back";
    public const string ResultBadge = "ECU RESULT";
    public const string SoftwareRowTag = "ECU SW";
    public const string VehicleRowTag = "VEHICLE";
    public const string OpenRowGlyph = "›";
    public const string OpenRowHint = "Search this reference";

    public const string BuyButton = "Buy tokens";
    public const string BuyHint = "Opens the token packs on " + ElreRo.Desktop.Services.Update.AppLinks.SiteHost;
    public const string BalanceUnknown = "Your token balance could not be read right now.";
    public const string FreeLimitLabel = "Free limit";

    public const string PhotoHint = "Photo of this ECU";
    public const string NoPhotoHint = "No photo for this software yet";
    public const string OriginalFileHint = "Original file available";
    public const string NoOriginalFileHint = "No original file for this software yet";
    public const string PhotoTitle = "ECU photo";
    public const string PhotoCloseButton = "Close";
    public const string PhotoLoadingMessage = "Loading the photo…";
    public const string PhotoLockedMessage = "This photo is part of the paid packages. Packages are available on the ECU-SHOP website.";
    public const string PhotoSignInMessage = "Please sign in again to see this photo.";
    public const string PhotoUnavailableMessage = "The photo could not be shown. Try again later.";

    /// <summary>One-line balance sentence, or empty when the balance is unknown.</summary>
    public static string BalanceLine(int? tokens) =>
        tokens.HasValue ? "Token balance: " + tokens.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;

    /// <summary>Notice shown when part of a result stayed behind the token wall.</summary>
    public static string LockedLine(int locked) =>
        locked <= 0 ? string.Empty :
        locked == 1 ? "1 more software version is locked. Buy a token pack to see all versions." :
        locked.ToString(CultureInfo.InvariantCulture) + " more software versions are locked. Buy a token pack to see all versions.";

    /// <summary>How many free searches remain in the last 24 hours.</summary>
    public static string FreeLeftLine(int left, int limit) =>
        "Free searches left: " + left.ToString(CultureInfo.InvariantCulture) + " of " + limit.ToString(CultureInfo.InvariantCulture) + " (last 24 hours).";

    /// <summary>What to do once the free searches are used up.</summary>
    public static string FreeResetLine(int limit, int seconds)
    {
        // Only the noun changes with the limit: 1 gives "free search" and 3 gives "free searches".
        var head = "You have used your " + limit.ToString(CultureInfo.InvariantCulture) + (limit == 1 ? " free search" : " free searches") + " of the last 24 hours.";
        // Zero or negative means no reset time is known, so the line offers only buying tokens and
        // shows no countdown.
        if (seconds <= 0)
            return head + " Buy tokens to keep searching.";

        // Rounds up to whole minutes, so a wait of a few seconds still reads "1 min" rather than
        // "0 min". For example, 3661 s gives 62 min, shown as "1 h 02 min".
        var minutes = (seconds + 59) / 60;
        var hours = minutes / 60;
        minutes %= 60;
        var span = hours > 0
            ? hours.ToString(CultureInfo.InvariantCulture) + " h " + minutes.ToString("00", CultureInfo.InvariantCulture) + " min"
            : minutes.ToString(CultureInfo.InvariantCulture) + " min";
        return head + " Next free search in " + span + ", or buy tokens to keep searching now.";
    }

    /// <summary>Caption shown under the photo box for the current photo state.</summary>
    public static string PhotoMessage(EcuPhotoState state) =>
        state switch
        {
            EcuPhotoState.Loading => PhotoLoadingMessage,
            EcuPhotoState.Shown => string.Empty,
            EcuPhotoState.Locked => PhotoLockedMessage,
            EcuPhotoState.SignInRequired => PhotoSignInMessage,
            _ => PhotoUnavailableMessage,
        };

    /// <summary>Short status label for a state, e.g. "Searching…".</summary>
    public static string LabelFor(IntelSearchState state) => state switch
    {
        IntelSearchState.Idle => IdleLabel,
        IntelSearchState.Submitting => SubmittingLabel,
        IntelSearchState.Pending => PendingLabel,
        IntelSearchState.Processing => ProcessingLabel,
        IntelSearchState.Completed => CompletedLabel,
        IntelSearchState.NotFound => NotFoundLabel,
        IntelSearchState.Failed => FailedLabel,
        IntelSearchState.Canceled => CanceledLabel,
        IntelSearchState.AuthenticationRequired => AuthenticationLabel,
        IntelSearchState.AccessDenied => AccessDeniedLabel,
        _ => FailedLabel,
    };

    /// <summary>
    /// One-line message for a state. A <see cref="IntelSearchState.Failed"/> state picks its
    /// wording from <paramref name="failure"/>, so the reason the user retries is never generic.
    /// </summary>
    public static string MessageFor(IntelSearchState state, FailureKind failure, int shown, int total, NotFoundReason reason = NotFoundReason.Unknown) => state switch
    {
        IntelSearchState.Idle => IdleMessage,
        IntelSearchState.Submitting => SubmittingMessage,
        IntelSearchState.Pending => PendingMessage,
        IntelSearchState.Processing => ProcessingMessage,
        IntelSearchState.Completed => CompletedMessage(shown, total),
        IntelSearchState.NotFound => NotFoundMessageFor(reason),
        IntelSearchState.Failed => FailureMessage(failure),
        IntelSearchState.Canceled => CanceledMessage,
        IntelSearchState.AuthenticationRequired => AuthenticationMessage,
        IntelSearchState.AccessDenied => AccessDeniedMessage,
        _ => FailureMessage(FailureKind.Unknown),
    };

    /// <summary>
    /// Section title for one result block. When a limited preview is shown the real total
    /// is appended; when the count may be incomplete it is flagged instead, because the
    /// number on screen is then a floor rather than a total.
    /// </summary>
    public static string ListHeading(string heading, int shown, int total, bool mayBeIncomplete)
    {
        // A heading that is null or empty still gets a visible title.
        var name = string.IsNullOrEmpty(heading) ? "Items" : heading;
        // A count that is both truncated and possibly incomplete only shows "first N of M"; the
        // incomplete flag is never shown with it.
        if (shown < total)
            return name + " · first " + shown + " of " + total;
        if (mayBeIncomplete)
            return name + " · may be incomplete";
        return name;
    }

    /// <summary>
    /// Wording for a NOT_FOUND result, keyed by the reason the service gave. A reference
    /// with the wrong length sounds nothing like a reference that is not in the database,
    /// so the reason picks the sentence instead of always showing the generic one.
    /// </summary>
    public static string NotFoundMessageFor(NotFoundReason reason) => reason switch
    {
        NotFoundReason.ReferenceTooShort => "The reference is too short. Enter the full part number or software reference.",
        NotFoundReason.ReferenceNotInDatabase => "This reference is not in the database yet. Check the number and try again.",
        NotFoundReason.FamilyUnknown => "This ECU family is not recognized. Check the name and try again.",
        NotFoundReason.FamilyGroupNotSupported => "Searching a whole ECU family group is not available yet. Enter a full reference instead.",
        NotFoundReason.WildcardNotSupported => "Searching with wildcards is not available yet. Enter the full reference instead.",
        NotFoundReason.PartialNotSupported => "Searching with part of a reference is not available yet. Enter the full reference instead.",
        NotFoundReason.PatternNotRecognized => "This text is not recognized as an ECU reference. Check it and try again.",
        NotFoundReason.AsamNotInDatabase => "This ASAM reference is not in the database yet. Check it and try again.",
        NotFoundReason.ModelNotFound => "No ECU model matched this name. Check the name and try again.",
        NotFoundReason.FamilyRootNotFound => "No ECU family matched this name. Check the name and try again.",
        NotFoundReason.UnitNotFound => "No ECU unit matched this reference. Check the number and try again.",
        _ => NotFoundMessage,
    };

    /// <summary>Wording for a completed search.</summary>
    public static string CompletedMessage(int shown, int total)
    {
        // This also covers a total of zero or less, which still reads "1 result found."; the
        // Completed state implies at least one match.
        if (total <= 1)
            return "1 result found.";
        // For example, 20 shown of 57 reads "Showing the first 20 of 57 results."
        if (shown < total)
            return "Showing the first " + shown.ToString(CultureInfo.InvariantCulture) + " of " + total.ToString(CultureInfo.InvariantCulture) + " results.";
        return total.ToString(CultureInfo.InvariantCulture) + " results found.";
    }

    /// <summary>
    /// Wording for a failed search, kept short while saying why it happened and what to
    /// do next.
    /// </summary>
    public static string FailureMessage(FailureKind failure) => failure switch
    {
        FailureKind.Network => "The search could not reach the service. Check your connection and try again.",
        FailureKind.Timeout => "The search is taking longer than expected. Try again in a moment.",
        FailureKind.Server => "The service had a problem with this search. Try again later.",
        FailureKind.RateLimited => "Too many searches in a short time. Wait a moment and try again.",
        FailureKind.Rejected => "This search was not accepted. Check the reference and try again.",
        FailureKind.Protocol => "The reply could not be read. Try again later.",
        FailureKind.FreeLimitReached => "Your free searches are used for now.",
        _ => "The search could not be completed. Try again.",
    };

    /// <summary>
    /// Short hint shown next to the reference box while the text is not ready to search,
    /// so the user learns why the Search button is off.
    /// </summary>
    public static string InputHint(InputProblem problem) => problem switch
    {
        InputProblem.TooShort => "Enter at least " + 4 + " characters (spaces, / and _ do not count).",
        InputProblem.TooLong => "Use at most " + 64 + " characters.",
        _ => string.Empty,
    };
}
