namespace ElreRo.Desktop.Guard;

/// <summary>Which display affinity <see cref="CaptureShield"/> managed to set on a window.</summary>
public enum CaptureProtection
{
    None,
    Monitor,
    ExcludeFromCapture,
}
