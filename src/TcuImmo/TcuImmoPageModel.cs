using System.ComponentModel;
using System.IO;
using System.Globalization;
using System.Runtime.CompilerServices;
using ElreRo.Desktop.IntelSearch;
using ElreRo.Desktop.Services.TcuImmoHttp;
using ElreRo.Desktop.Views;

namespace ElreRo.Desktop.TcuImmo;

/// <summary>One operation a unit offers, with its label.</summary>
public sealed record TcuImmoOperationChoice(string Value, string Label);

/// <summary>One action the access check or the decision allows, as a button: the action's key and its label.</summary>
public sealed record TcuImmoActionChoice(string Action, string Label);

/// <summary>One input of the chosen unit, with what the user entered or chose and why it was refused.</summary>
public sealed class TcuImmoFieldInput : INotifyPropertyChanged
{
    private string _value = string.Empty;
    private string? _path;
    private long _length;
    private string? _error;

    public TcuImmoFieldInput(TcuImmoField field) => Field = field;

    public event PropertyChangedEventHandler? PropertyChanged;

    public TcuImmoField Field { get; }

    public string Label => Field.Label;

    public bool IsSelect => Field.Type == TcuImmoFieldType.Select;

    public bool IsFile => Field.Type == TcuImmoFieldType.File;

    public bool IsReadonly => Field.Type == TcuImmoFieldType.Readonly;

    public bool IsText => !IsSelect && !IsFile && !IsReadonly;

    /// <summary>Typed text, or the chosen option's value.</summary>
    public string Value
    {
        get => _value;
        set => Set(ref _value, value ?? string.Empty);
    }

    public string? FilePath => _path;

    public long Length => _length;

    public string FileText => _path is null ? TcuImmoTexts.NoFileSelected : Path.GetFileName(_path) + "  ·  " + TcuImmoTexts.FormatBytes((double)_length);

    public string? Error
    {
        get => _error;
        internal set => Set(ref _error, value);
    }

    /// <summary>Takes a chosen file with its length at the moment it was chosen.</summary>
    public void SetFile(string? path, long length)
    {
        _path = path;
        _length = path is null ? 0 : length;
        Error = null;
        Raise(nameof(FilePath));
        Raise(nameof(FileText));
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Raise(name);
    }

    private void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// The TCU / IMMO page: the catalogue, the profile → unit → operation choice with the unit's
/// fields, the access check, the preflight decision, the dispatched job polled to its result or
/// failure, and the saves. Every text comes from <see cref="TcuImmoTexts"/>.
/// </summary>
public sealed class TcuImmoPageModel : INotifyPropertyChanged
{
    private readonly HttpTcuImmoClient _client;
    private readonly IPollDelay _delay;
    private readonly Func<DateTimeOffset> _clock;
    private readonly CancellationTokenSource _closed = new();

    private TcuImmoCatalog? _catalog;
    private TcuImmoProfile? _profile;
    private TcuImmoUnit? _unit;
    private string? _operation;
    private IReadOnlyList<TcuImmoFieldInput> _fields = Array.Empty<TcuImmoFieldInput>();
    private TcuImmoAccess? _access;
    private string? _accessNote;
    private bool _checking;
    private bool _busy;
    private TcuImmoStatusLine _status = TcuImmoStatusLine.Empty;
    private string _title = string.Empty;
    private TcuImmoTicket? _ticket;
    private TcuImmoDecision? _decision;
    private TcuImmoRetry _retry = TcuImmoRetry.None;
    private TcuImmoWorkerResult? _result;
    private string _operationRef = string.Empty;
    private DateTimeOffset _finishedAt;
    private string _saveMessage = string.Empty;

