using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ElreRo.Desktop.Views;

namespace ElreRo.Desktop.Forms;

/// <summary>
/// Everything one service page does, with no reference to how it looks.
///
/// <para>
/// The model owns cascade, validation and submission. A host wires gestures to
/// <see cref="SetFile"/> and reads state back; it never sets one of those properties directly,
/// so there is exactly one place that decides whether a value is acceptable.
/// </para>
/// </summary>
public sealed class ServiceFormModel : INotifyPropertyChanged
{
    /// <summary>
    /// Hard ceiling on a single file, in bytes. Files above this size are refused.
    /// </summary>
    public const long MaxFileBytes = 256L * 1024L * 1024L;

    /// <summary>
    /// Status chip shown while the user may still act on the form.
    /// </summary>
    public const string WaitingChip = "Waiting…";

    /// <summary>Status message shown while the user may still act on the form.</summary>
    public const string WaitingMessage = "The result appears here when the file is processed.";

    /// <summary>Status chip for a request that was prepared but not sent.</summary>
    public const string NotConnectedChip = "Not connected";

    /// <summary>Status message for a request that was prepared but not sent.</summary>
    public const string NotConnectedMessage = "Your request is ready. It will be sent when this service is connected.";

    /// <summary>Status chip for a request that succeeded.</summary>
    public const string DoneChip = "Done";

    /// <summary>Status message for a request that succeeded, when the submitter sent none.</summary>
    public const string DoneMessage = "The request was completed.";

    /// <summary>Status chip for a request that failed.</summary>
    public const string FailedChip = "Failed";

    /// <summary>Status message for a request that failed, when the submitter sent none.</summary>
    public const string FailedMessage = "The request could not be completed. Try again.";

    private readonly ServicePageDefinition _definition;
    private readonly IFormOptionsSource _options;
    private readonly IServiceSubmitter _submitter;
    private readonly IFileProbe _probe;
    private readonly IReadOnlyList<CatalogBrand> _brands;
    private readonly FormField[] _fields;
    private readonly FileSlot[] _slots;

    private bool _busy;
    private string _chipText = WaitingChip;
    private string _message = WaitingMessage;

    /// <summary>
    /// A form in its empty state, sized by <paramref name="definition"/>.
    ///
    /// <para>
    /// The brand and operation pickers are populated immediately by reading
    /// <paramref name="options"/> once. All other fields start disabled and empty.
    /// </para>
    /// </summary>
    public ServiceFormModel(
        ServicePageDefinition definition,
        IFormOptionsSource options,
        IServiceSubmitter submitter,
        IFileProbe probe)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(submitter);
        ArgumentNullException.ThrowIfNull(probe);

        _definition = definition;
        _options = options;
        _submitter = submitter;
        _probe = probe;

        // A source that returns null is treated as offering no brands, so the brand picker starts
        // disabled instead of failing.
        _brands = options.GetBrands(definition.Key) ?? Array.Empty<CatalogBrand>();
        // Fields are built before any Reset, so OnFieldChanged can reach them. Reset never calls
        // back, so construction runs no cascade.
        _fields = definition.Fields.Select(spec => new FormField(spec, OnFieldChanged)).ToArray();
        _slots = definition.Slots.Select((spec, i) => new FileSlot(i, spec)).ToArray();

