/*
 * Provides a remote file session over SFTP using SSH.NET. ConnectAsync builds authentication
 * methods from the site's configured mode, asks the callbacks about unknown or changed host keys
 * during the handshake, and stores the client only once it has connected. Every later operation
 * goes through C, and most map one session call onto one SftpClient call. A symlink is described
 * as the link itself, carrying its target's folder flag and size; since SSH.NET resolves paths
 * first, the link's own entry is read from its parent's listing. Loaded keys and the agent stay
 * open until DisposeAsync releases them after the client.
 */
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using WelneLix.Core.Protocols;
using WelneLix.Core.Security;
using WelneLix.Core.Sites;
namespace WelneLix.Protocols.Sftp;
/// <summary>SFTP session via SSH.NET.</summary>
public sealed class SftpSession : IRemoteSession
{
    private readonly SftpProvider _provider; private readonly ConnectRequest _req; private readonly ISessionCallbacks _cb;
    /// <summary>
    /// _agent must stay open after authentication is set up, because the agent key sources sign
    /// through it. _keys holds loaded private keys so that DisposeAsync can release them.
    /// </summary>
    private SftpClient? _client; private AgentClient? _agent; private List<IDisposable> _keys = new();
    public SftpSession(SftpProvider provider, ConnectRequest request, ISessionCallbacks callbacks)
    { _provider = provider; _req = request; _cb = callbacks; }
    public string ProtocolId => "sftp";
    public bool IsConnected => _client?.IsConnected ?? false;
    public ProtocolCapabilities Capabilities => ProtocolCapabilities.ResumeDownload | ProtocolCapabilities.ResumeUpload | ProtocolCapabilities.SetModifiedTime | ProtocolCapabilities.Permissions | ProtocolCapabilities.Symlinks | ProtocolCapabilities.Rename;
    /// <summary>
    /// This throws when the session never connected, has been disposed (null client), or the
    /// connection has dropped, so a stale session fails fast.
    /// </summary>
    private SftpClient C => _client is { IsConnected: true } c ? c : throw new SshConnectionException("Not connected");
    // --- connect -------------------------------------------------------------
    public async Task ConnectAsync(CancellationToken ct)
    {
        var site = _req.Site;
        var port = site.EffectivePort(_provider);
        var auth = BuildAuthMethods(site.User);
        // The list comes back empty for an auth mode the switch does not handle, or when a
        // password prompt returns null.
        if (auth.Count == 0) throw new SshAuthenticationException("No authentication method available (no password, key or agent keys).");
        // The connect timeout is never below 5 seconds; for example, TimeoutSeconds 2 gives 5.
        var info = new ConnectionInfo(site.Host, port, site.User, auth.ToArray())
        {
            Timeout = TimeSpan.FromSeconds(Math.Max(5, site.TimeoutSeconds)),
            Encoding = System.Text.Encoding.GetEncoding(string.IsNullOrWhiteSpace(site.Encoding) ? "utf-8" : site.Encoding),
        };
        // A keep-alive of -1 ms turns keep-alive off. The operation timeout is twice the site
        // timeout with a floor of 30 seconds, so 20 gives 40 and 10 gives 30.
        var client = new SftpClient(info)
        {
            KeepAliveInterval = site.KeepAliveSeconds > 0 ? TimeSpan.FromSeconds(site.KeepAliveSeconds) : TimeSpan.FromMilliseconds(-1),
            OperationTimeout = TimeSpan.FromSeconds(Math.Max(30, site.TimeoutSeconds * 2)),
        };
        // An Extra value of "256" gives 262144 bytes. Values that are unparsable or outside 8 to
        // 1024 KiB fall back to 64 KiB.
        if (site.Extra.TryGetValue("bufferKiB", out var bufStr) && uint.TryParse(bufStr, out var bufKiB) && bufKiB is >= 8 and <= 1024)
            client.BufferSize = bufKiB * 1024;
        else
            client.BufferSize = 64 * 1024;
        // The handler runs during the handshake, and setting CanTrust to false makes the connect
        // fail.
        client.HostKeyReceived += (_, e) => { e.CanTrust = VerifyHostKey(site.Host, port, e); };
        client.ErrorOccurred   += (_, e) => _cb.Log(LogLevel.Error, "SSH error: " + e.Exception.Message);
        _cb.Log(LogLevel.Info, $"Connecting to {site.Host}:{port} as {site.User} (SFTP)...");
        // On failure the new client is disposed and _client is left as it was, so nothing
        // half-connected is kept.
        try { await client.ConnectAsync(ct).ConfigureAwait(false); }
        catch { client.Dispose(); throw; }
        _client = client;
        _cb.Log(LogLevel.Info, $"Connected: {client.ConnectionInfo.ServerVersion}, cipher {client.ConnectionInfo.CurrentServerEncryption}, " +
                               $"kex {client.ConnectionInfo.CurrentKeyExchangeAlgorithm}, SFTP v{client.ProtocolVersion}");
    }

