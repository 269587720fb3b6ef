/*
 * Exercises core pieces against the local disk, with no network server: the queue's bandwidth
 * limiter, the session pool of a transfer target, the known-hosts store, root confinement in the
 * file provider, remote path arithmetic, recursive remote operations, the edit watcher and the
 * logger. Each test gets its own temporary folder from the TestEnv helpers (TempDir, LocalTarget,
 * Request, RunAsync, WaitUntil). The edit and log folders under AppPaths are the only ones the
 * tests share. Several tests depend on timing: they measure elapsed time, or wait a fixed delay to
 * confirm that no further event follows.
 */
using System.Diagnostics;
using WelneLix.Core;
using WelneLix.Core.Editing;
using WelneLix.Core.Logging;
using WelneLix.Core.Protocols;
using WelneLix.Core.Protocols.File;
using WelneLix.Core.Security;
using WelneLix.Core.Transfers;
using Xunit;
using static WelneLix.Tests.TestEnv;

namespace WelneLix.Tests;

public class CoreTests
{
    [Fact]
    public async Task BandwidthLimiterHoldsACopyToItsRate()
    {
        // The source is 200,000 zero bytes, and the limit below is 100,000 bytes per second. The
        // copy should therefore take about two seconds, which is checked against 1.9 s to leave a
        // little slack.
        var dir = TempDir();
        File.WriteAllBytes(Path.Combine(dir, "src.bin"), new byte[200_000]);
        await using var target = LocalTarget(dir);
        await using var q = new TransferQueue();
        // The limit is set on the queue's download limiter, so it applies to this download item.
        q.DownloadLimiter.BytesPerSecond = 100_000;
        var sw = Stopwatch.StartNew();
        await RunAsync(q, new TransferItem
        {
            Direction = TransferDirection.Download, Target = target, RemotePath = "/src.bin",
            LocalPath = Path.Combine(dir, "dst.bin"),
        });
        // The queue is new, so Items[0] is the one item just run.
        Assert.Equal(TransferStatus.Completed, q.Items[0].Status);
        Assert.True(sw.Elapsed >= TimeSpan.FromSeconds(1.9), $"took {sw.Elapsed}");

        // 0 is no limit: a call returns at once.
        Assert.True(new BandwidthLimiter(0).WaitAsync(1_000_000, default).IsCompleted);
    }

    [Fact]
    public async Task TransferTargetKeepsToItsMaximumAndDropsBrokenSessions()
    {
        // max: 2 caps the pool at two sessions, so two rentals fill it.
        await using var target = LocalTarget(TempDir(), max: 2);
        var a = await target.RentAsync(default);
        var b = await target.RentAsync(default);
        // This call is not awaited. It must stay pending while both sessions are out, and the 200
        // ms delay gives it time to finish if the cap were not held.
        var third = target.RentAsync(default);
        await Task.Delay(200);
        Assert.False(third.IsCompleted);

        var first = a.Session;
        // Disposing a rental returns its session to the pool, and that return lets the waiting
        // third rental complete.
        a.Dispose();
        var c = await third.WaitAsync(TimeSpan.FromSeconds(5));
        // An idle connected session is handed out again.
        Assert.Same(first, c.Session);

        // A rental marked Broken is disconnected and dropped when it is returned, not pooled. The
        // next rental therefore gets a new, connected session.
        c.Broken = true;
        c.Dispose();
        Assert.False(first.IsConnected);
        using var d = await target.RentAsync(default);
        Assert.NotSame(first, d.Session);
        Assert.True(d.Session.IsConnected);
        // b has been held since the start; it is released here so the target can be disposed with
        // nothing rented.
        b.Dispose();
    }

