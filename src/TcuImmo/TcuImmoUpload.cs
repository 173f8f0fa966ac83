/*
 * Describes what a start request carries. An upload names a local file by role, path and length,
 * and a form part holds either text or one upload. TcuImmoStartRequest bundles validated keys,
 * service settings, the parts and an optional retry ticket. Uploads are created only by TryCreate,
 * and nothing here opens or reads the file.
 */
using System.Text.RegularExpressions;

namespace ElreRo.Desktop.TcuImmo;

public sealed class TcuImmoUpload
{
    private static readonly Regex RolePattern = new("^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant);

    private TcuImmoUpload(string role, string path, long length)
    {
        Role = role;
        Path = path;
        Length = length;
    }

    public string Role { get; }

    public string Path { get; }

    public long Length { get; }

    /// <summary>
    /// The name is taken from Path; a path that GetFileName rejects with ArgumentException gives an
    /// empty string.
    /// </summary>
    public string Name
    {
        get
        {
            try { return System.IO.Path.GetFileName(Path); }
            catch (ArgumentException) { return string.Empty; }
        }
    }

    public static TcuImmoUpload? TryCreate(string role, string path, long length)
    {
        // Role must be 1 to 64 letters, digits, underscores or hyphens, path must not be blank,
        // and length must be non-negative, so zero-length files pass.
        return role is not null && RolePattern.IsMatch(role) && !string.IsNullOrWhiteSpace(path) && length >= 0
            ? new TcuImmoUpload(role, path, length)
            : null;
    }

    public override string ToString() => "TcuImmoUpload(" + Role + ")";
}

public sealed class TcuImmoFormPart
{
    private TcuImmoFormPart(string name, string? value, TcuImmoUpload? file)
    {
        Name = name;
        Value = value;
        File = file;
    }

    public string Name { get; }

    public string? Value { get; }

    public TcuImmoUpload? File { get; }

    public static TcuImmoFormPart Text(string name, string value)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(value);
        return new TcuImmoFormPart(name, value, null);
    }

    public static TcuImmoFormPart Of(TcuImmoUpload file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // A file part uses the upload's role as its form name and leaves Value null.
        return new TcuImmoFormPart(file.Role, null, file);
    }

    public override string ToString() => "TcuImmoFormPart(" + Name + ")";
}

public sealed class TcuImmoStartRequest
{
    public TcuImmoStartRequest(TcuImmoKeys keys, string tcuService, string target, string memory, string serviceType, IReadOnlyList<TcuImmoFormPart> parts, TcuImmoRetryTicket? retryTicket = null)
    {
        Keys = keys ?? throw new ArgumentNullException(nameof(keys));
        TcuService = tcuService ?? throw new ArgumentNullException(nameof(tcuService));
        // Target, memory and service type default to empty strings, whereas a null keys, service
        // or parts argument throws ArgumentNullException.
        Target = target ?? string.Empty;
        Memory = memory ?? string.Empty;
        ServiceType = serviceType ?? string.Empty;
        Parts = parts ?? throw new ArgumentNullException(nameof(parts));
        RetryTicket = retryTicket;
    }

    public TcuImmoKeys Keys { get; }

    public string TcuService { get; }

    public string Target { get; }

    public string Memory { get; }

    public string ServiceType { get; }

    public IReadOnlyList<TcuImmoFormPart> Parts { get; }

    public TcuImmoRetryTicket? RetryTicket { get; }

    /// <summary>
    /// Evaluated again on each enumeration, yielding the uploads of file parts in part order.
    /// </summary>
    public IEnumerable<TcuImmoUpload> Files => Parts.Where(p => p.File is not null).Select(p => p.File!);

    public override string ToString() => "TcuImmoStartRequest";
}
