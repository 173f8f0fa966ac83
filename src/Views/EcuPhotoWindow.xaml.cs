using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using ElreRo.Desktop.Guard;
using ElreRo.Desktop.IntelSearch;

namespace ElreRo.Desktop.Views;

/// <summary>
/// The EcuPhoto reference picture, in its own window. It is dismissed with the
/// in-window Close button or Escape, which clears the image from memory.
/// </summary>
public partial class EcuPhotoWindow : Window
{
    public const uint WdaNone = 0x0;
    public const uint WdaMonitor = 0x1;
    /// <summary>
    /// Display-affinity values passed to SetWindowDisplayAffinity; WdaExcludeFromCapture needs a
    /// Windows version that supports it, else the call fails and Protect falls back to WdaMonitor.
    /// </summary>
    public const uint WdaExcludeFromCapture = 0x11;

    [DllImport("user32.dll", EntryPoint = "SetWindowDisplayAffinity", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

    [DllImport("user32.dll", EntryPoint = "GetWindowDisplayAffinity", SetLastError = true)]
    private static extern bool GetWindowDisplayAffinity(IntPtr hWnd, out uint pdwAffinity);

    public EcuPhotoWindow(EcuPhotoModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        InitializeComponent();

        Model = model;
        DataContext = model;
        Title = model.Title;

        // No context menu, right click, copy, cut, print or save on the picture.
        System.Windows.Controls.ContextMenuService.SetIsEnabled(this, false);
        PreviewMouseDown += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Right)
                e.Handled = true;
        };
        PreviewMouseUp += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Right)
                e.Handled = true;
        };
        foreach (var command in new[] { ApplicationCommands.Copy, ApplicationCommands.Cut,
                     ApplicationCommands.Print, ApplicationCommands.Save })
        {
            var binding = new CommandBinding(command);
            binding.PreviewCanExecute += Refuse;
            binding.PreviewExecuted += (_, e) => e.Handled = true;
            CommandBindings.Add(binding);
        }

        // Ask the operating system to keep the window out of screen captures, and
        // remember what it reports back. The handle is only valid once the native
        // window exists, so the call cannot be made in the constructor.
        SourceInitialized += (_, _) => Protection = Protect(new WindowInteropHelper(this).Handle);

        model.PropertyChanged += OnModelChanged;
        Closed += OnClosed;
        // Shows whatever bytes the model already holds; later arrivals come through
        // OnModelChanged.
        ShowImage();
    }

    public EcuPhotoModel Model { get; }

    /// <summary>
    /// How this window is kept out of captures: <see cref="CaptureProtection.ExcludeFromCapture"/>
    /// when Windows accepts the request, <see cref="CaptureProtection.Monitor"/> when it
    /// has to fall back — which blanks or blacks the window in a recording instead — and
    /// <see cref="CaptureProtection.None"/> when neither was accepted.
    /// </summary>
    public CaptureProtection Protection { get; private set; }

    /// <summary>
    /// The window's current display affinity, or <see cref="WdaNone"/> when it cannot
    /// be read.
    /// </summary>
    public uint CurrentAffinity()
    {
        var handle = new WindowInteropHelper(this).Handle;
        return handle != IntPtr.Zero && GetWindowDisplayAffinity(handle, out var affinity)
            ? affinity
            : WdaNone;
    }

    /// <summary>
    /// Decodes the picture from memory only. Returns null for anything that is not a
    /// decodable image, so an HTML error page can never be shown as a picture.
    /// </summary>
    public static BitmapSource? Decode(byte[] bytes)
    {
        // The byte check runs before decoding, so non-image content such as an error page never
        // reaches the decoder.
        if (!EcuPhotoModel.IsImage(bytes))
            return null;
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            var frame = BitmapFrame.Create(stream,
                BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.OnLoad);
            // Rejects empty frames and any side above 6000 pixels; for example a 6001 by 400
            // picture returns null.
            if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0
                || frame.PixelWidth > 6000 || frame.PixelHeight > 6000)
                return null;
            // Frozen, the bitmap is read-only and can be shared across threads.
            frame.Freeze();
            return frame;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void Refuse(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = false;
        e.Handled = true;
    }

    /// <summary>
    /// Asks Windows to keep this window out of screen captures. This is a request, not
    /// a guarantee: when <see cref="WdaExcludeFromCapture"/> is refused, the fallback is
    /// <see cref="WdaMonitor"/>, under which a capture comes out blank or black. If both
    /// are refused, the window is unprotected.
    /// </summary>
    private static CaptureProtection Protect(IntPtr handle)
    {
        // Before SourceInitialized the handle is zero and no affinity can be set.
        if (handle == IntPtr.Zero)
            return CaptureProtection.None;
        try
        {
            if (SetWindowDisplayAffinity(handle, WdaExcludeFromCapture))
                return CaptureProtection.ExcludeFromCapture;
            // Tried only when the exclusion request is refused.
            if (SetWindowDisplayAffinity(handle, WdaMonitor))
                return CaptureProtection.Monitor;
        }
        catch (Exception)
        {
            // No capture protection is still a window that opens.
        }
        return CaptureProtection.None;
    }

    // The image may arrive after the window is already showing, so the picture is
    // swapped in when the model's bytes change.
    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EcuPhotoModel.Bytes))
            ShowImage();
    }

    private void ShowImage()
    {
        if (!Model.HasImage)
        {
            PhotoImage.Source = null;
            return;
        }
        var image = Decode(Model.Bytes);
        if (image is null)
        {
            // Undecodable bytes are reported to the model rather than shown; the previous Source
            // is left as it is.
            Model.MarkUnreadable();
            return;
        }
        PhotoImage.Source = image;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }
        // Every key other than Escape goes on to the normal handling.
        base.OnKeyDown(e);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // The picture dies with the window: unsubscribed, the bitmap dropped and the
        // model released.
        Model.PropertyChanged -= OnModelChanged;
        PhotoImage.Source = null;
        Model.Release();
    }
}
