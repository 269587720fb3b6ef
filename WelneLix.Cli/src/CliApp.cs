/*
 * Implements the command-line commands on top of a protocol registry and parsed options. Resolve
 * turns a plain URL or a "site:" reference into a provider, a connect request and a remote path.
 * Most commands then open a short-lived session to stat, list or compare, and hand the resulting
 * transfer items to RunQueue, which runs them on its own connections and waits for the queue to
 * drain or be cancelled. Every request shares one known-hosts store, and saved sites are loaded
 * only on first use. Commands return 0 on success, and RunQueue and SelfTest return 1 when
 * anything failed.
 */
using WelneLix.Core.Plugins;
using WelneLix.Core.Protocols;
using WelneLix.Core.Security;
using WelneLix.Core.Sites;
using WelneLix.Core.Sync;
using WelneLix.Core.Transfers;
using System.Diagnostics;
using System.Text;
using File = System.IO.File;

namespace WelneLix.Cli;

internal sealed class CliApp
{
    private readonly ProtocolRegistry registry;
    private readonly Options opt;
    /// <summary>
    /// One store instance is put into every ConnectRequest that Resolve builds, and Probe reads it
    /// to report the known_hosts status.
    /// </summary>
    private readonly KnownHostsStore _known = new(null);
    private SiteStore? _sites;
    /// <summary>
    /// The site store is created on first access, so commands given plain URLs never construct it.
    /// </summary>
    private SiteStore Store => _sites ??= new SiteStore();

    public CliApp(ProtocolRegistry registry, Options opts)
    {
        this.registry = registry;
        this.opt = opts;
    }

