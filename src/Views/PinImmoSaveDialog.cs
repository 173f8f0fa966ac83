using System.Diagnostics;
using System.IO;
using System.Windows;
using ElreRo.Desktop.PinImmo;
using Microsoft.Win32;

namespace ElreRo.Desktop.Views;

/// <summary>
/// The PIN/IMMO page's explicit-save UI: the ONLY way the result file leaves the PC. It asks for a path and writes the bytes there — it never
/// decides what the file contains.
/// </summary>
/// <remarks>
/// All dialog state lives HERE, not in <see cref="PinImmoModel"/>, so the model never constructs a dialog.
/// </remarks>
public sealed class PinImmoSaveDialog : IPinImmoSaveTarget
{
    /// <summary>The dialog offers JSON files only.</summary>
    public const string Filter = "JSON file (*.json)|*.json";

    private readonly FrameworkElement _owner;

    /// <summary>Creates the dialog for <paramref name="owner"/>, whose window is the modal parent.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="owner"/> is null.</exception>
    public PinImmoSaveDialog(FrameworkElement owner)
    {
        // Only the element is kept; its window is looked up at each Save, when it may be attached
        // to one.
        ArgumentNullException.ThrowIfNull(owner);
        _owner = owner;
    }

    /// <summary>Offers the save dialog pre-filled with <paramref name="file"/>, then writes the bytes ONLY on an explicit confirmation.</summary>
    /// <inheritdoc cref="IPinImmoSaveTarget.Save"/>
    public PinImmoSaveOutcome Save(PinImmoExportFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // OverwritePrompt asks before replacing an existing file; AddExtension appends .json when
        // the user types a name without it.
        var dialog = new SaveFileDialog
        {
            FileName = file.FileName,
            DefaultExt = ".json",
            AddExtension = true,
            Filter = Filter,
            OverwritePrompt = true,
        };

        var window = Window.GetWindow(_owner);
        // ShowDialog returns bool?; only true counts as confirmation, so false and null both
        // become Cancelled.
        var confirmed = window is null ? dialog.ShowDialog() : dialog.ShowDialog(window);
        return confirmed == true ? Write(dialog.FileName, file) : PinImmoSaveOutcome.Cancelled;
    }

    /// <summary>
    /// The write itself, exposed so it can be exercised without a dialog.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="path"/> or <paramref name="file"/> is null.</exception>
    public static PinImmoSaveOutcome Write(string path, PinImmoExportFile file)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(file);
        try
        {
            // The whole file is written in one call, replacing any existing file at the path.
            File.WriteAllBytes(path, file.ToArray());
            return PinImmoSaveOutcome.Saved;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or System.Security.SecurityException)
        {
            // Only the exception type is traced, not the path or the message.
            Trace.TraceWarning("PIN / IMMO result file could not be saved: {0}", exception.GetType().Name);
            return PinImmoSaveOutcome.Failed;
        }
    }
}
