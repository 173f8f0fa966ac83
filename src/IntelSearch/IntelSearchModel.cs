using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElreRo.Desktop.IntelSearch;

/// <summary>
/// Searches records through the search service and polls until the reply is
/// final.
///
/// When real reports are not wired, a clearly marked sample reply is returned
/// instead — and a sample is always shown as a sample.
/// </summary>
public sealed class IntelSearchModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// How many results are rendered. A broad word can match many raw rows;
    /// how many came back is still stated.
    /// </summary>
    public const int MaxMatchesShown = 25;

    /// <summary>How many earlier results are kept for Back.</summary>
    public const int MaxHistory = 20;

    private readonly IIntelSearchService _service;
    private readonly IPollDelay _delay;
    private readonly PollingPolicy _policy;

    private IntelSearchState _state;
    private FailureKind _failure;
    private NotFoundReason _reason;

    /// <summary>
    /// The run currently owning the process. <c>null</c> when nothing is in
    /// flight; replaced rather than cleared in place, so each run's
    /// completion is recognised on its own.
    /// </summary>
    private Run? _run;

    private string _query = "";
    private IReadOnlyList<IntelSearchMatch> _matches = NoMatches;
    private int _totalMatches;
    private bool _sample;
    private string _resultTitle = "";
    private IntelSearchAccess _access = IntelSearchAccess.None;
    private IntelSearchAccess _refusedAccess = IntelSearchAccess.None;

    // Remembered results for Back; Back does not re-ask the service.
    private readonly List<Snapshot> _history = new();
    private string _shownQuery = "";

    public IntelSearchModel(IIntelSearchService service, IPollDelay delay, PollingPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(delay);
        ArgumentNullException.ThrowIfNull(policy);
        _service = service;
        _delay = delay;
        _policy = policy;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    // --- state. The page reads these; it never decides anything itself ------

    /// <summary>True when no real reports service is wired and the model is
    /// answering from the built-in sample source. The page shows a badge so
    /// the user is never misled by a preview.</summary>
    public bool IsDemo => _service.IsDemo;

    /// <summary>Where the current search stands.</summary>
    public IntelSearchState State => _state;

    /// <summary>Why, when <see cref="State"/> is a failure; otherwise
    /// <see cref="FailureKind.None"/>.</summary>
    public FailureKind Failure => _failure;

    public NotFoundReason Reason => _reason;

    // --- the query -----------------------------------------------------------

    /// <summary>The raw query, exactly as typed — not normalized mid-typing.</summary>
    public string Query
    {
        get => _query;
        set
        {
            var v = value ?? "";
            if (string.Equals(_query, v, StringComparison.Ordinal)) return;
            _query = v;
            Raise();
            Raise(nameof(QueryProblem)); Raise(nameof(QueryHint)); Raise(nameof(CanSearch));
        }
    }

    /// <summary>
    /// What, if anything, is wrong with the typed text. Computed on demand so
    /// the hint can never disagree with what Submit decided (see
    /// <see cref="IntelSearchInput.Check"/>).
    /// </summary>
    public InputProblem QueryProblem => IntelSearchInput.Check(_query);

    /// <summary>The text under the box, in the app's own voice (see
    /// <see cref="IntelSearchTexts"/>).</summary>
    public string QueryHint => IntelSearchTexts.InputHint(QueryProblem);

    /// <summary>True while a request or polls are in flight.</summary>
    public bool IsBusy => _state.IsBusy();

    /// <summary>True when Search may be pressed.</summary>
    public bool CanSearch => !IsBusy && QueryProblem == InputProblem.None;

    /// <summary>True during an in-flight search, which can be stopped.</summary>
    public bool CanCancel => IsBusy;

    /// <summary>True when the current state is a failure or cancellation.</summary>
    public bool IsProblem => _state.IsProblem();

    /// <summary>A short state label in the app's own voice.</summary>
    public string StateLabel => IsFreeLimit
        ? "Free limit"
        : IntelSearchTexts.LabelFor(_state);

    /// <summary>True when the state is the one failure a member hits on
    /// ordinary use, making the page's wall worth telling apart.</summary>
    public bool IsFreeLimit =>
        _state == IntelSearchState.Failed && _failure == FailureKind.FreeLimitReached;

    /// <summary>
    /// A sentence for the current state, drawn from the app's own library
    /// (see <see cref="IntelSearchTexts"/>).
    /// </summary>
    public string Message => IntelSearchTexts.MessageFor(_state, _failure, _matches.Count, _totalMatches, _reason);

    // --- the result ---------------------------------------------------------

    /// <summary>The results. Empty until a search completes with something
    /// to show. Capped to <see cref="MaxMatchesShown"/>.</summary>
    public IReadOnlyList<IntelSearchMatch> Matches => _matches;

    /// <summary>How many results the service returned before the cap. Shown
    /// when it exceeds <see cref="Matches"/> so a result is never misread as
    /// a complete list when it is not.</summary>
    public int TotalMatches => _totalMatches;

    /// <summary>True when a search completed with something to show.</summary>
    public bool HasMatches => _state == IntelSearchState.Completed && _matches.Count > 0;

    /// <summary>The bold title above the lines — what was searched, and how
    /// much. Empty when there is nothing worth naming.</summary>
    public string ResultTitle => _resultTitle;

    /// <summary>A note under the result title when the shown result is
    /// sample data; otherwise empty.</summary>
    public string ResultNote => !HasMatches || !_sample ? "" : "Sample data for preview. No real search was made.";

    /// <summary>
    /// Who may see what for this reply. Empty unless a search has produced
    /// something to show or a free member has just been stopped — the two
    /// are what the credit wall is drawn around.
    /// </summary>
    public IntelSearchAccess Access => HasMatches || IsFreeLimit ? _access : IntelSearchAccess.None;

    /// <summary>The member's standing as a sentence for the result panel, or
    /// empty when there is no access to speak of. An unreadable free balance
    /// is said to be unknown rather than zero; an unreadable balance of any
    /// other tier says nothing.</summary>
    public string BalanceText
    {
        get
        {
            var a = Access;
            if (a.Tier == AccessTier.None) return "";
            if (a.Tokens is null) return a.Tier == AccessTier.Free ? "Your token balance could not be read right now." : "";
            return IntelSearchTexts.BalanceLine(a.Tokens);
        }
    }

    /// <summary>What is locked for the member, or — with a free quota — how
    /// many free searches are left, or when the quota resets.</summary>
    public string LockedText
    {
        get
        {
            var a = Access;
            if (!a.HasFreeQuota) return IntelSearchTexts.LockedLine(a.LockedCount);
            return a.FreeLeft is > 0
                ? IntelSearchTexts.FreeLeftLine(a.FreeLeft.Value, a.FreeLimit!.Value)
                : IntelSearchTexts.FreeResetLine(a.FreeLimit!.Value, a.FreeResetsIn!.Value);
        }
    }

    /// <summary>True when there is anything to say about access at all.</summary>
    public bool ShowsAccess => Access.Tier != AccessTier.None;

    /// <summary>True when the site's shop can be offered: a free member.</summary>
    public bool CanBuy => Access.Tier == AccessTier.Free;

    /// <summary>Opens the member's shop on the site. False when there is
    /// nothing to open or the link could not be opened.</summary>
    public bool Buy() => CanBuy && ElreRo.Desktop.Services.Update.AppLinks.OpenSiteLink(Access.BuyUrl);

    /// <summary>True when Back has somewhere to go.</summary>
    public bool CanGoBack => !IsBusy && _history.Count > 0;

    /// <summary>
    /// Sets the query and searches. What a recent-search entry and the home
    /// page's "Ask another question" button call.
    /// </summary>
    public Task SearchForAsync(string text)
    {
        if (IsBusy || string.IsNullOrWhiteSpace(text)) return Task.CompletedTask;
        Query = text;
        return SearchAsync();
    }

    /// <summary>
    /// Shows the previous answer again. Instant — the model is the one place
    /// that still holds what was on screen, so asking the service again here
    /// would both waste a request and change the answer under the member's
    /// hands. The query in the box is restored with it.
    /// </summary>
    public void GoBack()
    {
        if (!CanGoBack) return;
        var s = _history[^1];
        _history.RemoveAt(_history.Count - 1);
        _matches = s.Matches; _totalMatches = s.Total; _sample = s.Sample; _resultTitle = s.Title; _access = s.Access; _shownQuery = s.Query;
        _state = IntelSearchState.Completed; _failure = FailureKind.None; _reason = NotFoundReason.Unknown;
        Query = s.Query; RaiseAll();
    }

    // --- the actions ---------------------------------------------------------

    public async Task SearchAsync()
    {
        if (IsBusy) return;
        // Submit is refused here as well as through CanSearch, so a stale binding or a direct call
        // cannot send text the hint marks as invalid.
        if (QueryProblem != InputProblem.None) return;
        // Remember what was on screen before it is replaced — but only a
        // completed reply, and only a different one. A failure and a repeat
        // are not answers worth going back to.
        if (_state == IntelSearchState.Completed && _matches.Count > 0
            && !string.Equals(_query, _shownQuery, StringComparison.Ordinal))
        {
            _history.Add(new Snapshot(_shownQuery, _matches, _totalMatches, _sample, _resultTitle, _access));
            if (_history.Count > MaxHistory) _history.RemoveAt(0);
        }
        // The service gets the normalized form, while _shownQuery keeps the typed text so the
        // history check and Back compare and restore what the member actually saw.
        var query = IntelSearchInput.Normalize(_query);
        _shownQuery = _query;
        // Replacing _run makes IsCurrent false for any earlier loop, so its late replies fall
        // through the guards without touching state; that earlier run's source is not disposed on
        // this path.
        var run = new Run();   // someone re-starting: the previous _run is abandoned
        _run = run;
        // Submitting is a busy state, so a second press or SearchForAsync is ignored until this
        // run finishes or is cancelled.
        SetState(IntelSearchState.Submitting, FailureKind.None);
        // Anything that escapes the loop becomes a classified failure, and Finish ignores it when
        // this run is no longer the owner.
        try { await RunAsync(run, query); }
        catch (Exception) { Finish(run, IntelSearchState.Failed, FailureKind.Unknown); }
    }

    /// <summary>Stops polling. A live request cannot be recalled, so its
    /// eventual reply will simply be ignored — see <see cref="Run"/>.</summary>
    public void Cancel()
    {
        // The run is read into a local before _run is cleared, so it can still be cancelled and
        // released after it has lost the slot.
        var run = _run;
        if (run is null || !IsBusy) return;
        // _run is cleared before cancelling, so any code woken by the token finds IsCurrent false
        // and Finish returns early rather than releasing the source a second time.
        _run = null;
        run.Cancel();
        run.Release();
        // Canceled is set after the source is released; a reply that arrives later is dropped by
        // the IsCurrent checks.
        SetState(IntelSearchState.Canceled, FailureKind.None);
    }

    // --- the loop ------------------------------------------------------------

    /// <summary>
    /// Submits the normalized query and, while the service reports the
    /// search as pending or processing, polls its status until a final
    /// reply, a failure or the policy's wait cap.
    /// </summary>
    private async Task RunAsync(Run run, string query)
    {
        // A null reply means this run was stopped on purpose; the loop's first check returns
        // without setting a state, because Cancel has already set it.
        var reply = await CallAsync(run, ct => _service.SubmitAsync(new IntelSearchRequest(query), ct));

        JobTicket? ticket = null;
        // Only the first pass through the loop handles the submit reply; it is cleared before the
        // first wait, so only later poll replies count toward the transient retry budget.
        var isSubmitReply = true;
        var polls = 0;
        var waited = TimeSpan.Zero;
        // The retry count resets on every Pending or Processing reply, so the cap limits
        // consecutive dropped polls, not the total over the whole search.
        var transientErrors = 0;

        while (true)
        {
            if (reply is null || !IsCurrent(run)) return;
            // The first ticket seen is kept for the whole search; a later reply carrying a
            // different ticket does not change which job is polled.
            ticket ??= reply.Ticket;

            switch (reply.Kind)
            {
                case ReplyKind.Pending:
                case ReplyKind.Processing:
                    // A service that reports the state without a ticket has
                    // nothing to poll with — a protocol failure, not a result.
                    if (ticket is null) { Finish(run, IntelSearchState.Failed, FailureKind.Protocol); return; }
                    transientErrors = 0;
                    Advance(run, reply.Kind == ReplyKind.Pending
                        ? IntelSearchState.Pending
                        : IntelSearchState.Processing);
                    break;

                case ReplyKind.Completed:
                    Complete(run, reply.Result);
                    return;

                case ReplyKind.NotFound:
                    Finish(run, IntelSearchState.NotFound, FailureKind.None, reply.Reason);
                    return;

                case ReplyKind.Unauthorized:
                    Finish(run, IntelSearchState.AuthenticationRequired, FailureKind.None);
                    return;

                case ReplyKind.Forbidden:
                    Finish(run, IntelSearchState.AccessDenied, FailureKind.None);
                    return;

                case ReplyKind.Failed:
                {
                    // A Failed reply with no kind is treated as Unknown so the page never shows a
                    // failure state labelled None.
                    var failure = reply.Failure == FailureKind.None ? FailureKind.Unknown : reply.Failure;
                    // The free-limit wall carries the member's numbers.
                    if (failure == FailureKind.FreeLimitReached) _refusedAccess = reply.Access;
                    // A transient failure during a poll is retried a bounded
                    // number of times: a single dropped status reply must not
                    // end a search a background retry would finish. The
                    // submit reply is not retried.
                    if (!isSubmitReply && IsTransient(failure) && ++transientErrors <= _policy.MaxTransientErrors)
                    {
                        // Leaving the switch leads to the wait below, so a retried poll still
                        // counts toward the wait cap.
                        break;   // wait, then ask again
                    }
                    Finish(run, IntelSearchState.Failed, failure);
                    return;
                }

                default:
                    Finish(run, IntelSearchState.Failed, FailureKind.Protocol);
                    return;
            }

            // A wait that cannot complete fails now rather than running past
            // the cap and reporting a timeout that has already happened.
            isSubmitReply = false;
            // Intervals come from the policy by poll index. For example, with intervals of 1s, 2s
            // and 4s and a MaxWait of 5s, the third wait would bring the total to 7s, so the
            // search fails as a timeout before waiting.
            var interval = _policy.IntervalFor(polls);
            if (waited + interval > _policy.MaxWait)
            {
                Finish(run, IntelSearchState.Failed, FailureKind.Timeout);
                return;
            }
            waited += interval;
            polls++;

            try { await _delay.DelayAsync(interval, run.Token); }
            catch (OperationCanceledException) when (run.Token.IsCancellationRequested) { return; }
            catch (Exception) { Finish(run, IntelSearchState.Failed, FailureKind.Unknown); return; }

            // Checked again after the wait, because a new search may have replaced this run while
            // it slept.
            if (!IsCurrent(run)) return;
            // The ticket is copied into a local before the lambda captures it; the pending branch
            // has already ensured it is not null.
            var handle = ticket;
            reply = await CallAsync(run, ct => _service.GetStatusAsync(handle, ct));
        }
    }

    /// <summary>One call, with a supplier's defect and its refusal to be
    /// interrupted both turned into a classified failure rather than an
    /// exception through the process.</summary>
    private static async Task<IntelSearchReply?> CallAsync(
        Run run, Func<CancellationToken, Task<IntelSearchReply>> call)
    {
        try
        {
            // A stub that returns nothing gets the same classified failure
            // as one that throws.
            return await call(run.Token) ?? IntelSearchReply.Failed(FailureKind.Protocol);
        }
        catch (OperationCanceledException) when (run.Token.IsCancellationRequested)
        {
            // Stopped on purpose: the caller reports Canceled itself.
            return null;
        }
        // A cancellation that was not asked for arrives as a timeout.
        catch (OperationCanceledException) { return IntelSearchReply.Failed(FailureKind.Timeout); }
        catch (Exception) { return IntelSearchReply.Failed(FailureKind.Unknown); }
    }

    /// <summary>
    /// Failures a status poll is worth retrying. Anything the service has
    /// decided — bad query, refusal, authentication — is final.
    /// </summary>
    private static bool IsTransient(FailureKind failure) =>
        failure is FailureKind.Network or FailureKind.Timeout or FailureKind.Server or FailureKind.RateLimited;

    // --- state machinery -----------------------------------------------------

    /// <summary>True when <paramref name="run"/> is still the one on screen
    /// and nobody has asked it to stop.</summary>
    private bool IsCurrent(Run run) =>
        ReferenceEquals(_run, run) && !run.Token.IsCancellationRequested;

    /// <summary>Moves to a waiting state, if this run is still current.</summary>
    private void Advance(Run run, IntelSearchState state)
    {
        if (IsCurrent(run)) SetState(state, FailureKind.None);
    }

    /// <summary>
    /// Ends the run: a terminal state, the cancellation source's release, and
    /// the loss of the run's slot together. A second finish for the same run
    /// is a no-op, so a late completion after a withdrawal changes nothing —
    /// and cannot touch the <em>next</em> search's source, which this
    /// disposes only because it is still the owner.
    /// </summary>
    private void Finish(Run run, IntelSearchState state, FailureKind failure, NotFoundReason reason = NotFoundReason.Unknown)
    {
        // This guard makes Finish idempotent per run; disposing the source is the last step, so
        // SetState's listeners run while the token is still usable.
        if (!IsCurrent(run)) return;
        _run = null;
        SetState(state, failure, reason);
        run.Release();
    }

    /// <summary>
    /// Shows a completed search — or, when nothing survives the tidying,
    /// says so. A silent empty table is never "we found nothing": either the
    /// service had nothing, or it sent something this screen would not show.
    /// </summary>
    private void Complete(Run run, IntelSearchResult? result)
    {
        if (!IsCurrent(run)) return;
        // A Completed reply with no result body breaks the protocol; it is not treated as an empty
        // search.
        if (result is null) { Finish(run, IntelSearchState.Failed, FailureKind.Protocol); return; }

        // Counted after cleaning, not before: a report that arrives mostly
        // empty must not name a number the window will not show. The count
        // is taken here so it and <see cref="Matches"/> can never disagree.
        var shown = new List<IntelSearchMatch>();
        var total = 0;
        foreach (var raw in result.Matches)
        {
            var match = CleanMatch(raw);
            if (match is null) continue;
            // Every cleaned match is counted, but only the first 25 are kept. For example, 40
            // usable matches give Matches.Count of 25 and TotalMatches of 40.
            total++;
            if (shown.Count < MaxMatchesShown) shown.Add(match);
        }
        // If nothing survives cleaning, the page shows NotFound instead of an empty Completed
        // table; the reason stays Unknown.
        if (total == 0) { Finish(run, IntelSearchState.NotFound, FailureKind.None); return; }

        _matches = shown;
        _totalMatches = total;
        _sample = result.IsSample;
        // Fields are assigned before Finish, so SetState(Completed) keeps them and raises their
        // change notifications together with the state change.
        _resultTitle = IntelSearchInput.CleanForDisplay(result.Title, MaxTitleLength);
        _access = result.Access;
        Finish(run, IntelSearchState.Completed, FailureKind.None);
    }

    // --- what reaches the screen ---------------------------------------------

    // The window's own caps on what one match may carry: fields, tags, and
    // lists with their rows, and the length of every string shown.
    private const int MaxFieldsPerMatch = 24;
    private const int MaxTagsPerMatch = 12;
    private const int MaxListsPerMatch = 6;
    private const int MaxListItems = 60;
    private const int MaxListItemLength = 48;
    private const int MaxListHeadingLength = 60;
    private const int MaxLabelLength = 60;
    private const int MaxValueLength = 300;
    private const int MaxTitleLength = 200;
    private const int MaxTagLength = 40;
    private const int MaxNoteLength = 300;

    /// <summary>
    /// A match with nothing worth showing is dropped rather than rendered
    /// empty. Every string is cleaned on its way in — a service reply is
    /// data, and data that reaches the screen is escaped the moment it does.
    /// </summary>
    private static IntelSearchMatch? CleanMatch(IntelSearchMatch match)
    {
        var fields = match.Fields
            .Select(f => new ResultField(
                label: IntelSearchInput.CleanForDisplay(f.Label, MaxLabelLength),
                value: IntelSearchInput.CleanForDisplay(f.Value, MaxValueLength)))
            .Where(f => f.Label.Length > 0 || f.Value.Length > 0)
            .Take(MaxFieldsPerMatch)
            .ToArray();
        var tags = match.Tags
            .Select(t => IntelSearchInput.CleanForDisplay(t, MaxTagLength))
            .Where(t => t.Length > 0)
            .Take(MaxTagsPerMatch)
            .ToArray();

        var lists = match.Lists
            .Select(CleanList)
            .Where(l => l is not null)
            .Select(l => l!)
            .Take(MaxListsPerMatch)
            .ToArray();

        var title = IntelSearchInput.CleanForDisplay(match.Title, MaxTitleLength);
        // A match is dropped only when every shown part is empty; headline, subline and note alone
        // do not keep it.
        if (title.Length == 0 && fields.Length == 0 && tags.Length == 0 && lists.Length == 0) return null;
        if (title.Length == 0) title = "Result";

        return new IntelSearchMatch(
            title: title,
            fields: fields,
            tags: tags,
            lists: lists,
            confidence: match.Confidence,
            layout: match.Layout,
            headline: IntelSearchInput.CleanForDisplay(match.Headline, MaxTitleLength),
            subline: IntelSearchInput.CleanForDisplay(match.Subline, MaxTitleLength),
            openQuery: IntelSearchInput.CleanForDisplay(match.OpenQuery, MaxValueLength),
            note: IntelSearchInput.CleanForDisplay(match.Note, MaxValueLength));
    }

    /// <summary>Cleans one list the same way matches' fields are cleaned:
    /// every row first, then duplicates, then the cap. The total shown is the
    /// number of distinct rows kept plus however many the service said it
    /// had beyond the rows it sent.</summary>
    private static ResultList? CleanList(ResultList list)
    {
        var fromMap = new Dictionary<string, SoftwareMedia>(StringComparer.Ordinal);
        var items = new List<string>();
        foreach (var raw in list.Items)
        {
            var item = IntelSearchInput.CleanForDisplay(raw, MaxListItemLength);
            if (item.Length == 0) continue;
            items.Add(item);
            // Media is read out of the row it was attached to and kept under
            // the cleaned row; empty media is no media at all.
            var media = list.MediaOf(raw);
            // The media lookup uses the raw row, but the media is stored under the cleaned row,
            // because that is the key the screen looks up by.
            if (!media.IsEmpty && !fromMap.ContainsKey(item)) fromMap[item] = media;
        }
        // A duplicate row does not overwrite the first one's media above, and
        // `.Distinct()` here keeps only the first occurrence — so a row
        // appearing twice is kept, in order, with the media it FIRST appeared
        // with.
        var unique = items.Distinct(StringComparer.Ordinal).ToArray();
        if (unique.Length == 0) return null;
        var heading = IntelSearchInput.CleanForDisplay(list.Heading, MaxListHeadingLength);
        // cut is the number of rows the service reported beyond those it sent. For example, Total
        // 100 with 30 items sent and 25 distinct rows kept gives 25 + 70 = 95. A Total below the
        // sent count makes cut negative.
        var cut = list.Total - list.Items.Count;
        return new ResultList(
            heading: heading,
            items: unique.Take(MaxListItems),
            total: unique.Length + cut,
            mayBeIncomplete: list.MayBeIncomplete,
            kind: list.Kind,
            media: fromMap);
    }

    private void SetState(IntelSearchState state, FailureKind failure, NotFoundReason reason = NotFoundReason.Unknown)
    {
        // The reason means nothing unless the state is the one that carries
        // it.
        if (state != IntelSearchState.NotFound) reason = NotFoundReason.Unknown;

        // Anything that is not a readable result must not leave the previous
        // one on screen — a stale table under a failure message is exactly
        // the confusion this page exists to prevent.
        var clearedResult = false;
        if (state is not IntelSearchState.Completed)
        {
            // The clear runs only when something is actually shown, so clearedResult stays false
            // on repeated busy transitions and no change notifications are raised for them.
            if (_matches.Count > 0 || _totalMatches != 0 || _sample || _resultTitle.Length > 0 || _access.Tier != AccessTier.None)
            {
                _matches = NoMatches;
                _totalMatches = 0;
                _sample = false;
                _resultTitle = "";
                _access = IntelSearchAccess.None;
                clearedResult = true;
            }
        }

        // Only the wall reports the member's numbers; any other failure says
        // nothing about their standing and must not show one left over.
        if (state == IntelSearchState.Failed && failure == FailureKind.FreeLimitReached)
        {
            // Applied after the clear above, so the free-limit wall shows only the refused numbers
            // and never the previous result's access.
            _access = _refusedAccess;
            clearedResult = true;
        }
        // The refused access is cleared on every transition, so it is applied only once, by the
        // Finish call for the reply that carried it.
        _refusedAccess = IntelSearchAccess.None;

        // Notifications are skipped only when nothing changed, including the shown result, which
        // keeps Pending-to-Pending polls from causing a redraw.
        if (_state == state && _failure == failure && _reason == reason && !clearedResult) return;
        _state = state;
        _failure = failure;
        _reason = reason;
        RaiseAll();
    }

    private void RaiseAll()
    {
        Raise(nameof(State)); Raise(nameof(Failure)); Raise(nameof(Reason));
        Raise(nameof(StateLabel)); Raise(nameof(Message));
        Raise(nameof(IsBusy)); Raise(nameof(CanSearch)); Raise(nameof(CanCancel)); Raise(nameof(IsProblem));
        Raise(nameof(Matches)); Raise(nameof(TotalMatches)); Raise(nameof(HasMatches)); Raise(nameof(ResultNote)); Raise(nameof(ResultTitle));
        // CanGoBack depends on IsBusy, so it is raised with every state change even though the
        // history list is not observed.
        Raise(nameof(CanGoBack));
        Raise(nameof(Access)); Raise(nameof(BalanceText)); Raise(nameof(LockedText)); Raise(nameof(CanBuy)); Raise(nameof(ShowsAccess)); Raise(nameof(IsFreeLimit));
    }

    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

    /// <summary>Shown as <see cref="Matches"/> when there is nothing to show.
    /// Shared empty rather than reallocated on every state change.</summary>
    private static readonly IReadOnlyList<IntelSearchMatch> NoMatches = Array.Empty<IntelSearchMatch>();

    /// <summary>A search in flight. Its cancellation source lives exactly as
    /// long as its owner — replaced on the next search, abandoned on
    /// cancellation — and <see cref="Release"/> is how it is disposed.</summary>
    private sealed class Run
    {
        private readonly CancellationTokenSource _source = new();

        public Run() => Token = _source.Token;

        public CancellationToken Token { get; }

        /// <summary>Requests cancellation, tolerating a registered callback
        /// that throws: the state has already been published by the time this
        /// runs, so an exception here must not escape.</summary>
        public void Cancel()
        {
            // A callback that throws is swallowed here, because Cancel has already cleared _run
            // and still has to release the source and set the state.
            try { _source.Cancel(); }
            catch (Exception) { /* a callback's defect is not ours to report here */ }
        }

        /// <summary>Disposes the source once nothing can still be waiting on
        /// it — the run has reached its terminal state.</summary>
        public void Release() => _source.Dispose();
    }

    /// <summary>What the window was showing for one earlier query — everything
    /// the result panel draws, so <see cref="GoBack"/> restores it whole rather
    /// than recomputing a summary the new state would otherwise overwrite.</summary>
    private sealed class Snapshot
    {
        public Snapshot(string query, IReadOnlyList<IntelSearchMatch> matches, int total, bool sample, string title, IntelSearchAccess access)
        { Query = query; Matches = matches; Total = total; Sample = sample; Title = title; Access = access; }
        public string Query { get; }
        public IReadOnlyList<IntelSearchMatch> Matches { get; }
        public int Total { get; }
        public bool Sample { get; }
        public string Title { get; }
        public IntelSearchAccess Access { get; }
    }
}
