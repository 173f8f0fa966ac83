namespace ElreRo.Desktop.IntelSearch;

/// <summary>Why a search failed; <see cref="None"/> when it did not.</summary>
public enum FailureKind
{
    None,

    /// <summary>The service could not be reached.</summary>
    Network,

    /// <summary>The service did not answer in time.</summary>
    Timeout,

    /// <summary>The service answered with a server error.</summary>
    Server,

    /// <summary>Too many searches in a short time.</summary>
    RateLimited,

    /// <summary>The service refused the request as sent.</summary>
    Rejected,

    /// <summary>The reply could not be read.</summary>
    Protocol,

    /// <summary>A free member has used the free searches of the last 24 hours.</summary>
    FreeLimitReached,

    /// <summary>The service said the query itself is invalid.</summary>
    BadQuery,

    /// <summary>The service reported an error of its own.</summary>
    Service,

    /// <summary>Anything else.</summary>
    Unknown,
}

/// <summary>How strongly a result relates to what was searched.</summary>
public enum MatchConfidence
{
    None,
    Low,
    Medium,
    High,
    VeryHigh,
}

/// <summary>What a result list holds, which decides how its rows behave.</summary>
public enum ResultListKind
{
    Plain,
    Software,
    Models,
    Vehicles,
}

/// <summary>The shape a match takes on screen; <see cref="Detail"/> is the default.</summary>
public enum MatchLayout
{
    /// <summary>One ECU with its fields and lists.</summary>
    Detail,

    /// <summary>A family root listing its models.</summary>
    Explorer,

    /// <summary>One manufacturer reference among several.</summary>
    Node,
}

/// <summary>What is wrong with the typed query; <see cref="None"/> when it may be searched.</summary>
public enum InputProblem
{
    None,
    TooShort,
    TooLong,
}

/// <summary>The member's search access; <see cref="None"/> when there is none to speak of.</summary>
public enum AccessTier
{
    None,
    Free,
    Full,
}

/// <summary>What one reply of the search service says.</summary>
public enum ReplyKind
{
    Pending,
    Processing,
    Completed,
    NotFound,
    Unauthorized,
    Forbidden,
    Failed,
}