    private bool VerifyHostKey(string host, int port, HostKeyEventArgs e)
    {
        var info = new HostKeyInfo(host, port, e.HostKeyName, "SHA256:" + e.FingerPrintSHA256, e.FingerPrintMD5, e.KeyLength);
        var check = _req.KnownHosts.Check("ssh", host, port, info.KeyType, info.FingerprintSha256);
        // A stored match trusts silently. A mismatch also fetches the stored entry so the user
        // sees both fingerprints. Only AcceptAndSave is persisted, so any other accepting decision
        // trusts this connection alone.
        if (check == HostKeyStatus.Match) { _cb.Log(LogLevel.Debug, $"Host key {info.KeyType} {info.FingerprintSha256} matches the stored key."); return true; }
        // An unknown host passes a null stored entry to the callback, which the user can tell
        // apart from a changed key.
        var stored = check == HostKeyStatus.Changed ? _req.KnownHosts.Find("ssh", host, port) : null;
        if (check == HostKeyStatus.Changed) _cb.Log(LogLevel.Warning, $"HOST KEY CHANGED for {host}:{port}! Stored {stored?.Fingerprint}, server sent {info.FingerprintSha256}.");
        var decision = _cb.VerifyHostKey(info, stored);
        if (decision == TrustDecision.AcceptAndSave)
            _req.KnownHosts.Trust(new KnownHostEntry { Kind = "ssh", Host = host, Port = port, KeyType = info.KeyType, Fingerprint = info.FingerprintSha256 });
        if (decision == TrustDecision.Reject) _cb.Log(LogLevel.Error, "Host key rejected by the user.");
        // Any decision other than Reject, including a one-time accept, lets the connection go
        // ahead.
        return decision != TrustDecision.Reject;
    }

    private List<AuthenticationMethod> BuildAuthMethods(string user)
    {
        var site = _req.Site;
        var list = new List<AuthenticationMethod>();
        var password = _req.Password;
        // The order of methods in the list is the order in which they are offered to the server.
        switch (site.Auth)
        {
            case AuthMethod.Password:
            case AuthMethod.AskPassword: AddPassword(); break;
            case AuthMethod.KeyFile: AddKey(); break;
            // The key, when one is set, is added first, so it is offered before the password.
            case AuthMethod.KeyFileAndPassword: if (!string.IsNullOrWhiteSpace(site.KeyFile)) AddKey(); AddPassword(); break;
            case AuthMethod.Agent: {
                // When no agent can be opened, the reason is included in the exception.
                _agent = AgentClient.TryOpen(out var why) ?? throw new SshAuthenticationException("No SSH agent found: " + why);
                var ids = _agent.RequestIdentities();
                _cb.Log(LogLevel.Info, $"SSH agent ({_agent.Kind}) offers {ids.Count} key(s).");
                if (ids.Count == 0) throw new SshAuthenticationException("The SSH agent has no keys loaded.");
                // All agent identities are bundled into one key method, so the server can try each
                // of them.
                list.Add(new PrivateKeyAuthenticationMethod(user, ids.Select(i => (IPrivateKeySource)new AgentKeySource(_agent, i)).ToArray()));
                break; }
            case AuthMethod.Anonymous:
                list.Add(new NoneAuthenticationMethod(user)); break;
        }
        return list;

        void AddPassword()
        {
            // AskPassword always prompts, even when a password is stored. Password and
            // KeyFileAndPassword prompt only when none was supplied. A null reply adds no password
            // methods.
            if (site.Auth == AuthMethod.AskPassword || (password == null && (site.Auth == AuthMethod.Password || site.Auth == AuthMethod.KeyFileAndPassword)))
                password = _cb.PromptSecret("Password for " + user + "@" + site.Host, "Password:");
            if (password != null)
            {
                list.Add(new PasswordAuthenticationMethod(user, password));
                // Keyboard-interactive is added after plain password for servers that offer only
                // that. Any prompt containing "assword" in either case gets the same password;
                // other prompts go to the user, and a cancelled prompt is answered with an empty
                // string.
                var kb = new KeyboardInteractiveAuthenticationMethod(user);
                kb.AuthenticationPrompt += (_, e) => { foreach (var p in e.Prompts) p.Response = p.Request.Contains("assword", StringComparison.OrdinalIgnoreCase)
                                                                                                    ? password! : _cb.PromptSecret(site.Host + ": " + e.Instruction, p.Request) ?? ""; };
                list.Add(kb);
            }
        }
        void AddKey()
        {
            if (string.IsNullOrWhiteSpace(site.KeyFile)) throw new SshAuthenticationException("No private key file configured.");
            // A prompt delegate is passed along so that the user can be asked for a passphrase
            // when the request supplies none.
            var pk = KeyLoader.Load(site.KeyFile, _req.KeyPassphrase, () => _cb.PromptSecret("Key passphrase", "Passphrase for " + Path.GetFileName(site.KeyFile) + ":"));
            _keys.Add(pk);
            list.Add(new PrivateKeyAuthenticationMethod(user, pk));
        }
    }