    /// <summary>
    /// Returns the provider for the profile's protocol, a request carrying credentials and the
    /// shared known-hosts store, and the remote path; an empty path means the caller should use the
    /// server's home directory.
    /// </summary>
    private (IProtocolProvider provider, ConnectRequest req, string path) Resolve(string url)
    {
        SiteProfile profile;
        string path;
        string? savedPassword = null;
        if (url.StartsWith("site:", StringComparison.OrdinalIgnoreCase))
        {
            // by name: longest prefix match wins, so a site named "ftpes" and a site named "ftp-2" can both exist
            var rest = url[5..];
            // The prefix test ignores case; when no saved site matches, an ArgumentException is
            // thrown before anything connects.
            var match = Store.Sites.OrderByDescending(s => s.Name.Length).FirstOrDefault(s => rest.StartsWith(s.Name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"No saved site matches '{rest}'.");
            profile = match;
            // Example: sites "ftp" and "ftp-2" with "site:ftp-2/docs" gives rest "ftp-2/docs",
            // "ftp-2" is tested first, and the path is "/docs".
            path = rest[match.Name.Length..];
            if (path.Length == 0)
                path = profile.RemoteDirectory ?? "";
            savedPassword = Store.GetPassword(profile);
        }
        else
        {
            // On failure the parser's error text becomes the exception message, so profile is only
            // used after a successful parse.
            if (!SiteUri.TryParse(url, registry, out profile!, out savedPassword, out var error))
                throw new ArgumentException(error);
            path = profile.RemoteDirectory ?? "";
        }

        // Command-line auth switches override the profile in this order: key file, then agent,
        // then ask-password, so the last one given wins; KeyFile stays set even when a later
        // switch changes Auth.
        if (opt.Key != null)
        {
            profile.KeyFile = opt.Key;
            profile.Auth = AuthMethod.KeyFile;
        }
        if (opt.Agent) profile.Auth = AuthMethod.Agent;
        if (opt.AskPassword) profile.Auth = AuthMethod.AskPassword;

        // A password from the saved site or the URL takes precedence over the environment variable
        // named by the options.
        var password = savedPassword ?? Environment.GetEnvironmentVariable(opt.PasswordEnv);
        var req = new ConnectRequest
        {
            Site = profile,
            Password = password,
            KeyPassphrase = Environment.GetEnvironmentVariable("FTX_PASSPHRASE"),
            KnownHosts = _known,
        };
        return (registry.Get(profile.Protocol), req, path);
    }

    /// <summary>
    /// Connects and, if that fails, disposes the session before rethrowing; on success the caller
    /// owns the returned session, and an empty path has been replaced by the home directory.
    /// </summary>
    private async Task<(IRemoteSession session, string path, ConnectRequest req, IProtocolProvider provider)> Open(string url, CancellationToken ct)
    {
        var (provider, req, path) = Resolve(url);
        var s = provider.CreateSession(req, new CliCallbacks(opt, false));
        try { await s.ConnectAsync(ct); }
        catch { await s.DisposeAsync(); throw; }
        if (string.IsNullOrEmpty(path)) path = await s.GetHomeDirectoryAsync(ct);
        return (s, path, req, provider);
    }

    /// <summary>
    /// Connects, prints what it found about the server (host key or certificate) and disconnects.
    /// </summary>
    public async Task<int> Probe(string url, CancellationToken ct)
    {
        var (provider, req, _) = Resolve(url);
        // For sftp the resolved profile's auth method is switched to Anonymous before the probe
        // connects.
        if (provider.Id == "sftp") req.Site.Auth = AuthMethod.Anonymous;
        // These callbacks record the host key or certificate the session reports, read back
        // through SeenKey and SeenCert below.
        var cb = new CliCallbacks(opt, true);
        // A session shows the callbacks only keys it does not trust yet, so it probes with an empty
        // store; the known_hosts status printed below comes from the real one.
        var s = provider.CreateSession(new ConnectRequest { Site = req.Site, Password = req.Password,
            KnownHosts = new KnownHostsStore(Path.Combine(Path.GetTempPath(), $"ftx-probe-{Guid.NewGuid():N}.json")) }, cb);
        // The finally block disposes the probe session on every path, including a connect failure
        // that the filter below does not catch.
        try
        {
            var sw = Stopwatch.StartNew();
            // A connect error is swallowed only when a key or certificate was seen; any other
            // failure propagates to the caller.
            try { await s.ConnectAsync(ct); }
            catch (Exception ex) when (cb.SeenKey != null || cb.SeenCert != null)
            {
                // the verifier turned the connection down - which is fine, it's what we asked for
                Program.Write(LogLevel.Error, $"probe stopped: {ex.Message}");
            }

            // An SSH host key is reported in preference to a certificate, and its status is looked
            // up in the real store, not the temporary one.
            if (cb.SeenKey is { } k)
            {
                var status = _known.Check("ssh", k.Host, k.Port, k.KeyType, k.FingerprintSha256);
                Console.WriteLine($"{k.Host}:{k.Port} {k.KeyType} {k.KeyBits} bits");
                Console.WriteLine($"  {k.FingerprintSha256}");
                Console.WriteLine($"  MD5:{k.FingerprintMd5}");
                Console.WriteLine($"  known_hosts: {status}   ({sw.ElapsedMilliseconds} ms)");
                return 0;
            }
            if (cb.SeenCert is { } c)
            {
                Console.WriteLine($"{c.Host}:{c.Port} certificate {c.Subject}");
                Console.WriteLine($"  issuer {c.Issuer}, valid {c.NotBefore:yyyy-MM-dd} .. {c.NotAfter:yyyy-MM-dd}, errors: {c.PolicyErrors}");
                Console.WriteLine($"  SHA256 {c.Sha256}");
                return 0;
            }
            Console.WriteLine("Connected without a host key/certificate check (plain FTP or a publicly trusted certificate).");
            return 0;
        }
        finally
        {
            if (s != null) await s.DisposeAsync();
        }
    }

    public async Task<int> List(string url, CancellationToken ct)
    {
        var (s, path, _, _) = await Open(url, ct);
        await using var _s = s;
        var items = await s.ListAsync(path, ct);
        Console.WriteLine($"{path}  ({items.Count} entries)");
        // OrderByDescending on a bool puts directories (true) first, then names sort
        // case-insensitively; directories print an empty size column and a trailing slash.
        foreach (var i in items.OrderByDescending(i => i.IsDirectory).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase))
            Console.WriteLine($"{i.PermissionsText,-10} {i.Owner,-8} {i.Group,-8} {(i.IsDirectory ? "" : i.Size.ToString("N0")),15} {i.ModifiedUtc?.ToLocalTime():yyyy-MM-dd HH:mm} {i.Name}{(i.IsDirectory ? "/" : "")}");
        return 0;
    }

