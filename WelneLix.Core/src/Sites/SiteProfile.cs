using System.Text.Json.Serialization;
using WelneLix.Core.Protocols;

namespace WelneLix.Core.Sites;

/// <summary>One saved (or quick-connect) site. Secrets are kept only in protected form.</summary>
public sealed class SiteProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Folder { get; set; } = "";
    public string Protocol { get; set; } = "sftp";
    public string Host { get; set; } = "";
    /// <summary>0 means the provider's default port.</summary>
    public int Port { get; set; }
    public string User { get; set; } = "";
    public AuthMethod Auth { get; set; } = AuthMethod.Password;
    public string? KeyFile { get; set; }
    public string? ProtectedPassword { get; set; }
    public string? ProtectedKeyPassphrase { get; set; }
    public FtpDataMode FtpDataMode { get; set; } = FtpDataMode.Passive;
    public string? RemoteDirectory { get; set; }
    public string? LocalDirectory { get; set; }
    public int TimeoutSeconds { get; set; } = 30;
    public int KeepAliveSeconds { get; set; } = 30;
    /// <summary>0 means the app's parallel-transfer setting.</summary>
    public int MaxConnections { get; set; }
    public string Encoding { get; set; } = "utf-8";
    public string Notes { get; set; } = "";
    /// <summary>Provider settings by key (see IProtocolProvider.Settings).</summary>
    public Dictionary<string, string> Extra { get; set; } = new();
    public DateTime? LastUsedUtc { get; set; }

    /// <summary>
    /// User and port appear only when set: "sftp://bob@host:2222", "ftp://host".
    /// </summary>
    [JsonIgnore]
    public string DisplayAddress =>
        $"{Protocol}://{(User.Length > 0 ? User + "@" : "")}{Host}{(Port > 0 ? ":" + Port : "")}";

    /// <summary>A deep copy: the Extra map is copied too, so edits to the clone stay there.</summary>
    public SiteProfile Clone()
    {
        var copy = (SiteProfile)MemberwiseClone();
        copy.Extra = new Dictionary<string, string>(Extra);
        return copy;
    }

    public int EffectivePort(IProtocolProvider provider) => Port > 0 ? Port : provider.DefaultPort;
}