    public Task DisconnectAsync()
    {
        // Disconnect does not dispose anything; the client, keys and agent are released only in
        // DisposeAsync.
        _client?.Disconnect();
        return Task.CompletedTask;
    }

    // --- operations -----------------------------------------------------------
    public Task<string> GetHomeDirectoryAsync(CancellationToken ct) => Task.FromResult(C.WorkingDirectory);

    public async Task<IReadOnlyList<RemoteItem>> ListAsync(string path, CancellationToken ct)
    {
        var list = new List<RemoteItem>();
        await foreach (var f in C.ListDirectoryAsync(path, ct).ConfigureAwait(false))
        {
            // The dot entries are skipped so that callers see only real children.
            if (f.Name is "." or "..") continue;
            // Entries are converted one at a time, and each symlink costs an extra attribute
            // request.
            list.Add(await ToItemAsync(f, ct).ConfigureAwait(false));
        }
        return list;
    }

    private async Task<RemoteItem> ToItemAsync(ISftpFile f, CancellationToken ct)
    {
        var isDir = f.IsDirectory; long size = f.Length;
        if (f.IsSymbolicLink)
        {
            // GetAttributesAsync follows the link, so the target's folder flag and size replace
            // the link's own. A dangling link keeps the link's values.
            try { var st = await C.GetAttributesAsync(f.FullName, ct).ConfigureAwait(false); isDir = st.IsDirectory; size = st.Size; }
            catch (SshException) { /* dangling link */ }
        }
        return new RemoteItem
        {
            Name = f.Name,
            FullPath = f.FullName,
            IsDirectory = isDir,
            IsSymlink = f.IsSymbolicLink,
            Size = isDir ? 0 : size,
            ModifiedUtc = f.LastWriteTimeUtc,
            Mode = ModeOf(f.Attributes),
            Owner = f.UserId.ToString(),
            Group = f.GroupId.ToString(),
        };
    }

    /// <summary>
    /// Packs the attribute flags into Unix mode bits: owner bits shifted by 6, group bits by 3, and
    /// setuid, setgid and sticky as 0x800, 0x400 and 0x200. For example, rwxr-xr-x gives 493, which
    /// is octal 755.
    /// </summary>
    internal static int ModeOf(SftpFileAttributes a)
    {
        int m = 0;
        if (a.OwnerCanRead) m |= 4 << 6; if (a.OwnerCanWrite) m |= 2 << 6; if (a.OwnerCanExecute) m |= 1 << 6;
        if (a.GroupCanRead) m |= 4 << 3; if (a.GroupCanWrite) m |= 2 << 3; if (a.GroupCanExecute) m |= 1 << 3;
        if (a.OthersCanRead) m |= 4;     if (a.OthersCanWrite) m |= 2;     if (a.OthersCanExecute) m |= 1;
        if (a.IsUIDBitSet) m |= 0x800;  if (a.IsGroupIDBitSet) m |= 0x400;  if (a.IsStickyBitSet) m |= 0x200;
        return m;
    }

