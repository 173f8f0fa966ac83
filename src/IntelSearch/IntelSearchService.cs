using System.Threading;
using System.Threading.Tasks;
using ElreRo.Desktop.Services.IntelSearchWiring;

namespace ElreRo.Desktop.IntelSearch;

/// <summary>The search service <see cref="IntelSearchModel"/> submits to and polls.</summary>
public interface IIntelSearchService
{
    /// <summary>True when the answers are sample data rather than real searches.</summary>
    bool IsDemo { get; }

    Task<IntelSearchReply> SubmitAsync(IntelSearchRequest request, CancellationToken cancellationToken);

    Task<IntelSearchReply> GetStatusAsync(JobTicket ticket, CancellationToken cancellationToken);
}

/// <summary>One search: the normalized query.</summary>
public sealed record IntelSearchRequest(string Query);

/// <summary>The handle of a search the service is still working on.</summary>
public sealed record JobTicket(string Id);

/// <summary>One reply of the search service, typed.</summary>
public sealed class IntelSearchReply
{
    private IntelSearchReply(ReplyKind kind, IntelSearchResult? result = null, JobTicket? ticket = null,
        NotFoundReason reason = NotFoundReason.Unknown, FailureKind failure = FailureKind.None, IntelSearchAccess? access = null)
    {
        Kind = kind;
        Result = result;
        Ticket = ticket;
        Reason = reason;
        Failure = failure;
        Access = access ?? IntelSearchAccess.None;
    }

    public ReplyKind Kind { get; }

    /// <summary>The result of a <see cref="ReplyKind.Completed"/> reply.</summary>
    public IntelSearchResult? Result { get; }

    public JobTicket? Ticket { get; }

    /// <summary>Why nothing was found, for a <see cref="ReplyKind.NotFound"/> reply.</summary>
    public NotFoundReason Reason { get; }

    public FailureKind Failure { get; }

    /// <summary>The member's numbers sent with a refusal (the free-limit wall).</summary>
    public IntelSearchAccess Access { get; }

    public static IntelSearchReply Completed(IntelSearchResult result, JobTicket? ticket = null)
        => new(ReplyKind.Completed, result, ticket);

    public static IntelSearchReply NotFound(JobTicket? ticket, NotFoundReason reason)
        => new(ReplyKind.NotFound, ticket: ticket, reason: reason);

    public static IntelSearchReply Failed(FailureKind failure, IntelSearchAccess? access = null)
        => new(ReplyKind.Failed, failure: failure, access: access);

    public static IntelSearchReply Unauthorized() => new(ReplyKind.Unauthorized);

    public static IntelSearchReply Forbidden() => new(ReplyKind.Forbidden);
}

/// <summary>Builds the search page's model and photo source over the application's wiring.</summary>
public static class IntelSearchComposition
{
    /// <summary>The real service, real pauses and the provisional polling schedule.</summary>
    public static IntelSearchModel CreateDefault()
        => new(ApplicationIntelSearch.Service, new TaskPollDelay(), PollingPolicy.Provisional);

    public static IEcuPhotoSource CreatePhotoSource() => ApplicationIntelSearch.Photos;
}