        var operations = options.GetOperations(definition.Key) ?? Array.Empty<string>();
        foreach (var field in _fields)
        {
            switch (field.Role)
            {
                case FieldRole.Brand:
                    // The brand names are copied into a fresh array, so the picker's list does not
                    // depend on the catalogue records.
                    field.Reset(_brands.Select(b => b.Name).ToArray(), _brands.Count > 0);
                    break;
                case FieldRole.Operation:
                    field.Reset(operations, operations.Count > 0);
                    break;
                // Family, type and plain fields stay disabled until a parent choice fills them.
                default:
                    field.Reset(Array.Empty<string>(), false);
                    break;
            }
        }
    }

    /// <inheritdoc/>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>Pickers in declaration order. Never null.</summary>
    public IReadOnlyList<FormField> Fields => _fields;

    /// <summary>Drop zones in declaration order. Never null.</summary>
    public IReadOnlyList<FileSlot> Slots => _slots;

    /// <summary>
    /// True while the options source serves sample content.
    /// </summary>
    public bool IsSample => _options.IsSample;

    /// <summary>True while a submission is in flight.</summary>
    public bool IsBusy => _busy;

    /// <summary>
    /// True while pickers and drop zones respond to gestures.
    /// </summary>
    public bool IsEditable => !_busy;

    /// <summary>
    /// True when every picker that is not plain has a value and every required slot holds a
    /// valid file. This is the gate in front of <see cref="SubmitAsync"/>.
    /// </summary>
    public bool CanSubmit => !_busy && AllFieldsChosen() && AllRequiredFilesValid();

    /// <summary>
    /// Text for the tab's status chip. Starts as <see cref="WaitingChip"/>; after a submission
    /// it carries the result's chip, or <see cref="NotConnectedChip"/>.
    /// </summary>
    public string ChipText => _chipText;

    /// <summary>Text for the panel's status line. Starts as <see cref="WaitingMessage"/>.</summary>
    public string Message => _message;

    /// <summary>
    /// Offers a file to one slot. Never throws for a bad file: the slot ends either accepted
    /// or refused with a readable reason.
    /// </summary>
    /// <returns>True when the slot now holds the file; false when it refused.</returns>
    public bool SetFile(int slotIndex, string path)
    {
        // The index is checked before the busy test, so an out-of-range index throws even during a
        // submission.
        var slot = SlotAt(slotIndex);
        if (_busy)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            slot.Reject("No file was selected.");
            Edited();
            return false;
        }

        // The probe reports the length once. That figure is stored in the slot and sent in the
        // draft without a second read.
        var probe = _probe.Probe(path);
        string refusal = null;
        if (!probe.Exists)
        {
            refusal = probe.Error ?? "File not found.";
        }
        else if (probe.Length <= 0)
        {
            // A zero-length file is refused because a dump with no bytes gives nothing to process.
            refusal = "The file is empty.";
        }
        else if (probe.Length > MaxFileBytes)
        {
            // The limit is 256 × 1024 × 1024 = 268,435,456 bytes. A file of exactly that size is
            // still accepted.
            refusal = "The file is larger than " + ByteSize.Format(MaxFileBytes) + ".";
        }

        if (refusal != null)
        {
            slot.Reject(refusal);
            Edited();
            return false;
        }

        slot.Accept(path, probe.Length);
        Edited();
        return true;
    }

    /// <summary>Refuses an offer the host could not hand over as a file at all — for example text.</summary>
    public void RejectFile(int slotIndex, string reason)
    {
        var slot = SlotAt(slotIndex);
        if (_busy)
        {
            return;
        }

        // A blank reason falls back to a fixed text, so a refused slot always has a message to
        // show.
        slot.Reject(string.IsNullOrWhiteSpace(reason) ? "The file was not accepted." : reason);
        Edited();
    }

    /// <summary>Removes the file in one slot, or a refusal that is still sitting in it.</summary>
    public void ClearFile(int slotIndex)
    {
        var slot = SlotAt(slotIndex);
        if (_busy)
        {
            return;
        }

        slot.Clear();
        Edited();
    }

    /// <summary>
    /// Hands the current draft to the submitter and publishes whatever it answers.
    ///
    /// <para>
    /// Returns without sending when <see cref="CanSubmit"/> is false.
    /// </para>
    ///
    /// <para>
    /// Never throws. A submitter that faults is recorded as <see cref="FailedChip"/> rather
    /// than propagated, because an exception on a button's async void caller would end the
    /// application.
    /// </para>
    /// </summary>
    public async Task SubmitAsync(CancellationToken cancellationToken = default)
    {
        if (!CanSubmit)
        {
            return;
        }

        // The draft is taken before going busy, so it reflects exactly the state that passed
        // CanSubmit.
        var draft = BuildDraft();
        SetBusy(true);
        SubmitResult result;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the notifications raised
            // below reach WPF bindings on the UI thread.
            result = await _submitter.SubmitAsync(draft, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Never sent, so there is no outcome to report.
            result = null;
        }
        catch (Exception)
        {
            // The exception is discarded and an empty message is passed, so the generic
            // FailedMessage is shown.
            result = new SubmitResult(SubmitState.Failed, null);
        }

        // The field is cleared without raising events. The busy notifications fire once at the
        // end, after the status is already final.
        _busy = false;
        if (result == null)
        {
            // A cancelled request returns the status to waiting rather than reporting a result.
            SetStatus(WaitingChip, WaitingMessage);
        }
        else
        {
            switch (result.State)
            {
                case SubmitState.NotConnected:
                    SetStatus(NotConnectedChip, NotConnectedMessage);
                    break;
                case SubmitState.Succeeded:
                    SetStatus(DoneChip, string.IsNullOrWhiteSpace(result.Message) ? DoneMessage : result.Message);
                    break;
                // Any state other than the two above, including one added later, is shown as
                // failed.
                default:
                    SetStatus(FailedChip, string.IsNullOrWhiteSpace(result.Message) ? FailedMessage : result.Message);
                    break;
            }
        }

        RaiseBusyChanged();
    }

    /// <summary>
    /// Everything the form would send right now, in declaration order.
    /// </summary>
    public ServiceRequestDraft BuildDraft()
    {
        // Plain fields never enter the draft, the same rule CanSubmit uses.
        var selections = _fields
            .Where(f => f.Role != FieldRole.None && f.Selected != null)
            .Select(f => new DraftSelection(f.Label, f.Selected))
            .ToArray();

        // Optional slots without a file are left out, so the draft may hold fewer files than there
        // are slots.
        var files = _slots
            .Where(s => s.HasFile)
            .Select(s => new DraftFile(s.Label, s.FilePath, s.Length))
            .ToArray();

        return new ServiceRequestDraft(_definition.Key, selections, files);
    }

    // A changed brand refills the families and empties the types; a changed family refills
    // the types.
    private void OnFieldChanged(FormField changed)
    {
        // A new brand can leave the old family's name in the list, but Reset always clears it so
        // the user must choose again.
        if (changed.Role == FieldRole.Brand)
        {
            // A null or unknown brand matches nothing and yields an empty, disabled family picker.
            var brand = _brands.FirstOrDefault(b => string.Equals(b.Name, changed.Selected, StringComparison.Ordinal));
            var families = brand?.Families ?? Array.Empty<CatalogFamily>();
            var fieldChild = Find(FieldRole.Family);
            var fieldGrandchild = Find(FieldRole.Type);
            if (fieldChild != null)
            {
                fieldChild.Reset(families.Select(f => f.Name).ToArray(), families.Count > 0);
            }

            // Types are cleared explicitly because resetting the family does not call back into
            // this method.
            fieldGrandchild?.Reset(
                Array.Empty<string>(),
                false);
        }
        else if (changed.Role == FieldRole.Family)
        {
            // The family name alone is not unique, for example Bosch EDC17 appears under several
            // brands, so the lookup goes through the current brand.
            var brandName = Find(FieldRole.Brand)?.Selected;
            var brand = _brands.FirstOrDefault(b => string.Equals(b.Name, brandName, StringComparison.Ordinal));
            var types = brand?.Families.FirstOrDefault(f => string.Equals(f.Name, changed.Selected, StringComparison.Ordinal))?.Types
                        ?? Array.Empty<string>();
            var fieldGrandchild = Find(FieldRole.Type);
            if (fieldGrandchild != null)
            {
                fieldGrandchild.Reset(types, types.Count > 0);
            }
        }

        // Runs for plain fields too, so any selection change returns the status to waiting and
        // refreshes CanSubmit.
        Edited();
    }

    private FormField Find(FieldRole role)
    {
        return _fields.FirstOrDefault(f => f.Role == role);
    }

    private FileSlot SlotAt(int index)
    {
        if (index < 0 || index >= _slots.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        return _slots[index];
    }

    private bool AllFieldsChosen()
    {
        return _fields.All(f => f.Role == FieldRole.None || f.Selected != null);
    }

    private bool AllRequiredFilesValid()
    {
        return _slots.All(s => !s.Required || s.HasFile);
    }

    // Called after any user edit. Outside a submission it returns the status to waiting.
    private void Edited()
    {
        // While busy the status is left alone so an in-flight request keeps its chip. The setters
        // above already refuse edits then.
        if (!_busy && (!string.Equals(_chipText, WaitingChip, StringComparison.Ordinal)
                       || !string.Equals(_message, WaitingMessage, StringComparison.Ordinal)))
        {
            // Editing after a result means the last answer no longer matches the draft.
            SetStatus(WaitingChip, WaitingMessage);
        }

        // Raised on every edit, because any field or slot change can flip the gate.
        Raise(nameof(CanSubmit));
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        RaiseBusyChanged();
    }

    // Every property that can depend on busy, in one place, so the views cannot be left with
    // one control updated and another stale.
    private void RaiseBusyChanged()
    {
        // CanSubmit is included because it also reads the busy flag.
        Raise(nameof(IsBusy));
        Raise(nameof(IsEditable));
        Raise(nameof(CanSubmit));
    }

    private void SetStatus(string chip, string message)
    {
        // Each part is raised only when it changes, so repeated waiting resets cause no redundant
        // notifications.
        if (!string.Equals(_chipText, chip, StringComparison.Ordinal))
        {
            _chipText = chip;
            Raise(nameof(ChipText));
        }

        if (!string.Equals(_message, message, StringComparison.Ordinal))
        {
            _message = message;
            Raise(nameof(Message));
        }
    }

    private void Raise([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
