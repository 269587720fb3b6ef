using FluentFTP;
using WelneLix.Core.Protocols;

namespace WelneLix.Protocols.Ftp;

/// <summary>
/// The FTP family: the three providers differ only in id, port, scheme and how TLS starts.
/// </summary>
public abstract class FtpProviderBase(string id, string displayName, int defaultPort, FtpEncryptionMode encryption) : IProtocolProvider
{
    public string Id => id;
    public string DisplayName => displayName;
    public int DefaultPort => defaultPort;
    /// <summary>The scheme is the id: ftp://, ftpes://, ftps://.</summary>
    public IReadOnlyList<string> Schemes { get; } = [id];
    public IReadOnlyList<AuthMethod> SupportedAuth { get; } = [AuthMethod.Password, AuthMethod.AskPassword, AuthMethod.Anonymous];
    public IReadOnlyList<ProviderSetting> Settings { get; } = [];

    public IRemoteSession CreateSession(ConnectRequest request, ISessionCallbacks callbacks) =>
        new FtpSession(this, encryption, request, callbacks);
}

/// <summary>Plain FTP: nothing is encrypted, the password included.</summary>
public sealed class FtpProvider() : FtpProviderBase("ftp", "FTP", 21, FtpEncryptionMode.None);

/// <summary>FTP that switches to TLS with AUTH TLS before logging in.</summary>
public sealed class FtpesProvider() : FtpProviderBase("ftpes", "FTPES (explicit TLS)", 21, FtpEncryptionMode.Explicit);

/// <summary>FTP inside TLS from the first byte, on its own port.</summary>
public sealed class FtpsImplicitProvider() : FtpProviderBase("ftps", "FTPS (implicit TLS)", 990, FtpEncryptionMode.Implicit);
