using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using ElreRo.Desktop.Views;

namespace ElreRo.Desktop.Forms;

/// <summary>
/// One drop zone and the file that is currently in it.
///
/// A slot either holds a path that passed <see cref="IFileProbe"/>, or the reason the last
/// choice was refused. It never keeps a half state.
/// </summary>
public sealed class FileSlot : INotifyPropertyChanged
{
    /// <summary>
    /// Accept, Reject and Clear always set all three fields together, so a path and an error are
    /// never held at once.
    /// </summary>
    private string _filePath;
    private long _length;
    private string _error;

    /// <summary>
    /// A slot in its idle state, built from the declaration's slot at the same index.
    /// </summary>
    internal FileSlot(int index, FileSlotSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);

        Index = index;
        Label = spec.Label;
        Hint = spec.Hint;
        Required = spec.Required;
    }

    /// <summary>Position of this slot in the declaration. Stable for the life of the model.</summary>
    public int Index { get; }

    /// <summary>Card heading shown in the idle state.</summary>
    public string Label { get; }

    /// <summary>One line of guidance shown in the idle state.</summary>
    public string Hint { get; }

    /// <summary>Whether the form needs a file here before it may submit.</summary>
    public bool Required { get; }

    /// <summary>Absolute path of the accepted file. Null until a file is accepted.</summary>
    public string FilePath => _filePath;

    /// <summary>Length of the accepted file in bytes. Zero until a file is accepted.</summary>
    public long Length => _length;

    /// <summary>True when <see cref="FilePath"/> names an accepted file.</summary>
    public bool HasFile => _filePath != null;

    /// <summary>
    /// Reason of the last refused choice. Null when there is nothing to report — either a file
    /// is accepted or the slot is untouched.
    /// </summary>
    public string Error => _error;

    /// <summary>True when <see cref="Error"/> is worth showing.</summary>
    public bool HasError => _error != null;

    /// <summary>
    /// Short display name of the accepted file. Always non-null so bindings never dereference
    /// a null string.
    /// </summary>
    public string FileName
    {
        get
        {
            // An empty string rather than null, so Display and bindings can concatenate it without
            // a check.
            if (_filePath != null)
            {
                return Path.GetFileName(_filePath);
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Text for the card's content line. The file wins over <see cref="Error"/>, the error wins
    /// over the hint — one line is all the card has.
    /// </summary>
    public string Display => _filePath != null ? FileName + "  ·  " + ByteSize.Format(_length) : _error ?? Hint;

    /// <inheritdoc/>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// The caller has already probed the file. The slot stores what it is given and does not check
    /// the path again.
    /// </summary>
    internal void Accept(string path, long length)
    {
        _filePath = path;
        _length = length;
        _error = null;
        RaiseAll();
    }

    /// <summary>
    /// Any earlier accepted file is dropped, so a refused choice never leaves the old file counted
    /// toward CanSubmit.
    /// </summary>
    internal void Reject(string error)
    {
        _filePath = null;
        _length = 0;
        _error = error;
        RaiseAll();
    }

    internal void Clear()
    {
        _filePath = null;
        _length = 0;
        _error = null;
        RaiseAll();
    }

    // A slot snaps between two shapes, so every dependent property is reported together.
    private void RaiseAll()
    {
        // The order does not matter to bindings. Every property is listed because each one reads
        // the three fields set above.
        Raise(nameof(FilePath));
        Raise(nameof(Length));
        Raise(nameof(HasFile));
        Raise(nameof(Error));
        Raise(nameof(HasError));
        Raise(nameof(FileName));
        Raise(nameof(Display));
    }

    private void Raise([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