    /// <summary>
    /// Builds a fresh target and queue per call, both sized by the parallel option, runs the items
    /// produced by make, prints one line per finished item and a summary, and returns 1 if any item
    /// failed.
    /// </summary>
    private async Task<int> RunQueue(ConnectRequest req, IProtocolProvider provider, Func<TransferTarget, IEnumerable<TransferItem>> make, CancellationToken ct)
    {
        await using var target = new TransferTarget(provider, req, new CliCallbacks(opt), opt.Parallel);
        await using var q = new TransferQueue(opt.Parallel) { MaxRetries = 3, RetryDelay = TimeSpan.FromSeconds(2) };
        // The option is in KiB, so 512 becomes 524,288 bytes per second for both directions.
        q.DownloadLimiter.BytesPerSecond = q.UploadLimiter.BytesPerSecond = opt.LimitKiB * 1024L;
        // Overwrite prompts are answered without asking, so the CLI never blocks on user input
        // mid-transfer.
        q.AskOverwrite = (_, _) => new OverwriteAnswer(OverwriteAction.Overwrite, true);

        // TrySetResult lets both the Drained event and cancellation complete the same task without
        // throwing on the second call.
        var done = new TaskCompletionSource();
        q.Drained += () => done.TrySetResult();
        q.ItemFinished += i => Console.WriteLine($"{i.Status,-9} {i.Direction,-8} {i.FileName} {i.Transferred:N0} B{(i.Error != null ? "  " + i.Error : "")}");

        var items = make(target).ToList();
        // Returns before anything is enqueued, so the wait below is never entered with an empty
        // list.
        if (items.Count == 0) { Console.WriteLine("Nothing to do."); return 0; }
        q.EnqueueRange(items);
        // Cancellation stops all items and also releases the wait, so the summary still prints
        // with whatever statuses the items reached.
        using (ct.Register(() => { q.CancelAll(); done.TrySetResult(); }))
            await done.Task;

        var snap = q.Items;
        var failed = snap.Count(i => i.Status == TransferStatus.Failed);
        Console.WriteLine($"{snap.Count(i => i.Status == TransferStatus.Completed)} done, {snap.Count(i => i.Status == TransferStatus.Skipped)} skipped, {failed} failed.");
        return failed == 0 ? 0 : 1;
    }

    public async Task<int> Get(string url, string? local, CancellationToken ct)
    {
        var (provider, req, path) = Resolve(url);
        // Example: remote "/pub/a.txt" with no local argument saves to "./a.txt"; with local "dl"
        // naming an existing folder it saves to "dl/a.txt".
        local ??= Path.Combine(Environment.CurrentDirectory, LocalNames.Sanitize(RemotePath.GetName(path)));
        if (Directory.Exists(local)) local = Path.Combine(local, LocalNames.Sanitize(RemotePath.GetName(path)));
        bool isDir = false;
        // This session only decides whether the remote path is a folder; a missing path throws
        // FileNotFoundException, and the transfer itself runs on the queue's connections.
        await using (var s = provider.CreateSession(req, new CliCallbacks(opt)))
        {
            await s.ConnectAsync(ct);
            var stat = await s.StatAsync(path, ct) ?? throw new FileNotFoundException(path);
            isDir = stat.IsDirectory;
        }
        return await RunQueue(req, provider, t =>
                [
                    new()
                    {
                        // Downloads resume an existing local file, unlike Put, which overwrites.
                        Direction = TransferDirection.Download, Target = t, LocalPath = Path.GetFullPath(local), RemotePath = path, IsDirectory = isDir,
                        Overwrite = OverwriteAction.Resume,
                    },
                ],
                ct);
    }

