namespace ElreRo.Desktop.TcuImmo;

/// <summary>How a TCU call ended, before its body's own status and code.</summary>
public enum TcuImmoOutcome
{
    Ok,
    BadReply,
    SignInRequired,
    NotOpen,
    RouteOff,
    Network,
    TimedOut,

    /// <summary>A chosen file changed or went away before it could be sent.</summary>
    FileChanged,
}

public enum TcuImmoChipTone
{
    Neutral,
    Pass,
    Warn,
    Fail,
}

/// <summary>The tone of a status line.</summary>
public enum TcuImmoTone
{
    Pending,
    Ok,
    Warn,
    Error,
}

public enum TcuImmoCardTab
{
    None,
    Source,
    Target,
}

/// <summary>One label/value line; a primary one is shown larger.</summary>
public sealed record TcuImmoRow(string Label, string Value, bool Primary);

/// <summary>One uploaded file as the decision describes it.</summary>
public sealed record TcuImmoCard(string Title, string State, IReadOnlyList<TcuImmoRow> Rows, TcuImmoCardTab Tab);

/// <summary>The keys the site echoes for the request it checked.</summary>
public sealed record TcuImmoRequestKeys(string ProfileKey, string UnitKey, string Operation);

/// <summary>The preflight decision as sent, with the actions it allows.</summary>
public sealed record TcuImmoDecision(TcuJsObject Raw, IReadOnlyList<string> AllowedActions);

/// <summary>The worker's result object as sent.</summary>
public sealed record TcuImmoWorkerResult(TcuJsObject Raw);

/// <summary>Whether a failed analysis may be retried, with what and how often.</summary>
public sealed record TcuImmoRetry(bool Allowed, TcuImmoRetryTicket? Ticket, double Remaining, string Code)
{
    public static readonly TcuImmoRetry None = new(false, null, 0, string.Empty);
}

public sealed class TcuImmoPreflightReply : TcuImmoReply
{
    public TcuImmoPreflightReply(TcuImmoOutcome outcome, string? status, string? code, TcuImmoTicket? ticket,
        TcuImmoDecision? decision, TcuImmoAccess? access, TcuImmoRequestKeys? request)
        : base(outcome, status, code)
    {
        Ticket = ticket;
        Decision = decision;
        Access = access;
        Request = request;
    }

    public TcuImmoTicket? Ticket { get; }

    public TcuImmoDecision? Decision { get; }

    public TcuImmoAccess? Access { get; }

    public TcuImmoRequestKeys? Request { get; }
}

public sealed class TcuImmoDispatchReply : TcuImmoReply
{
    public TcuImmoDispatchReply(TcuImmoOutcome outcome, string? status, string? code, bool hasJob, string? dispatchState,
        string? dispatchKey, string? operationRef)
        : base(outcome, status, code)
    {
        HasJob = hasJob;
        DispatchState = dispatchState ?? string.Empty;
        DispatchKey = dispatchKey ?? string.Empty;
        OperationRef = operationRef ?? string.Empty;
    }

    public bool HasJob { get; }

    public string DispatchState { get; }

    public string DispatchKey { get; }

    /// <summary>The reference a user quotes to support.</summary>
    public string OperationRef { get; }
}

public sealed class TcuImmoStatusReply : TcuImmoReply
{
    public TcuImmoStatusReply(TcuImmoOutcome outcome, string? status, string? code, bool hasPreflight, string? dispatchState,
        bool hasJob, string? operation, string? workerStatus, string? state, TcuImmoWorkerResult? result, TcuImmoRetry? retry)
        : base(outcome, status, code)
    {
        HasPreflight = hasPreflight;
        DispatchState = dispatchState ?? string.Empty;
        HasJob = hasJob;
        Operation = operation ?? string.Empty;
        WorkerStatus = workerStatus ?? string.Empty;
        State = state ?? string.Empty;
        Result = result;
        Retry = retry ?? TcuImmoRetry.None;
    }

    public bool HasPreflight { get; }

    public string DispatchState { get; }

    public bool HasJob { get; }

    public string Operation { get; }

    public string WorkerStatus { get; }

    public string State { get; }

    public TcuImmoWorkerResult? Result { get; }

    public TcuImmoRetry Retry { get; }
}

public sealed class TcuImmoDownloadReply : TcuImmoReply
{
    public TcuImmoDownloadReply(TcuImmoOutcome outcome, string? status, string? code, byte[]? bytes)
        : base(outcome, status, code)
    {
        Bytes = bytes;
    }

    /// <summary>The downloaded file; null for an error reply.</summary>
    public byte[]? Bytes { get; }
}
