using System;
using System.Threading;
using System.Threading.Tasks;

namespace ElreRo.Desktop.IntelSearch;

/// <summary>Where an ECU photo stands.</summary>
public enum EcuPhotoState
{
    Loading,
    Shown,
    Locked,
    SignInRequired,
    Unavailable,
}

/// <summary>Reads an ECU photo's bytes by its identifier.</summary>
public interface IEcuPhotoSource
{
    Task<EcuPhotoReply> GetAsync(string photoId, CancellationToken cancellationToken);
}

/// <summary>One photo answer: a state, and the image bytes when it is shown.</summary>
public sealed class EcuPhotoReply
{
    private EcuPhotoReply(EcuPhotoState state, byte[]? bytes = null)
    {
        State = state;
        Bytes = bytes ?? Array.Empty<byte>();
    }

    public EcuPhotoState State { get; }

    public byte[] Bytes { get; }

    public static EcuPhotoReply Shown(byte[] bytes) => new(EcuPhotoState.Shown, bytes);

    public static EcuPhotoReply Locked() => new(EcuPhotoState.Locked);

    public static EcuPhotoReply SignInRequired() => new(EcuPhotoState.SignInRequired);

    public static EcuPhotoReply Unavailable() => new(EcuPhotoState.Unavailable);
}

/// <summary>The form of a database-generated photo identifier.</summary>
public static class EcuPhotoId
{
    public const int MaxLength = 64;

    /// <summary>1 to 64 ASCII letters, digits, '-' or '_'.</summary>
    public static bool IsValid(string? id)
    {
        if (string.IsNullOrEmpty(id) || id.Length > MaxLength) return false;
        foreach (var c in id)
        {
            if (!(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_')) return false;
        }
        return true;
    }
}

/// <summary>A source with no photos, for a page built without one.</summary>
public sealed class NoEcuPhotoSource : IEcuPhotoSource
{
    public static NoEcuPhotoSource Instance { get; } = new();

    public Task<EcuPhotoReply> GetAsync(string photoId, CancellationToken cancellationToken)
        => Task.FromResult(EcuPhotoReply.Unavailable());
}

/// <summary>One ECU photo as its window shows it: loaded once, dropped with the window.</summary>
public sealed class EcuPhotoModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly IEcuPhotoSource _source;
    private readonly string _photoId;
    private readonly CancellationTokenSource _stop = new();
    private EcuPhotoState _state = EcuPhotoState.Loading;
    private byte[] _bytes = Array.Empty<byte>();

    public EcuPhotoModel(IEcuPhotoSource source, string photoId, string title)
    {
        ArgumentNullException.ThrowIfNull(source);
        _source = source;
        _photoId = photoId ?? "";
        var shown = IntelSearchInput.CleanForDisplay(title, 120);
        Title = shown.Length == 0 ? IntelSearchTexts.PhotoTitle : IntelSearchTexts.PhotoTitle + " · " + shown;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public string Title { get; }

    public EcuPhotoState State => _state;

    /// <summary>The caption under the photo box for the current state.</summary>
    public string Message => IntelSearchTexts.PhotoMessage(_state);

    /// <summary>The image bytes; empty until a photo is shown.</summary>
    public byte[] Bytes => _bytes;

    public bool HasImage => _bytes.Length > 0;

    /// <summary>Reads the photo once; a released model ignores the answer.</summary>
    public async Task LoadAsync()
    {
        EcuPhotoReply reply;
        try
        {
            reply = await _source.GetAsync(_photoId, _stop.Token);
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
            return;
        }
        catch (Exception)
        {
            reply = EcuPhotoReply.Unavailable();
        }
        if (_stop.IsCancellationRequested) return;
        Set(reply.State, reply.State == EcuPhotoState.Shown ? reply.Bytes : Array.Empty<byte>());
    }

    /// <summary>The bytes could not be decoded: nothing is shown and the caption says so.</summary>
    public void MarkUnreadable() => Set(EcuPhotoState.Unavailable, Array.Empty<byte>());

    /// <summary>Stops a running load and drops the image.</summary>
    public void Release()
    {
        _stop.Cancel();
        _bytes = Array.Empty<byte>();
    }

    /// <summary>True for bytes that begin with a JPEG or PNG signature.</summary>
    public static bool IsImage(byte[]? bytes)
    {
        if (bytes is null) return false;
        ReadOnlySpan<byte> jpeg = [0xFF, 0xD8, 0xFF];
        ReadOnlySpan<byte> png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        return bytes.AsSpan().StartsWith(jpeg) || bytes.AsSpan().StartsWith(png);
    }

    private void Set(EcuPhotoState state, byte[] bytes)
    {
        _state = state;
        _bytes = bytes;
        Raise(nameof(State));
        Raise(nameof(Message));
        Raise(nameof(Bytes));
        Raise(nameof(HasImage));
    }

    private void Raise(string name)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
