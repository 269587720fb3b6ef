using WelneLix.Core.Security;
using WelneLix.Core.Sites;

namespace WelneLix.Core.Protocols;

public enum AuthMethod
{
    Password,
    KeyFile,
    Agent,
    KeyFileAndPassword,
    AskPassword,
    Anonymous
}

/// <summary>
/// One implementation per protocol. A provider describes the protocol
/// (port, schemes, authentication methods, settings) and creates sessions.
/// </summary>
public interface IProtocolProvider
{
    string Id { get; }
    string DisplayName { get; }
    int DefaultPort { get; }
    IReadOnlyList<string> Schemes { get; }
    IReadOnlyList<AuthMethod> SupportedAuth { get; }

    /// <summary>Protocol-specific connection options (data mode, algorithms, …).</summary>
    IReadOnlyList<ProviderSetting> Settings { get; }

    IRemoteSession CreateSession(ConnectRequest request, ISessionCallbacks callbacks);
}

/// <summary>
/// Each value is a distinct bit, so a session can report several. Test them with &amp;.
/// </summary>
[Flags]
public enum ProtocolCapabilities
{
    None = 0,
    Permissions = 1 << 0,
    SetModifiedTime = 1 << 1,
    ResumeDownload = 1 << 2,
    ResumeUpload = 1 << 3,
    Rename = 1 << 4,
    Symlinks = 1 << 5,
    ServerSideCopy = 1 << 6
}

/// <summary>
/// Log filters with &lt;, so declaration order is severity order. Inserting a value shifts what
/// FileLevel keeps.
/// </summary>
public enum LogLevel
{
    Debug,
    Info,
    Command,
    Response,
    Warning,
    Error
}

/// <summary>
/// Protocol-neutral session operations. <see cref="Capabilities"/> tells which
/// optional operations the session supports.
/// </summary>
public interface IRemoteSession : IAsyncDisposable
{
    string ProtocolId { get; }
    bool IsConnected { get; }
    ProtocolCapabilities Capabilities { get; }

    Task ConnectAsync(CancellationToken ct);
    Task DisconnectAsync();

    Task<string> GetHomeDirectoryAsync(CancellationToken ct);
    /// <summary>
    /// RemoteOps skips "." and ".." entries, so implementations may return them.
    /// </summary>
    Task<IReadOnlyList<RemoteItem>> ListAsync(string path, CancellationToken ct);
    /// <summary>
    /// A null result means the path does not exist. EnsureDirectoryAsync stops walking up at the
    /// first non-null result.
    /// </summary>
    Task<RemoteItem?> StatAsync(string path, CancellationToken ct);

    Task<Stream> OpenReadAsync(string path, long offset, CancellationToken ct);
    Task<Stream> OpenWriteAsync(string path, long offset, CancellationToken ct);

    Task CreateDirectoryAsync(string path, CancellationToken ct);
    Task DeleteFileAsync(string path, CancellationToken ct);
    /// <summary>
    /// RemoteOps calls this only after removing the directory's contents.
    /// </summary>
    Task DeleteDirectoryAsync(string path, CancellationToken ct);
    Task RenameAsync(string from, string to, CancellationToken ct);

    /// <summary>Apply Unix permission bits (e.g. 0644).</summary>
    Task SetPermissionsAsync(string path, int mode, CancellationToken ct);

    Task SetModifiedTimeAsync(string path, DateTime utc, CancellationToken ct);
}

/// <summary>
/// Reject is declared first, so default(TrustDecision) rejects.
/// </summary>
public enum TrustDecision
{
    /// <summary>Host is not trusted; abort.</summary>
    Reject,

    /// <summary>Trust for this session only.</summary>
    AcceptOnce,

    /// <summary>Trust and store fingerprint.</summary>
    AcceptAndSave
}

/// <summary>Callbacks the host environment supplies to a protocol session.</summary>
public interface ISessionCallbacks
{
    /// <summary>Called when the server presents an unknown or changed host key.</summary>
    TrustDecision VerifyHostKey(HostKeyInfo key, KnownHostEntry? known);

    /// <summary>Certificate validation prompt.</summary>
    TrustDecision VerifyCertificate(CertificateInfo cert, KnownHostEntry? known);

    /// <summary>Interactive password/passphrase prompt when none is stored.</summary>
    string? PromptSecret(string title, string prompt);

    void Log(LogLevel level, string message);
}