    public TcuImmoPageModel(HttpTcuImmoClient client, IPollDelay? delay = null, Func<DateTimeOffset>? clock = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _delay = delay ?? new TaskPollDelay();
        _clock = clock ?? (() => DateTimeOffset.Now);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    // --- catalogue and choices ---------------------------------------------------------------

    /// <summary>Empty once the catalogue is loaded; else what is happening or why it failed.</summary>
    public string LoadMessage { get; private set; } = string.Empty;

    public IReadOnlyList<TcuImmoProfile> Profiles => _catalog?.Profiles ?? Array.Empty<TcuImmoProfile>();

    public TcuImmoProfile? SelectedProfile
    {
        get => _profile;
        set
        {
            if (ReferenceEquals(_profile, value)) return;
            _profile = value;
            SelectedUnit = null;
            RaiseAll();
        }
    }

    /// <summary>The chosen profile's units; none while it is coming soon.</summary>
    public IReadOnlyList<TcuImmoUnit> Units => _profile is { IsComingSoon: false } profile && _catalog is not null
        ? _catalog.UnitsOf(profile)
        : Array.Empty<TcuImmoUnit>();

    public string ProfileNote => _profile is { IsComingSoon: true } ? TcuImmoTexts.ComingSoonText : string.Empty;

    public TcuImmoUnit? SelectedUnit
    {
        get => _unit;
        set
        {
            if (ReferenceEquals(_unit, value)) return;
            _unit = value;
            _fields = value?.Fields.Select(f => new TcuImmoFieldInput(f)).ToArray() ?? Array.Empty<TcuImmoFieldInput>();
            _operation = null;
            ShowFields();
            ResetRun();
            RaiseAll();
        }
    }

    public string UnitMeta => _unit is null ? TcuImmoTexts.SelectTypeFirst : TcuImmoTexts.UnitMeta(_unit);

    public IReadOnlyList<TcuImmoRow> UnitRows => _unit is null ? Array.Empty<TcuImmoRow>() : TcuImmoTexts.UnitRows(_unit);

    public IReadOnlyList<TcuImmoOperationChoice> Operations => _unit?.Operations
        .Select(o => new TcuImmoOperationChoice(o, TcuImmoTexts.OperationLabel(o))).ToArray() ?? Array.Empty<TcuImmoOperationChoice>();

    /// <summary>Choosing an operation starts the access check.</summary>
    public string? SelectedOperation
    {
        get => _operation;
        set
        {
            if (_operation == value) return;
            _operation = value;
            ShowFields();
            ResetRun();
            RaiseAll();
            _ = CheckAccessAsync();
        }
    }

    /// <summary>
    /// The chosen unit's fields that belong to the chosen operation: those the catalogue did not narrow,
    /// and those it requires for this operation. Only these are shown, checked and sent.
    /// </summary>
    public IReadOnlyList<TcuImmoFieldInput> Fields { get; private set; } = Array.Empty<TcuImmoFieldInput>();

    // --- access --------------------------------------------------------------------------------

    public string AccessBadge => _checking ? TcuImmoTexts.CheckingBadge : _access is null ? TcuImmoTexts.NotCheckedBadge : TcuImmoTexts.AccessBadge(_access);

    public string AccessSummary => _checking ? TcuImmoTexts.CheckingSummary
        : _access is null ? TcuImmoTexts.NotCheckedSummary
        : _accessNote ?? TcuImmoTexts.AccessSummary(_access);

    public IReadOnlyList<TcuImmoChip> AccessChips => _access?.Checks ?? Array.Empty<TcuImmoChip>();

    /// <summary>What the member can do about a refusal (get tokens, renew).</summary>
    public IReadOnlyList<string> AccessActions => _access is null ? Array.Empty<string>() : TcuImmoTexts.AccessActions(_access);

    public bool IsAllowed { get; private set; }

    /// <summary>Asks the site whether this member may run the chosen unit and operation.</summary>
    public async Task CheckAccessAsync()
    {
        var keys = Keys();
        if (keys is null) return;
        _checking = true;
        RaiseAll();
        try
        {
            await _delay.DelayAsync(TcuImmoTexts.AccessCheckDelay, _closed.Token);
            var reply = await _client.CheckAccessAsync(keys, _closed.Token);
            // A reply for a choice the user has left since is dropped.
            if (keys.Context != Keys()?.Context) return;
            // A refusal without an access block (a coded 422, a site that can't be reached) is shown
            // as denied, with its code's text.
            _access = reply.Access ?? (reply.IsAllowed ? null : TcuImmoAccess.None);
            _accessNote = reply.Access is null && !reply.IsAllowed ? TcuImmoTexts.ErrorText(reply) : null;
            IsAllowed = reply.IsAllowed;
            // The status line is cleared when the choice changes (ResetRun), so a check after a job
            // keeps the job's outcome on it.
            if (reply.Outcome != TcuImmoOutcome.Ok) _status = new TcuImmoStatusLine(TcuImmoTexts.ErrorText(reply), TcuImmoTone.Error);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            _checking = false;
            RaiseAll();
        }
    }

    // --- analysis --------------------------------------------------------------------------------

    public bool IsBusy => _busy;

    public bool CanAnalyze => !_busy && IsAllowed && _unit is not null && _operation is not null;

    /// <summary>The current step: its title, then its note and tone.</summary>
    public string StepTitle => _title;

    public TcuImmoStatusLine Status => _status;

    public IReadOnlyList<TcuImmoRow> DecisionRows => _decision is null || _unit is null
        ? Array.Empty<TcuImmoRow>()
        : TcuImmoTexts.DecisionRows(_decision, _unit.Title, _operation is null ? string.Empty : TcuImmoTexts.OperationLabel(_operation));

    public IReadOnlyList<TcuImmoCard> FileCards => _decision is null
        ? Array.Empty<TcuImmoCard>()
        : TcuImmoTexts.FileCards(_decision, _operation, role => _fields.FirstOrDefault(f => f.Field.Key == role)?.Label ?? role.Replace('_', ' ').ToUpperInvariant());

    /// <summary>The actions the decision allows, as buttons.</summary>
    public IReadOnlyList<TcuImmoActionChoice> DecisionActions => _busy || _decision is null
        ? Array.Empty<TcuImmoActionChoice>()
        : _decision.AllowedActions.Select(a => new TcuImmoActionChoice(a, ActionLabel(a))).ToArray();

    /// <summary>Checks the fields, then uploads them for the preflight decision.</summary>
    public async Task AnalyzeAsync()
    {
        if (!CanAnalyze) return;
        var request = Request(null);
        if (request is null) return;
        await PreflightAsync(request, TcuImmoTexts.ValidatingTitle, TcuImmoTexts.ValidatingNote);
    }

    /// <summary>Answers the decision: continue dispatches the job; the others ask the site first.</summary>
    public async Task RunActionAsync(string action)
    {
        if (_busy || _ticket is null || _decision is null || !_decision.AllowedActions.Contains(action)) return;
        var ticket = _ticket;
        if (action != "continue")
        {
            Begin(action == "cancel" ? TcuImmoTexts.CancellingTitle : TcuImmoTexts.UpdatingTitle, string.Empty);
            var answer = await _client.ActionAsync(ticket, action, _closed.Token);
            if (answer.Outcome != TcuImmoOutcome.Ok || answer.Status is not ("ready" or "cancelled"))
            {
                Fail(TcuImmoTexts.RequestFailedTitle, TcuImmoTexts.ErrorText(answer));
                return;
            }
            if (answer.Status == "cancelled")
            {
                _decision = null;
                End(TcuImmoTexts.CancelledTitle, TcuImmoTexts.CancelledNote, TcuImmoTone.Warn);
                return;
            }
            _decision = answer.Decision ?? _decision;
        }
        await DispatchAndPollAsync(ticket);
    }

    // --- result ----------------------------------------------------------------------------------

    public bool HasResult => _result is not null;

    public string ResultTitle => HasResult ? TcuImmoTexts.SuccessTitle(_operation) : string.Empty;

    public string ResultNote => HasResult ? TcuImmoTexts.SuccessNote(_operation) : string.Empty;

    public string OperationRef => _operationRef;

    /// <summary>The unit information the worker reported.</summary>
    public IReadOnlyList<TcuImmoRow> ResultUnitRows => Rows(TcuJs.Get(_result?.Raw, "unit"), 0);

    /// <summary>The IMMO data (VIN / CS / MAC …), hex values grouped.</summary>
    public IReadOnlyList<TcuImmoRow> ResultImmoRows => Rows(TcuJs.Get(_result?.Raw, "immo"), 2);

    public string ImmoTitle => _operation is "edit_immo_data" or "clone_transfer" ? TcuImmoTexts.ModifiedImmoData : TcuImmoTexts.ImmoData;

    /// <summary>Edit and clone leave a modified EEPROM to download.</summary>
    public bool CanDownloadEeprom => HasResult && _operation is "edit_immo_data" or "clone_transfer"
        && TcuJs.Truthy(TcuJs.Get(_result?.Raw, "artifact"));

    public bool CanRetry => !_busy && _retry.Allowed && _retry.Ticket is not null && _result is null;

    public string SaveMessage => _saveMessage;

    /// <summary>Starts a new attempt with the retry ticket, uploading the same files again.</summary>
    public async Task RetryAsync()
    {
        if (!CanRetry) return;
        var request = Request(_retry.Ticket);
        if (request is null) return;
        await PreflightAsync(request, TcuImmoTexts.PreparingRetryTitle, TcuImmoTexts.PreparingRetryNote);
    }

    public TcuImmoSaveOutcome SaveJson(ITcuImmoSaveTarget target)
    {
        if (_result is null || _unit is null || _operation is null) return TcuImmoSaveOutcome.Failed;
        var outcome = target.SaveJson(TcuImmoExport.ResultFile(_result, _unit.Key, _operation, _operationRef, _finishedAt));
        SetSaveMessage(outcome == TcuImmoSaveOutcome.Failed ? TcuImmoTexts.SaveFailed : string.Empty);
        return outcome;
    }

    /// <summary>Downloads the modified EEPROM, checks it against the result's size and hash, then saves it.</summary>
    public async Task<TcuImmoSaveOutcome> SaveEepromAsync(ITcuImmoSaveTarget target)
    {
        if (!CanDownloadEeprom || _ticket is null) { SetSaveMessage(TcuImmoTexts.EepromUnavailable); return TcuImmoSaveOutcome.Failed; }
        var artifact = TcuJs.Get(_result!.Raw, "artifact");
        SetSaveMessage(TcuImmoTexts.EepromPreparing);
        var reply = await _client.DownloadAsync(_ticket, TcuJs.String(TcuJs.Get(artifact, "role")), _closed.Token);
        if (reply.Outcome != TcuImmoOutcome.Ok || reply.Bytes is null)
        {
            SetSaveMessage(reply.Outcome == TcuImmoOutcome.Ok && reply.Code.Length == 0 ? TcuImmoTexts.EepromFailed : TcuImmoTexts.ErrorText(reply));
            return TcuImmoSaveOutcome.Failed;
        }
        var size = TcuJs.Get(artifact, "size") is double s ? s : (double?)null;
        var file = TcuImmoEepromFile.TryCreate(reply.Bytes, size, TcuJs.Get(artifact, "sha256") as string, out var error);
        if (file is null) { SetSaveMessage(error); return TcuImmoSaveOutcome.Failed; }
        var name = "tcu-immo-" + _unit!.Key + "-modified-" + _finishedAt.ToUniversalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".bin";
        var outcome = target.SaveEeprom(name, file);
        SetSaveMessage(outcome switch
        {
            TcuImmoSaveOutcome.Saved => TcuImmoTexts.EepromDone,
            TcuImmoSaveOutcome.Failed => TcuImmoTexts.SaveFailed,
            _ => string.Empty,
        });
        return outcome;
    }

    /// <summary>Loads the catalogue; a failed load says why.</summary>
    public async Task LoadAsync()
    {
        LoadMessage = TcuImmoTexts.Waiting;
        RaiseAll();
        try
        {
            var (reply, catalog) = await _client.GetCatalogAsync(_closed.Token);
            _catalog = catalog;
            LoadMessage = catalog is null ? TcuImmoTexts.ErrorText(reply) : string.Empty;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        _profile = null;
        SelectedUnit = null;
        RaiseAll();
    }

    /// <summary>Leaving the page stops the access check and the polling.</summary>
    public void Close() => _closed.Cancel();

    // --- the steps -------------------------------------------------------------------------------

    private TcuImmoKeys? Keys()
        => _catalog is null || _profile is null || _unit is null || _operation is null
            ? null
            : TcuImmoKeys.TryCreate(_catalog.Service, _profile.Key, _unit.Key, _operation);

    /// <summary>The fields as the browser would submit them; null after marking the ones that fail their check.</summary>
    private TcuImmoStartRequest? Request(TcuImmoRetryTicket? retry)
    {
        var keys = Keys();
        if (keys is null || _unit is null) return null;
        var parts = new List<TcuImmoFormPart>();
        var valid = true;
        foreach (var input in Fields.Where(f => !f.IsReadonly))
        {
            if (input.IsFile)
            {
                input.Error = input.FilePath is null ? input.Field.Check(null, _operation)
                    : input.Length == 0 ? TcuImmoTexts.EmptyFileText : null;
                if (input.FilePath is not null && TcuImmoUpload.TryCreate(input.Field.Key, input.FilePath, input.Length) is { } upload && input.Error is null)
                    parts.Add(TcuImmoFormPart.Of(upload));
            }
            else
            {
                input.Error = input.Field.Check(input.Value, _operation);
                if (input.Value.Length > 0) parts.Add(TcuImmoFormPart.Text(input.Field.Key, input.Value));
            }
            valid &= input.Error is null;
        }
        if (!valid) return null;
        return new TcuImmoStartRequest(keys, _catalog!.Service, _unit.Target, _unit.Memory, _unit.ServiceType, parts, retry);
    }

    private async Task PreflightAsync(TcuImmoStartRequest request, string title, string note)
    {
        ResetRun();
        Begin(title, note);
        var reply = await _client.PreflightAsync(request, _closed.Token);
        if (reply.Outcome != TcuImmoOutcome.Ok || reply.Ticket is null || reply.Decision is null)
        {
            Fail(TcuImmoTexts.RequestFailedTitle, TcuImmoTexts.ErrorText(reply, upload: true));
            return;
        }
        _ticket = reply.Ticket;
        _decision = reply.Decision;
        var ready = reply.Status == "ready";
        End(ready ? TcuImmoTexts.FilesValidated : TcuImmoTexts.ValidationAttention,
            ready ? TcuImmoTexts.ReadyNote : TcuImmoTexts.MessageFor(reply.Code, TcuImmoTexts.RequestFailed),
            ready ? TcuImmoTone.Ok : TcuImmoTone.Warn);
    }

    private async Task DispatchAndPollAsync(TcuImmoTicket ticket)
    {
        Begin(TcuImmoTexts.StartingTitle, TcuImmoTexts.StartingNote);
        var dispatch = await _client.DispatchAsync(ticket, _closed.Token);
        if (dispatch.Outcome != TcuImmoOutcome.Ok || !dispatch.HasJob)
        {
            Fail(TcuImmoTexts.RequestFailedTitle, TcuImmoTexts.ErrorText(dispatch));
            return;
        }
        _operationRef = dispatch.OperationRef;
        Begin(TcuImmoTexts.StartedTitle, TcuImmoTexts.MessageFor(dispatch.Code, TcuImmoTexts.StartedFallback));
        try
        {
            while (true)
            {
                var status = await _client.StatusAsync(ticket, _closed.Token);
                if (status.Outcome != TcuImmoOutcome.Ok)
                {
                    Fail(TcuImmoTexts.RequestFailedTitle, TcuImmoTexts.ErrorText(status));
                    return;
                }
                if (status.WorkerStatus == "done")
                {
                    if (status.Result is null)
                    {
                        Fail(TcuImmoTexts.ResultUnavailableTitle, TcuImmoTexts.ResultUnavailableNote);
                        return;
                    }
                    _result = status.Result;
                    _finishedAt = _clock();
                    _decision = null;
                    End(TcuImmoTexts.SuccessTitle(_operation), TcuImmoTexts.SuccessNote(_operation), TcuImmoTone.Ok);
                    await CheckAccessAsync();
                    return;
                }
                if (status.WorkerStatus == "failed")
                {
                    _retry = status.Retry;
                    _decision = null;
                    Fail(TcuImmoTexts.RequestFailedTitle, TcuImmoTexts.FailureNote(_retry, _retry.Allowed && _retry.Ticket is not null));
                    await CheckAccessAsync();
                    return;
                }
                Begin(TcuImmoTexts.ProcessingUpdate, TcuImmoTexts.MessageFor(status.Code, TcuImmoTexts.StartedFallback));
                await _delay.DelayAsync(TcuImmoTexts.PollInterval, _closed.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void ShowFields()
        => Fields = _fields.Where(f => f.Field.RequiredFor is null || f.Field.IsRequiredFor(_operation)).ToArray();

    private void ResetRun()
    {
        _ticket = null;
        _decision = null;
        _result = null;
        _retry = TcuImmoRetry.None;
        _operationRef = string.Empty;
        _title = string.Empty;
        _status = TcuImmoStatusLine.Empty;
        _saveMessage = string.Empty;
        if (Keys() is null)
        {
            _access = null;
            _accessNote = null;
            IsAllowed = false;
        }
    }

    private void Begin(string title, string note)
    {
        _busy = true;
        _title = title;
        _status = new TcuImmoStatusLine(note, TcuImmoTone.Pending);
        RaiseAll();
    }

    private void End(string title, string note, TcuImmoTone tone)
    {
        _busy = false;
        _title = title;
        _status = new TcuImmoStatusLine(note, tone);
        RaiseAll();
    }

    private void Fail(string title, string note) => End(title, note, TcuImmoTone.Error);

    private void SetSaveMessage(string message)
    {
        _saveMessage = message;
        Raise(nameof(SaveMessage));
    }

    private string ActionLabel(string action) => action switch
    {
        "continue" => TcuImmoTexts.ContinueLabel,
        "continue_anyway" => TcuImmoTexts.ContinueAnywayTitle,
        "use_detected" => TcuImmoTexts.UseDetectedLabel,
        "continue_readonly" => TcuImmoTexts.ReadOnlyLabel,
        "separate" => TcuImmoTexts.SeparateLabel,
        "cancel" => TcuImmoTexts.CancelLabel,
        _ when action.StartsWith("replace_", StringComparison.Ordinal) =>
            TcuImmoTexts.ReplacePrefix + (_fields.FirstOrDefault(f => f.Field.Key == action["replace_".Length..])?.Label ?? action["replace_".Length..]),
        _ => action.Replace('_', ' '),
    };

    /// <summary>An object's members as decoded rows, in the object's order; hex values grouped by <paramref name="hexGroup"/>.</summary>
    private static IReadOnlyList<TcuImmoRow> Rows(object? value, int hexGroup)
        => value is TcuJsObject obj
            ? obj.Keys.Select(k => TcuImmoTexts.Decoded(k.Replace('_', ' ').ToUpperInvariant(), obj.Get(k), k == "vin", k is "cs" or "mac" ? hexGroup : 0))
                .OfType<TcuImmoRow>().ToArray()
            : Array.Empty<TcuImmoRow>();

    private void RaiseAll() => Raise(string.Empty);

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