    public async Task<RemoteItem?> StatAsync(string path, CancellationToken ct)
    {
        // A link is described as ListAsync describes it: itself, with its target's folder flag and size.
        try
        {
            // GetAsync follows a link, so EntryAtAsync swaps in the link's own entry. A missing
            // path surfaces as SftpPathNotFoundException and is mapped to null.
            var resolved = await C.GetAsync(path, ct).ConfigureAwait(false);
            return await ToItemAsync((await EntryAtAsync(path, resolved, ct).ConfigureAwait(false))!, ct).ConfigureAwait(false);
        }
        catch (SftpPathNotFoundException) { return null; }
    }

    public async Task<Stream> OpenReadAsync(string path, long offset, CancellationToken ct)
    {
        var fs = await C.OpenAsync(path, FileMode.Open, FileAccess.Read, ct).ConfigureAwait(false);
        // A positive offset resumes a download from that byte.
        if (offset > 0) fs.Seek(offset, SeekOrigin.Begin);
        return fs;
    }

    public async Task<Stream> OpenWriteAsync(string path, long offset, CancellationToken ct)
    {
        // Offset 0 or below truncates through FileMode.Create. A positive offset opens the file
        // without truncating and seeks, so the upload continues from that byte.
        if (offset <= 0) return await C.OpenAsync(path, FileMode.Create, FileAccess.Write, ct).ConfigureAwait(false);
        var fs = await C.OpenAsync(path, FileMode.OpenOrCreate, FileAccess.Write, ct).ConfigureAwait(false);
        fs.Seek(offset, SeekOrigin.Begin);
        return fs;
    }

    public Task CreateDirectoryAsync(string path, CancellationToken ct) => C.CreateDirectoryAsync(path, ct);
    public async Task DeleteFileAsync(string path, CancellationToken ct)
    {
        ISftpFile? file = null;
        // A dangling link makes GetAsync fail; file stays null, and the parent listing is then
        // searched for the link itself.
        try { file = await C.GetAsync(path, ct).ConfigureAwait(false); }
        catch (SftpPathNotFoundException) { }
        file = await EntryAtAsync(path, file, ct).ConfigureAwait(false);
        // Deleting through the entry removes the link rather than its target. If no entry was
        // found, a plain delete by path is tried.
        await (file?.DeleteAsync(ct) ?? C.DeleteFileAsync(path, ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// The entry at the path itself. SSH.NET resolves a path before it asks, which follows a link to
    /// its target (and finds nothing behind a dangling one). Where the resolved path differs, the
    /// entry is taken from its parent's listing, whose path is the link itself.
    /// </summary>
    private async Task<ISftpFile?> EntryAtAsync(string path, ISftpFile? resolved, CancellationToken ct)
    {
        // The comparison is an exact string match, so a path spelled differently from the resolved
        // name also takes the listing route.
        if (resolved?.FullName == path) return resolved;
        await foreach (var f in C.ListDirectoryAsync(RemotePath.Parent(path), ct).ConfigureAwait(false))
            if (f.Name == RemotePath.GetName(path)) return f;
        // When the name is absent from the listing, the resolved entry, possibly null, is returned
        // unchanged.
        return resolved;
    }

    public Task DeleteDirectoryAsync(string path, CancellationToken ct) => C.DeleteDirectoryAsync(path, ct);
    public Task RenameAsync(string from, string to, CancellationToken ct) => C.RenameFileAsync(from, to, ct);
    public Task SetPermissionsAsync(string path, int mode, CancellationToken ct)
        => Task.Run(() => C.ChangePermissions(path, Convert.ToInt16(Convert.ToString(mode & 0xFFF, 8))), ct);
    public Task SetModifiedTimeAsync(string path, DateTime utc, CancellationToken ct)
        => Task.Run(() => { var a = C.GetAttributes(path); a.LastWriteTimeUtc = utc; a.LastAccessTimeUtc = utc; C.SetAttributes(path, a); }, ct);

    public ValueTask DisposeAsync()
    {
        // A failed disconnect is ignored so that disposal of the client, keys and agent still
        // runs.
        try { _client?.Disconnect(); } catch { }
        _client?.Dispose(); _client = null;
        foreach (var k in _keys) k.Dispose();
        _keys.Clear();
        _agent?.Dispose();
        return ValueTask.CompletedTask;
    }
}