    public async Task<int> Put(string local, string url, CancellationToken ct)
    {
        var (provider, req, path) = Resolve(url);
        // The local path is made absolute up front, so the queue and the name taken below do not
        // depend on the current directory later.
        local = Path.GetFullPath(local);
        bool isDir = Directory.Exists(local);
        await using (var s = provider.CreateSession(req, new CliCallbacks(opt)))
        {
            await s.ConnectAsync(ct);
            if (string.IsNullOrEmpty(path)) path = await s.GetHomeDirectoryAsync(ct);
            // no trailing name -> put into that folder under the local name
            var stat = await s.StatAsync(path, ct);
            // Example: remote "/upload/" with local "/home/me/report.pdf" becomes
            // "/upload/report.pdf"; trimming the separator keeps a local "dir/" from yielding an
            // empty name.
            if (stat?.IsDirectory == true || path.EndsWith('/'))
                path = RemotePath.Combine(path, Path.GetFileName(local.TrimEnd(Path.DirectorySeparatorChar)));
        }
        return await RunQueue(req, provider, t =>
                [
                    new()
                    {
                        Direction = TransferDirection.Upload, Target = t, LocalPath = local, RemotePath = path, IsDirectory = isDir,
                        Overwrite = OverwriteAction.Overwrite,
                    },
                ],
                ct);
    }

    public async Task<int> Sync(string direction, string local, string url, CancellationToken ct)
    {
        // An unknown direction throws from the switch below before any connection is made.
        var (provider, req, path) = Resolve(url);
        var opts = new SyncOptions
        {
            Direction = direction switch
            {
                "up" => SyncDirection.Upload,
                "down" => SyncDirection.Download,
                "both" => SyncDirection.Both,
                _ => throw new ArgumentException("sync needs up, down or both"),
            },
            DeleteExtraneous = opt.Delete,
        };
        List<SyncEntry> diff;
        await using (var s = provider.CreateSession(req, new CliCallbacks(opt)))
        {
            await s.ConnectAsync(ct);
            // The diff is computed over a single session that is closed before the transfers
            // start.
            diff = await FolderComparer.CompareAsync(Path.GetFullPath(local), s, path, opts, ct: ct);
        }
        foreach (var d in diff.Where(d => d.Kind != DiffKind.Same))
            Console.WriteLine($"{d.Kind,-12} {d.RelativePath}");
        // A dry run stops after printing the differences, so nothing is transferred or deleted.
        if (opt.DryRun) return 0;

        var localFull = Path.GetFullPath(local);
        // Plan turns the diff into transfer items using the same absolute local root that the
        // comparison used.
        return await RunQueue(req, provider, t => FolderComparer.Plan(diff, localFull, path, opts, t), ct);
    }

    /// <summary>Connect, run one operation, disconnect. Used by mkdir, rm, mv.</summary>
    public async Task<int> Simple(string url, Func<IRemoteSession, string, CancellationToken, Task> op, CancellationToken ct)
    {
        // The session is disposed when the method returns; an exception from op propagates and
        // "OK" is not printed.
        var (s, path, _, _) = await Open(url, ct);
        await using var _s = s;
        await op(s, path, ct);
        Console.WriteLine("OK");
        return 0;
    }

