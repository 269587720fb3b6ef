using System.Text.Json;

namespace WelneLix.Core.Security;

/// <summary>A trusted SSH host key ("ssh") or TLS certificate ("tls").</summary>
public sealed class KnownHostEntry
{
    public string Kind { get; set; } = "ssh";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    /// <summary>"ssh-ed25519", "ssh-rsa", … or "x509" for certificates.</summary>
    public string KeyType { get; set; } = "";
    /// <summary>"SHA256:…" for SSH keys, hex SHA-256 for certificates.</summary>
    public string Fingerprint { get; set; } = "";
    public DateTime AddedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Trusted host keys and certificates, one entry per (kind, host, port), kept as JSON.
/// Sessions connect in parallel, so every member takes the lock.
/// </summary>
public sealed class KnownHostsStore
{
    private readonly string _path;
    private readonly object _gate = new();
    private readonly List<KnownHostEntry> _entries;

    public KnownHostsStore(string? path = null)
    {
        _path = path ?? AppPaths.KnownHostsFile;
        _entries = File.Exists(_path)
            ? JsonSerializer.Deserialize<List<KnownHostEntry>>(File.ReadAllText(_path), JsonOpts.Default) ?? new()
            : new();
    }

    public IReadOnlyList<KnownHostEntry> Entries
    {
        get { lock (_gate) return _entries.ToList(); }
    }

    public HostKeyStatus Check(string kind, string host, int port, string keyType, string fingerprint)
    {
        var known = Find(kind, host, port);
        if (known is null) return HostKeyStatus.Unknown;
        return known.KeyType == keyType && known.Fingerprint == fingerprint ? HostKeyStatus.Match : HostKeyStatus.Changed;
    }

    /// <summary>The host name is compared ignoring case, the kind and port exactly.</summary>
    public KnownHostEntry? Find(string kind, string host, int port)
    {
        lock (_gate)
            return _entries.FirstOrDefault(e => e.Kind == kind && e.Port == port
                                                && string.Equals(e.Host, host, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Stores the entry, replacing the one for the same kind, host and port.</summary>
    public void Trust(KnownHostEntry entry)
    {
        lock (_gate)
        {
            _entries.RemoveAll(e => e.Kind == entry.Kind && e.Port == entry.Port
                                    && string.Equals(e.Host, entry.Host, StringComparison.OrdinalIgnoreCase));
            _entries.Add(entry);
            Save();
        }
    }

    public void Remove(KnownHostEntry entry)
    {
        lock (_gate)
        {
            _entries.Remove(entry);
            Save();
        }
    }

    private void Save() => AppPaths.AtomicWrite(_path, JsonSerializer.Serialize(_entries, JsonOpts.Default));
}