    [Fact]
    public void KnownHostsTellUnknownMatchAndChangedAndKeepTrustAcrossReloads()
    {
        // The store saves to this file. Building a second store on the same file shows what was
        // written.
        var file = Path.Combine(TempDir(), "known_hosts.json");
        var store = new KnownHostsStore(file);
        Assert.Equal(HostKeyStatus.Unknown, store.Check("ssh", "host", 22, "ssh-ed25519", "SHA256:a"));

        // The host is written here as "Host", looked up as "HOST" and later as "host", so host
        // matching ignores case. Kind, host and port pick the entry, and a different fingerprint
        // or key type yields Changed.
        store.Trust(new KnownHostEntry { Kind = "ssh", Host = "Host", Port = 22, KeyType = "ssh-ed25519", Fingerprint = "SHA256:a" });
        var reloaded = new KnownHostsStore(file);
        Assert.Equal(HostKeyStatus.Match, reloaded.Check("ssh", "HOST", 22, "ssh-ed25519", "SHA256:a"));
        Assert.Equal(HostKeyStatus.Changed, reloaded.Check("ssh", "host", 22, "ssh-ed25519", "SHA256:b"));
        Assert.Equal(HostKeyStatus.Changed, reloaded.Check("ssh", "host", 22, "ssh-rsa", "SHA256:a"));
        // Another port or kind is another entry.
        Assert.Equal(HostKeyStatus.Unknown, reloaded.Check("ssh", "host", 2222, "ssh-ed25519", "SHA256:a"));
        Assert.Equal(HostKeyStatus.Unknown, reloaded.Check("tls", "host", 22, "x509", "SHA256:a"));

        // Trusting again replaces the entry; removing it forgets the host.
        reloaded.Trust(new KnownHostEntry { Kind = "ssh", Host = "host", Port = 22, KeyType = "ssh-ed25519", Fingerprint = "SHA256:b" });
        // Trusting the same kind, host and port again replaced the entry instead of adding a
        // second one.
        Assert.Single(reloaded.Entries);
        reloaded.Remove(reloaded.Entries[0]);
        // A fresh store on the file shows that the removal was saved.
        Assert.Empty(new KnownHostsStore(file).Entries);
    }

    [Fact]
    public async Task LocalFileSessionStaysInsideItsRoot()
    {
        // The outer folder holds a file next to root that the session must never reach.
        var outer = TempDir();
        var root = Path.Combine(outer, "root");
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(outer, "secret.txt"), "outside");
        // For the file protocol, the site's Host carries the local folder that becomes the
        // session's root.
        var s = new LocalFileProvider().CreateSession(Request(new() { Protocol = "file", Host = root }), new TestCallbacks());
        await s.ConnectAsync(default);