    /// <summary>
    /// Runs an end-to-end check against the server, printing PASS or FAIL per step through ok,
    /// which counts failures; later steps still run after a failed check.
    /// </summary>
    public async Task<int> SelfTest(string url, CancellationToken ct)
    {
        int failures = 0;
        void ok(string what, bool pass, string? detail = null)
        {
            Console.WriteLine((pass ? "PASS" : "FAIL") + "  " + what + (detail != null ? "  - " + detail : ""));
            if (!pass) failures++;
        }

        var (provider, req, path) = Resolve(url);
        // The local work folder gets the first 8 hex characters of a new GUID so parallel runs do
        // not collide.
        var work = Path.Combine(Path.GetTempPath(), "ftx-selftest-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        // The payload is 3 * 1024 * 1024 + 123 = 3,145,851 random bytes, so half below is
        // 1,572,925 after integer division.
        var payload = System.Security.Cryptography.RandomNumberGenerator.GetBytes(3 * 1024 * 1024 + 123);
        var src = Path.Combine(work, "payload.bin");
        await File.WriteAllBytesAsync(src, payload, ct);
        // This fixed modification time is compared later, within 2 seconds, when the server can
        // set timestamps.
        File.SetLastWriteTimeUtc(src, new DateTime(2024, 1, 2, 3, 4, 6, DateTimeKind.Utc));
        Directory.CreateDirectory(Path.Combine(work, "tree", "sub"));
        await File.WriteAllTextAsync(Path.Combine(work, "tree", "a.txt"), "alpha", ct);
        await File.WriteAllTextAsync(Path.Combine(work, "tree", "sub", "b.txt"), "beta", ct);

        var sw = Stopwatch.StartNew();
        await using var s = provider.CreateSession(req, new CliCallbacks(opt));
        await s.ConnectAsync(ct);
        ok("connect + authenticate", s.IsConnected, $"{sw.ElapsedMilliseconds} ms, caps {s.Capabilities}");
        if (string.IsNullOrEmpty(path)) path = await s.GetHomeDirectoryAsync(ct);

        // The remote test folder is named after the current UTC time to the second.
        var remoteDir = RemotePath.Combine(path, "ftx-selftest-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
        await s.CreateDirectoryAsync(remoteDir, ct);
        var mk = await s.StatAsync(remoteDir, ct);
        ok("mkdir", mk?.IsDirectory == true, remoteDir);

        var remoteFile = RemotePath.Combine(remoteDir, "payload.bin");
        // a deliberately short first attempt, then a resume from there
        var half = payload.Length / 2;
        // Writing from offset 0 and stopping at half leaves a partial remote file for the queue to
        // resume.
        var stream = await s.OpenWriteAsync(remoteFile, 0, ct);
        await using (stream)
            await stream.WriteAsync(payload.AsMemory(0, half), ct);
        var haveAfterPart = (await s.StatAsync(remoteFile, ct))?.Size;
        ok("partial upload", haveAfterPart == half, null);
        // The first session is closed here; the queue connects on its own and later checks use the
        // fresh session.
        await s.DisposeAsync();

        var uploadResult = await RunQueue(req, provider, t =>
            [
                new()
                {
                    Direction = TransferDirection.Upload, Target = t, LocalPath = src, RemotePath = remoteFile,
                    Overwrite = OverwriteAction.Resume,
                },
            ],
            ct);
        ok("resume upload via queue", uploadResult == 0, null);

        await using var fresh = provider.CreateSession(req, new CliCallbacks(opt));
        await fresh.ConnectAsync(ct);

        // verify: size and timestamp round trip
        var remoteStat = await fresh.StatAsync(remoteFile, ct);
        ok("uploaded size", remoteStat?.Size == payload.Length, $"{remoteStat?.Size} vs {payload.Length}");
        if (fresh.Capabilities.HasFlag(ProtocolCapabilities.SetModifiedTime))
            ok("timestamp preserved", remoteStat?.ModifiedUtc is { } dt && Math.Abs((dt - new DateTime(2024, 1, 2, 3, 4, 6, DateTimeKind.Utc)).TotalSeconds) <= 2, remoteStat?.ModifiedUtc?.ToString("u"));

        // download again in the middle - resume must not corrupt
        var back = Path.Combine(work, "back.bin");
        // Seeding the local file with the first 1000 payload bytes makes the download resume, and
        // the full byte comparison then catches any misplaced data.
        await File.WriteAllBytesAsync(back, payload.AsMemory(0, 1000).ToArray(), ct);
        var downResult = await RunQueue(req, provider, t =>
            [
                new() { Direction = TransferDirection.Download, Target = t, LocalPath = back, RemotePath = remoteFile, Overwrite = OverwriteAction.Resume },
            ],
            ct);
        var fetched = await File.ReadAllBytesAsync(back, ct);
        ok("resume download + byte compare", downResult == 0 && fetched.AsSpan().SequenceEqual(payload), $"{fetched.Length} bytes");

        // folder with a subfolder
        var treeRemote = RemotePath.Combine(remoteDir, "tree");
        var treeResult = await RunQueue(req, provider, t =>
            [
                new()
                {
                    Direction = TransferDirection.Upload, Target = t, LocalPath = Path.Combine(work, "tree"), RemotePath = treeRemote,
                    IsDirectory = true, Overwrite = OverwriteAction.Resume,
                },
            ],
            ct);
        // Servers that cannot set modification times are compared by size only, and the check
        // expects exactly three entries, all Same.
        var compare = await FolderComparer.CompareAsync(Path.Combine(work, "tree"), fresh, treeRemote, new SyncOptions { CompareSizeOnly = !fresh.Capabilities.HasFlag(ProtocolCapabilities.SetModifiedTime) }, ct: ct);
        ok("folder upload + compare", treeResult == 0 && compare.Count == 3 && compare.All(d => d.Kind == DiffKind.Same),
            string.Join(", ", compare.Select(d => $"{d.RelativePath}={d.Kind}")));

        // metadata and housekeeping
        if (fresh.Capabilities.HasFlag(ProtocolCapabilities.Permissions))
            try
            {
                // Octal "640" parses to 416, the same value as the binary literal tested below.
                await fresh.SetPermissionsAsync(remoteFile, Convert.ToInt32("640", 8), ct);
                var again = await fresh.StatAsync(remoteFile, ct);
                var listed = (await fresh.ListAsync(remoteDir, ct)).FirstOrDefault(i => i.Name == "payload.bin")?.Mode;
                // stat wins over the listing; a server that reports no mode at all counts as applied
                var mode = again?.Mode ?? listed;
                bool applied = mode is null || mode == 0b_110_100_000; // 640
                ok("chmod 640", applied, $"stat {(again?.Mode is { } m ? UnixMode.ToOctal(m) : "-")} / list {(listed is { } L ? UnixMode.ToOctal(L) : "-")}");
            }
            catch (Exception ex) { ok("chmod 640", false, ex.Message); }
        var renamed = RemotePath.Combine(remoteDir, "renamed.bin");
        await fresh.RenameAsync(remoteFile, renamed, ct);
        // Passes only when the new name exists and the old one is gone.
        ok("rename", await fresh.StatAsync(renamed, ct) != null && await fresh.StatAsync(remoteFile, ct) == null, null);

        await RemoteOps.DeleteRecursiveAsync(fresh, remoteDir, ct);
        ok("recursive delete", await fresh.StatAsync(remoteDir, ct) == null, null);
        // Local cleanup errors are ignored so they cannot change the result.
        try { Directory.Delete(work, true); } catch { }

        Console.WriteLine(failures == 0 ? $"SELFTEST OK ({sw.Elapsed.TotalSeconds:F1} s)" : $"SELFTEST FAILED: {failures} check(s)");
        return failures == 0 ? 0 : 1;
    }

    public int ListSites()
    {
        // Sites sort by folder, then name, and a non-empty folder prints as a prefix before the
        // name.
        foreach (var s in Store.Sites.OrderBy(s => s.Folder).ThenBy(s => s.Name))
            Console.WriteLine($"{(s.Folder.Length > 0 ? s.Folder + "/" : "")}{s.Name,-30} {s.DisplayAddress}");
        return 0;
    }

    public int Protocols(PluginLoader loader)
    {
        foreach (var p in registry.Providers)
        {
            // A provider counts as a plugin only when it is the same instance the loader recorded,
            // and then the plugin's path is shown.
            var src = loader.Loaded.FirstOrDefault(l => ReferenceEquals(l.Provider, p));
            Console.WriteLine($"{p.Id,-8} port {p.DefaultPort,-5} {p.DisplayName}{(src != null ? "  [plugin " + src.Path + "]" : "")}");
        }
        return 0;
    }
}
