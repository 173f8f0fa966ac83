namespace ElreRo.Desktop.TcuImmo;

/// <summary>A status line and its tone.</summary>
public sealed record TcuImmoStatusLine(string Message, TcuImmoTone Tone)
{
    /// <summary>
    /// A blank message with the pending tone.
    /// </summary>
    public static readonly TcuImmoStatusLine Empty = new("", TcuImmoTone.Pending);
}
