using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ElreRo.Desktop.Views;

namespace ElreRo.Desktop.Forms;

/// <summary>
/// One picker on the form: label, placeholder, current items, current choice.
///
/// <para>
/// <see cref="IsEnabled"/> is false whenever there is nothing to choose, and
/// <see cref="Placeholder"/> says why.
/// </para>
/// </summary>
public sealed class FormField : INotifyPropertyChanged
{
    private readonly Action<FormField> _changed;
    private IReadOnlyList<string> _items = Array.Empty<string>();
    private bool _isEnabled;
    private string _selected;

    /// <summary>
    /// A field in its empty state, built from the declaration's field at the same position.
    /// </summary>
    internal FormField(FieldSpec spec, Action<FormField> changed)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(changed);

        Label = spec.Label;
        Placeholder = spec.Placeholder;
        Role = spec.Role;
        _changed = changed;
    }

    /// <summary>Picker heading shown before the value.</summary>
    public string Label { get; }

    /// <summary>
    /// Text shown in the value position while nothing is selected.
    /// </summary>
    public string Placeholder { get; }

    /// <summary>Which part of the cascade this field carries. <see cref="FieldRole.None"/> for extras.</summary>
    public FieldRole Role { get; }

    /// <summary>Current choices, in display order. Never null.</summary>
    public IReadOnlyList<string> Items => _items;

    /// <summary>False while there is nothing to choose.</summary>
    public bool IsEnabled => _isEnabled;

    /// <summary>
    /// Chosen item.
    /// Setting it to a value it already holds raises no notification.
    /// </summary>
    public string Selected
    {
        get => _selected;
        set
        {
            // With an ordinal comparison, re-selecting the current item is a no-op, so the cascade
            // below does not reset the child pickers.
            if (!string.Equals(_selected, value, StringComparison.Ordinal))
            {
                _selected = value;
                // The field's own binding updates first; then the owner may reset sibling fields
                // in reaction.
                Raise();
                _changed(this);
            }
        }
    }

    /// <inheritdoc/>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Replaces the choices and clears the selection in front of them. A choice that still
    /// exists is never guessed at.
    /// </summary>
    internal void Reset(IReadOnlyList<string> items, bool enabled)
    {
        // Selection is cleared directly and _changed is not called, so resetting a child never
        // starts a second cascade from inside the first.
        if (_selected != null)
        {
            _selected = null;
            Raise(nameof(Selected));
        }

        // Items are replaced after the selection is cleared, so a binding never sees a selection
        // that is missing from the new list.
        _items = items;
        _isEnabled = enabled;
        Raise(nameof(Items));
        Raise(nameof(IsEnabled));
    }

    private void Raise([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
