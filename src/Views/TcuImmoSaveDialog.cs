/*
 * Saves TCU / IMMO results to disk through the Windows save-file dialog. SaveJson and SaveEeprom
 * each pass a file name, extension, filter and write callback to ShowAndWrite. ShowAndWrite shows
 * the dialog modal over the owner's window when one is found, and runs the callback only after the
 * operator accepts. WriteText and WriteBinary do the actual writes and turn common file-system
 * exceptions into a Failed outcome with a trace warning, so a failed save reports back instead of
 * throwing. Cancelling yields Cancelled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using ElreRo.Desktop.Services;
using ElreRo.Desktop.TcuImmo;

namespace ElreRo.Desktop.Views
{
    /// <summary>
    /// The real TCU / IMMO save target over Windows' own save-file dialog.
    /// Writes go straight to the operator-chosen path.
    /// </summary>
    public sealed class TcuImmoSaveDialog : ITcuImmoSaveTarget
    {
        /// <summary>
        /// Filters use the dialog's description|pattern form, and each save offers a single file
        /// type.
        /// </summary>
        public const string JsonFilter = "JSON file (*.json)|*.json";
        public const string EepromFilter = "Binary file (*.bin)|*.bin";

        private readonly FrameworkElement _owner;

        /// <summary>The dialog borrows the owner's window so it comes up modal over it; with no window it is shown unowned.</summary>
        public TcuImmoSaveDialog(FrameworkElement owner)
        {
            ArgumentNullException.ThrowIfNull(owner);
            _owner = owner;
        }

        public TcuImmoSaveOutcome SaveJson(TcuImmoExport.TcuImmoResultFile file)
        {
            ArgumentNullException.ThrowIfNull(file);
            return ShowAndWrite(file.FileName, ".json", JsonFilter, path => WriteText(path, file.Json));
        }

        public TcuImmoSaveOutcome SaveEeprom(string fileName, TcuImmoEepromFile file)
        {
            ArgumentNullException.ThrowIfNull(fileName);
            ArgumentNullException.ThrowIfNull(file);
            return ShowAndWrite(fileName, ".bin", EepromFilter, path => WriteBinary(path, file));
        }

        /// <summary>
        /// The callback receives the chosen path. OverwritePrompt asks before replacing an existing
        /// file, and AddExtension appends defaultExt when the operator types a name without one.
        /// </summary>
        private TcuImmoSaveOutcome ShowAndWrite(string fileName, string defaultExt, string filter, Func<string, TcuImmoSaveOutcome> write)
        {
            var dialog = new SaveFileDialog
            {
                FileName = fileName,
                DefaultExt = defaultExt,
                AddExtension = true,
                Filter = filter,
                OverwritePrompt = true,
            };
            var owner = Window.GetWindow(_owner);
            // ShowDialog returns bool?, and anything other than true (closed or cancelled) counts
            // as Cancelled, so the write never runs.
            var accepted = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            if (accepted != true) return TcuImmoSaveOutcome.Cancelled;
            return write(dialog.FileName);
        }

        /// <summary>Writes the JSON as UTF-8 without a BOM.</summary>
        public static TcuImmoSaveOutcome WriteText(string path, string json)
        {
            ArgumentNullException.ThrowIfNull(path);
            ArgumentNullException.ThrowIfNull(json);
            try
            {
                File.WriteAllText(path, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                return TcuImmoSaveOutcome.Saved;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
            {
                // Only the exception's type name is logged, not its message or the path.
                Trace.TraceWarning("TCU IMMO result file could not be saved: {0}", ex.GetType().Name);
                return TcuImmoSaveOutcome.Failed;
            }
        }

        public static TcuImmoSaveOutcome WriteBinary(string path, TcuImmoEepromFile file)
        {
            ArgumentNullException.ThrowIfNull(path);
            ArgumentNullException.ThrowIfNull(file);
            try
            {
                // WriteAllBytes creates or overwrites the file with the full contents of
                // file.ToArray().
                File.WriteAllBytes(path, file.ToArray());
                return TcuImmoSaveOutcome.Saved;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
            {
                Trace.TraceWarning("TCU IMMO modified EEPROM could not be saved: {0}", ex.GetType().Name);
                return TcuImmoSaveOutcome.Failed;
            }
        }
    }
}
