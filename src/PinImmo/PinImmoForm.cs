using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ElreRo.Desktop.Forms;
using ElreRo.Desktop.Views;

namespace ElreRo.Desktop.PinImmo;

/// <summary>One file the chosen unit needs, and the file now in it (or why the last one was refused).</summary>
public sealed class PinImmoSlot : INotifyPropertyChanged
{
    private string? _path;
    private long _length;
    private string? _error;

    public PinImmoSlot(int index, PinImmoFileRule rule, bool required)
    {
        Index = index;
        Rule = rule;
        Required = required;
        Help = PinImmoText.Clean(rule.Help);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public int Index { get; }

    public PinImmoFileRule Rule { get; }

    /// <summary>Whether the chosen operation needs this file.</summary>
    public bool Required { get; }

    public string Help { get; }

    public string? FilePath => _path;

    public long Length => _length;

    public bool HasFile => _path is not null;

    public string? Error => _error;

    /// <summary>The file and its size, else the refusal, else the help.</summary>
    public string Display => _path is not null
        ? Path.GetFileName(_path) + "  ·  " + ByteSize.Format(_length)
        : _error ?? (Required ? Help : Help + " (optional)");

    internal void Set(string? path, long length, string? error)
    {
        _path = path;
        _length = length;
        _error = error;
        foreach (var name in new[] { nameof(FilePath), nameof(Length), nameof(HasFile), nameof(Error), nameof(Display) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>
/// The PIN / IMMO page: loads the catalogue, narrows brand, profile, unit and operation through
/// the catalogue's own rules, checks each file against its rule before anything is sent, and runs
/// one analysis at a time.
/// </summary>
public sealed class PinImmoFormModel : INotifyPropertyChanged
{
    public const string LoadingText = "Loading the PIN / IMMO catalogue…";

    private readonly IPinImmoCatalogSource _catalogSource;
    private readonly IFileProbe _probe;
    private readonly IPinImmoService _service;
    private readonly Func<DateTimeOffset> _clock;
    private readonly FormField[] _fields;
    private readonly CancellationTokenSource _closed = new();

    private PinImmoCatalog? _catalog;
    private string _stateText = LoadingText;
    private bool _loadFailed;
    private IReadOnlyList<PinImmoSlot> _slots = Array.Empty<PinImmoSlot>();
    private bool _busy;
    private string _progress = string.Empty;
    private PinImmoAccess _access = PinImmoAccess.None;
    private string _message = string.Empty;
    private PinImmoRun? _run;
    private string _lastAnalysis = "No analysis yet.";

    public PinImmoFormModel(IPinImmoCatalogSource catalog, IFileProbe probe, IPinImmoService service, Func<DateTimeOffset>? clock)
    {
        _catalogSource = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _clock = clock ?? (() => DateTimeOffset.Now);
        // The identify step of the PIN / IMMO page definition: brand, profile (family), unit (type), operation.
        _fields = ServicePageCatalog.PinImmo.Fields.Select(spec => new FormField(spec, OnFieldChanged)).ToArray();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<FormField> Fields => _fields;

    public IReadOnlyList<PinImmoSlot> Slots => _slots;

    /// <summary>True until a unit is chosen, when there are no files to ask for yet.</summary>
    public bool ShowsNoFiles => _slots.Count == 0;

    public string StateText => _stateText;

    public bool CanRetry => _loadFailed;

    /// <summary>The chosen unit's memory, cleaned for display.</summary>
    public string NoticeText => PinImmoText.Clean(Unit?.Memory);

    /// <summary>The chosen operation's policy: sign-in, token use and daily limit.</summary>
    public string PolicyText
    {
        get
        {
            var policy = Unit?.PolicyFor(OperationKey);
            if (policy is null) return string.Empty;
            var parts = new List<string>
            {
                policy.LoginRequired ? "Sign-in required" : "No sign-in needed",
                policy.ConsumesToken ? "Uses 1 token per analysis" : "No token used",
            };
            if (policy.DailyLimit > 0) parts.Add("Daily limit: " + policy.DailyLimit);
            return string.Join(" · ", parts);
        }
    }

    public bool IsBusy => _busy;

    public string ProgressText => _progress;

    public bool CanAnalyze => !_busy && _catalog is not null && OperationKey is not null
        && _slots.All(s => !s.Required || s.HasFile);

    public bool ShowsAccess => _access.State.Length > 0;

    public string AccessBadge => _access.State.Replace('_', ' ').ToUpperInvariant();

    public string AccessSummary => PinImmoText.Clean(_access.Summary);

    public IReadOnlyList<string> AccessChips => _access.Chips;

    /// <summary>The last refusal or failure of an analysis, or empty.</summary>
    public string Message => _message;

    /// <summary>The latest finished analysis, or null.</summary>
    public PinImmoRun? Run => _run;

    public bool HasResult => _run is not null;

    public string LastAnalysisText => _lastAnalysis;

    private PinImmoBrand? Brand => _catalog?.Brands.FirstOrDefault(b => b.Label == _fields[0].Selected);

    private PinImmoProfile? Profile => Brand is { } brand
        ? _catalog!.ProfilesFor(brand.Key).FirstOrDefault(p => p.Name == _fields[1].Selected)
        : null;

    private PinImmoUnit? Unit => Profile is { } profile
        ? profile.UnitsFor(Brand!.Key).FirstOrDefault(u => u.Title == _fields[2].Selected)
        : null;

    private string? OperationKey => Unit?.RunnableOperations.FirstOrDefault(o => o.Label == _fields[3].Selected)?.Value;

    /// <summary>Loads the catalogue; a failed load says why and offers Retry.</summary>
    public async Task LoadAsync()
    {
        _loadFailed = false;
        _stateText = LoadingText;
        RaiseAll();
        PinImmoCatalogReply reply;
        try
        {
            reply = await _catalogSource.GetAsync(_closed.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        _catalog = reply.Catalog;
        _loadFailed = _catalog is null;
        _stateText = reply.Outcome switch
        {
            PinImmoOutcome.Completed when _catalog is not null => string.Empty,
            PinImmoOutcome.SignInRequired => "Sign in again to load the PIN / IMMO catalogue.",
            PinImmoOutcome.Unavailable => "The PIN / IMMO catalogue cannot be reached right now. Try again.",
            _ => "The PIN / IMMO catalogue could not be read. Try again.",
        };
        var brands = _catalog?.Brands.Where(b => b.Enabled).Select(b => b.Label).ToArray() ?? Array.Empty<string>();
        _fields[0].Reset(brands, brands.Length > 0);
        OnFieldChanged(_fields[0]);
    }

    public void SetFile(int index, string path)
    {
        if (_busy || index < 0 || index >= _slots.Count) return;
        var slot = _slots[index];
        var probe = _probe.Probe(path);
        var rule = slot.Rule;
        var extensions = rule.Extensions;
        string? refusal =
            !probe.Exists ? probe.Error ?? "File not found."
            : probe.Length <= 0 ? "The file is empty."
            : extensions.Count > 0 && !extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)
                ? rule.Label + " takes " + string.Join(" or ", extensions) + " files."
            : probe.Length > (rule.MaxBytes ?? ServiceFormModel.MaxFileBytes)
                ? "The file is larger than " + ByteSize.Format(rule.MaxBytes ?? ServiceFormModel.MaxFileBytes) + "."
            : null;
        slot.Set(refusal is null ? path : null, refusal is null ? probe.Length : 0, refusal);
        Raise(nameof(CanAnalyze));
    }

    public void ClearFile(int index)
    {
        if (_busy || index < 0 || index >= _slots.Count) return;
        _slots[index].Set(null, 0, null);
        Raise(nameof(CanAnalyze));
    }

    public void RejectFile(int index, string reason)
    {
        if (_busy || index < 0 || index >= _slots.Count) return;
        _slots[index].Set(null, 0, reason);
        Raise(nameof(CanAnalyze));
    }

    /// <summary>Sends the chosen keys and files; shows the access state, then the result or why not.</summary>
    public async Task AnalyzeAsync()
    {
        if (!CanAnalyze) return;
        var (brand, profile, unit, operation) = (Brand!, Profile!, Unit!, OperationKey!);
        var request = new PinImmoRequest(brand.Key, profile.Key, unit.Key, operation,
            _slots.Where(s => s.HasFile).Select(s => new PinImmoUpload(s.Rule.Key, s.FilePath!)).ToArray());
        _busy = true;
        _progress = "Checking access and uploading the files…";
        _message = string.Empty;
        RaiseAll();

        PinImmoAnalyzeReply reply;
        try
        {
            reply = await _service.AnalyzeAsync(request, _closed.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        _busy = false;
        _progress = string.Empty;
        _access = reply.Access;
        if (reply.Outcome == PinImmoOutcome.Completed && reply.Result is { } result)
        {
            var query = string.Join(" · ", brand.Label, profile.Name, unit.Title, _fields[3].Selected);
            _run = new PinImmoRun(query, unit.Key, operation, result, _clock());
            _lastAnalysis = query + " · " + _run.FinishedAt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }
        else
        {
            // A refused or failed run leaves no earlier result on screen.
            _run = null;
            _message = reply.Outcome switch
            {
                PinImmoOutcome.SignInRequired => "Sign in again to analyze.",
                PinImmoOutcome.Unavailable => "The service cannot be reached right now. Try again.",
                PinImmoOutcome.Failed => "The reply could not be read. Try again.",
                _ => PinImmoText.Clean(reply.Message) is { Length: > 0 } said ? said : "The analysis was refused.",
            };
        }
        RaiseAll();
    }

    /// <summary>Leaving the page stops what is running; nothing more is shown.</summary>
    public void Close() => _closed.Cancel();

    private void OnFieldChanged(FormField changed)
    {
        var index = Array.IndexOf(_fields, changed);
        // Each choice refills the next picker and empties the ones after it.
        if (index == 0)
        {
            var profiles = Brand is { } brand ? _catalog!.ProfilesFor(brand.Key).Select(p => p.Name).ToArray() : Array.Empty<string>();
            _fields[1].Reset(profiles, profiles.Length > 0);
        }
        if (index <= 1)
        {
            var units = Profile is { } profile ? profile.UnitsFor(Brand!.Key).Select(u => u.Title).ToArray() : Array.Empty<string>();
            _fields[2].Reset(units, units.Length > 0);
        }
        if (index <= 2)
        {
            var operations = Unit?.RunnableOperations.Select(o => o.Label).ToArray() ?? Array.Empty<string>();
            _fields[3].Reset(operations, operations.Length > 0);
        }
        // The files follow the unit; which of them are required follows the operation.
        // A file already chosen for the same rule stays when only the operation changed.
        var unit = Unit;
        var operation = OperationKey;
        var previous = _slots;
        _slots = unit is null
            ? Array.Empty<PinImmoSlot>()
            : unit.Files.Select((rule, i) => new PinImmoSlot(i, rule, operation is not null && rule.IsRequiredFor(operation))).ToArray();
        foreach (var slot in _slots)
        {
            if (previous.FirstOrDefault(p => ReferenceEquals(p.Rule, slot.Rule) && p.HasFile) is { } kept)
                slot.Set(kept.FilePath, kept.Length, null);
        }
        // A result and an access state belong to the choices they were given for.
        _run = null;
        _access = PinImmoAccess.None;
        _message = string.Empty;
        RaiseAll();
    }

    private void RaiseAll()
    {
        foreach (var name in new[]
                 {
                     nameof(StateText), nameof(CanRetry), nameof(Slots), nameof(ShowsNoFiles), nameof(NoticeText), nameof(PolicyText),
                     nameof(IsBusy), nameof(ProgressText), nameof(CanAnalyze), nameof(ShowsAccess), nameof(AccessBadge),
                     nameof(AccessSummary), nameof(AccessChips), nameof(Message), nameof(Run), nameof(HasResult), nameof(LastAnalysisText),
                 })
            Raise(name);
    }

    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