        // ".." above the root resolves to the root itself, never to the folder outside it.
        Assert.Null(await s.StatAsync("/../secret.txt", default));
        // Two ".." steps above the root still land in root, so the file is created at
        // root/escape.txt.
        await using (var w = await s.OpenWriteAsync("/../../escape.txt", 0, default)) w.WriteByte(1);
        Assert.True(File.Exists(Path.Combine(root, "escape.txt")));
        Assert.False(File.Exists(Path.Combine(outer, "escape.txt")));
        // Listing "/.." is the same as listing the root, where escape.txt is the only entry.
        Assert.Equal(["escape.txt"], (await s.ListAsync("/..", default)).Select(i => i.Name));
    }

    [Fact]
    public void RemotePathHandlesItsEdgeCases()
    {
        // An empty base returns the name unchanged, with no leading slash added.
        Assert.Equal("a", RemotePath.Combine("", "a"));
        // A second part that starts with "/" replaces the base entirely.
        Assert.Equal("/b", RemotePath.Combine("/a", "/b"));
        // A trailing slash on the base is not doubled.
        Assert.Equal("/a/b", RemotePath.Combine("/a/", "b"));
        Assert.Equal("/", RemotePath.Parent("/"));
        // A bare name with no slash has "/" as its parent.
        Assert.Equal("/", RemotePath.Parent("a"));
        // Trailing slashes are ignored, in Parent here and in GetName below.
        Assert.Equal("/a", RemotePath.Parent("/a/b/"));
        Assert.Equal("b", RemotePath.GetName("/a/b/"));
        Assert.Equal("name", RemotePath.GetName("name"));
        // A blank path normalizes to the root.
        Assert.Equal("/", RemotePath.Normalize(" "));
        // Worked example: "a//b/./../c" gets a leading slash, the empty and "." segments are
        // dropped, ".." removes "b", and the result is "/a/c".
        Assert.Equal("/a/c", RemotePath.Normalize("a//b/./../c"));
        // Backslashes are treated as separators, and ".." at the root stays at the root.
        Assert.Equal("/x", RemotePath.Normalize("/../..\\x"));
    }

    [Fact]
    public async Task RemoteOpsCreateAndDeleteWholeTrees()
    {
        var root = TempDir();
        var s = new LocalFileProvider().CreateSession(Request(new() { Protocol = "file", Host = root }), new TestCallbacks());
        await s.ConnectAsync(default);

        // Every missing level is created, even though the path has a doubled slash and a trailing
        // slash.
        await RemoteOps.EnsureDirectoryAsync(s, "/a//b/c/", default);
        Assert.True(Directory.Exists(Path.Combine(root, "a", "b", "c")));
        // An existing path is left as it is.
        await RemoteOps.EnsureDirectoryAsync(s, "/a/b", default);

        File.WriteAllText(Path.Combine(root, "a", "b", "c", "f.txt"), "x");
        File.WriteAllText(Path.Combine(root, "a", "g.txt"), "y");
        // Nested files at two depths are placed on disk first, so the call must remove /a together
        // with everything below it.
        await RemoteOps.DeleteRecursiveAsync(s, "/a", default);
        Assert.Empty(Directory.GetFileSystemEntries(root));
    }

    [Fact]
    public async Task EditManagerRaisesFileSavedOnceForOneSave()
    {
        using var edits = new EditManager();
        var site = Guid.NewGuid();
        // The path returned for a site and remote path lies inside AppPaths.EditDirectory.
        var path = EditManager.TempPathFor(site, "/docs/notes.txt");
        Assert.StartsWith(AppPaths.EditDirectory, path);
        File.WriteAllText(path, "first");
        int saved = 0;
        // Interlocked is used because the event can be raised on a watcher thread rather than the
        // test thread.
        edits.FileSaved += _ => Interlocked.Increment(ref saved);
        edits.Watch(site, "/docs/notes.txt", path);

        // A single write can produce several change notifications. Waiting 1.5 s after the first
        // event shows they were merged into one FileSaved.
        File.WriteAllText(path, "second");
        await WaitUntil(() => saved > 0);
        await Task.Delay(1500);
        Assert.Equal(1, saved);

        // An atomic save (temp file renamed over the original) is one save too.
        var tmp = path + ".swp";
        // The temp file is created in the watched folder and then moved over the original, as
        // editors do when they save atomically.
        File.WriteAllText(tmp, "third");
        File.Move(tmp, path, overwrite: true);
        await WaitUntil(() => saved > 1);
        await Task.Delay(1500);
        Assert.Equal(2, saved);
    }

    [Fact]
    public async Task LogWritesItsDailyFileFromInfoUp()
    {
        // A unique marker keeps lines from other runs, written to the same daily file, from
        // matching.
        var marker = Guid.NewGuid().ToString("N");
        Log.Write(LogLevel.Debug, "test", "debug " + marker);
        Log.Info("test", "info " + marker);
        // The file name uses the local date, not UTC.
        var file = Path.Combine(AppPaths.LogDirectory, $"welnelix-{DateTime.Now:yyyyMMdd}.log");
        // Writes may reach the file after Log returns, so the test polls until the info line shows
        // up.
        await WaitUntil(() => File.Exists(file) && ReadShared(file).Contains("info " + marker));
        var text = ReadShared(file);
        // The level name is padded to eight characters inside the brackets.
        Assert.Contains($"[Info    ] test: info {marker}", text);
        // Debug lines fall below the file's level and are never written.
        Assert.DoesNotContain("debug " + marker, text);
        // Redact upper-cases the command word and replaces its argument with eight asterisks.
        Assert.Equal("PASS ********", Log.Redact("pass secret"));
    }

    /// <summary>
    /// FileShare.ReadWrite lets the read open the file even while another handle, such as the log
    /// writer's, has it open for writing.
    /// </summary>
    private static string ReadShared(string file)
    {
        using var r = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return r.ReadToEnd();
    }
}
