/*
 * Result types the session vault returns instead of throwing: StoreResult for saves, LoadResult
 * for loads and DeleteResult for session-file removal. Each pairs a status with a StorageFailure
 * reason and an optional exception type name.
 */
namespace ElreRo.Desktop.Services.Persistence;

public readonly record struct StoreResult(
    bool Ok, StorageFailure Failure, string? ErrorType = null)
{
    /// <summary>
    /// Created once; every success compares equal to it, because record structs use value equality.
    /// </summary>
    public static StoreResult Success { get; } = new(true, StorageFailure.None);

    public static StoreResult Fail(StorageFailure failure, string? errorType = null)
        => new(false, failure, errorType);
}

/// <summary>Finding is strictly negative-only (blocking); a clean
/// <see cref="NoSession"/> finding is derived only from a missing session
/// file, never from an error.</summary>
public sealed class LoadResult
{
    /// <summary>
    /// Private, so results come only from the factory methods, which leave Token and FirstName null
    /// except in Loaded.
    /// </summary>
    private LoadResult(
        LoadStatus status,
        StorageFailure failure,
        string? errorType,
        string? token,
        string? firstName)
    {
        Status = status;
        Failure = failure;
        ErrorType = errorType;
        Token = token;
        FirstName = firstName;
    }

    public LoadStatus Status { get; }

    public StorageFailure Failure { get; }

    public string? ErrorType { get; }

    /// <summary>Non-null only when <see cref="Status"/> is <see cref="LoadStatus.Loaded"/>.</summary>
    public string? Token { get; }

    public string? FirstName { get; }

    public static LoadResult Loaded(string token, string? firstName)
        => new(LoadStatus.Loaded, StorageFailure.None, null, token, firstName);

    public static LoadResult NoSession()
        => new(LoadStatus.NoSession, StorageFailure.None, null, null, null);

    public static LoadResult Blocked()
        => new(LoadStatus.Blocked, StorageFailure.None, null, null, null);

    /// <summary>
    /// The only factory that carries a failure reason; Blocked and NoSession report
    /// StorageFailure.None.
    /// </summary>
    public static LoadResult Failed(StorageFailure failure, string? errorType = null)
        => new(LoadStatus.Failed, failure, errorType, null, null);

    public override string ToString() => $"LoadResult({Status}, {Failure})";
}

/// <summary>
/// Failure defaults to None, so successful outcomes are built from a status alone.
/// </summary>
public readonly record struct DeleteResult(
    DeleteStatus Status, StorageFailure Failure = StorageFailure.None, string? ErrorType = null)
{
    /// <summary>True only for confirmed-absent outcomes (Verified / AlreadyAbsent).</summary>
    public bool IsConfirmedAbsent
        => Status is DeleteStatus.Verified or DeleteStatus.AlreadyAbsent;
}
