/*
 * Runs each FTP provider against the shared server: plain FTP, FTPES and implicit FTPS. Tests open
 * sessions through Connect, which builds the session from a SiteProfile and a TestEnv request and
 * asserts that it connected. By default it uses callbacks that accept the server certificate for
 * this session only. Results are checked directly under server.Root, the folder the server serves.
 * Tests that write use a remote folder or file name of their own, so they don't collide on the
 * shared server. TestCallbacks records prompts, certificates and protocol log lines, which the
 * tests then assert on.
 */
using FluentFTP.Exceptions;
using WelneLix.Core.Protocols;
using WelneLix.Core.Security;
using WelneLix.Core.Sites;
using WelneLix.Core.Transfers;
using WelneLix.Protocols.Ftp;
using Xunit;
using static WelneLix.Tests.TestEnv;

namespace WelneLix.Tests;

[Collection("ftpd")]
public class FtpTests(FtpServer server)
{
    /// <summary>
    /// Any id other than "ftp" or "ftpes" gets the implicit FTPS provider.
    /// </summary>
    private static IProtocolProvider Provider(string id) => id switch
    {
        "ftp" => new FtpProvider(), "ftpes" => new FtpesProvider(), _ => new FtpsImplicitProvider(),
    };

    /// <summary>Connects through the provider, trusting the test certificate for this session.</summary>
    private static async Task<IRemoteSession> Connect(SiteProfile site, TestCallbacks? cb = null, string? password = FtpServer.Password,
        KnownHostsStore? known = null)
    {
        // password defaults to the server's password; passing null leaves the request with no
        // password at all.
        var s = Provider(site.Protocol).CreateSession(Request(site, password, known: known), cb ?? new TestCallbacks { Decision = TrustDecision.AcceptOnce });
        await s.ConnectAsync(default);
        Assert.True(s.IsConnected);
        return s;
    }

    [Fact]
    public async Task PasswordAndAnonymousLoginsConnectAndAWrongPasswordFails()
    {
        File.WriteAllText(Path.Combine(server.Root, "hello.txt"), "hi");
        // All three protocols serve the same root, so each listing must contain the file written
        // above.
        foreach (var protocol in new[] { "ftp", "ftpes", "ftps" })
            await using (var s = await Connect(server.Site(protocol)))
                Assert.Contains(await s.ListAsync("/", default), i => i.Name == "hello.txt");

        // Anonymous login starts at "/".
        await using (var anon = await Connect(server.Site("ftp", AuthMethod.Anonymous), password: null))
            Assert.Equal("/", await anon.GetHomeDirectoryAsync(default));

        // No password at hand: it is asked for.
        var ask = new TestCallbacks { Secrets = { FtpServer.Password } };
        // With no password in the request, the session asks the callbacks once and uses the first
        // queued secret.
        await using (await Connect(server.Site("ftp"), ask, password: null)) { }
        Assert.Single(ask.Prompts);

        // A wrong password surfaces as FluentFTP's FtpAuthenticationException itself, not wrapped
        // in another exception.
        await Assert.ThrowsAsync<FtpAuthenticationException>(() =>
            Provider("ftp").CreateSession(Request(server.Site("ftp"), "wrong"), new TestCallbacks()).ConnectAsync(default));
    }

    [Fact]
    public async Task OperationsWorkOnTheServer()
    {
        var cb = new TestCallbacks { Decision = TrustDecision.AcceptOnce };
        await using var s = await Connect(server.Site("ftpes"), cb);
        // Six hex characters from a new Guid keep this folder distinct from those of other tests
        // and runs.
        var dir = "/ops-" + Guid.NewGuid().ToString("N")[..6];
        // A remote path maps to disk by appending it to Root.
        var disk = server.Root + dir;

        await RemoteOps.EnsureDirectoryAsync(s, dir + "/a/b", default);
        await using (var w = await s.OpenWriteAsync(dir + "/a/f.txt", 0, default)) await w.WriteAsync("hello "u8.ToArray());
        // A positive offset appends after what the server has.
        await using (var w = await s.OpenWriteAsync(dir + "/a/f.txt", 6, default)) await w.WriteAsync("there"u8.ToArray());
        // "hello " is 6 bytes, so offset 6 equals the current size. The second write adds "there",
        // giving 11 bytes.
        Assert.Equal("hello there", File.ReadAllText(disk + "/a/f.txt"));
        // Reading from offset 6 skips "hello ".
        await using (var r = await s.OpenReadAsync(dir + "/a/f.txt", 6, default))
            Assert.Equal("there", await new StreamReader(r).ReadToEndAsync());

        // Octal 640 is 416; the listing below shows it as "-rw-r-----".
        await s.SetPermissionsAsync(dir + "/a/f.txt", Convert.ToInt32("640", 8), default);
        Assert.True(s.Capabilities.HasFlag(ProtocolCapabilities.SetModifiedTime));
        // The stamp is marked Utc so it compares directly with GetLastWriteTimeUtc and with
        // ModifiedUtc.
        var stamp = new DateTime(2022, 3, 4, 5, 6, 8, DateTimeKind.Utc);
        await s.SetModifiedTimeAsync(dir + "/a/f.txt", stamp, default);
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(disk + "/a/f.txt"));

        var list = (await s.ListAsync(dir + "/a", default)).ToDictionary(i => i.Name);
        Assert.Equal(["b", "f.txt"], list.Keys.Order());
        Assert.True(list["b"].IsDirectory);
        Assert.Equal(11, list["f.txt"].Size);
        Assert.Equal(stamp, list["f.txt"].ModifiedUtc);
        Assert.Equal("-rw-r-----", list["f.txt"].PermissionsText);
        // The folder made by EnsureDirectoryAsync carries the mode the server gives new folders,
        // shown as rwxr-xr-x.
        Assert.Equal("drwxr-xr-x", list["b"].PermissionsText);
        // The server lists the owner as "0".
        Assert.Equal("0", list["f.txt"].Owner);
        Assert.Equal(dir + "/a/f.txt", list["f.txt"].FullPath);
        // A missing path gives null, not an exception.
        Assert.Null(await s.StatAsync(dir + "/missing", default));
        Assert.Equal(11, (await s.StatAsync(dir + "/a/f.txt", default))!.Size);

        await s.RenameAsync(dir + "/a/f.txt", dir + "/a/g.txt", default);
        Assert.True(File.Exists(disk + "/a/g.txt"));
        await s.DeleteFileAsync(dir + "/a/g.txt", default);
        await s.DeleteDirectoryAsync(dir + "/a/b", default);
        Assert.Empty(Directory.GetFileSystemEntries(disk + "/a"));

        File.WriteAllText(disk + "/a/x.txt", "x");
        // x.txt is written on disk after the last listing. It is still removed, so the recursive
        // delete lists the folder again rather than relying on earlier results.
        await RemoteOps.DeleteRecursiveAsync(s, dir, default);
        Assert.False(Directory.Exists(disk));

        // Protocol lines reach the log with their levels, and the password never does.
        Assert.Contains(cb.Lines, l => l.Level == LogLevel.Command && l.Message.StartsWith("USER "));
        Assert.Contains(cb.Lines, l => l.Level == LogLevel.Command && l.Message == "PASS ********");
        Assert.Contains(cb.Lines, l => l.Level == LogLevel.Response && l.Message.StartsWith("230"));
        Assert.DoesNotContain(cb.Lines, l => l.Message.Contains(FtpServer.Password));
    }

    [Fact]
    public async Task EveryDataModeTransfersAFile()
    {
        // Each data mode gets its own session. A 100,000-byte random file is uploaded and read
        // back byte for byte.
        foreach (var mode in Enum.GetValues<FtpDataMode>())
        {
            await using var s = await Connect(server.Site("ftp", mode: mode));
            var path = $"/mode-{mode}.bin";
            var data = new byte[100_000];
            Random.Shared.NextBytes(data);
            await using (var w = await s.OpenWriteAsync(path, 0, default)) await w.WriteAsync(data);
            await using var r = await s.OpenReadAsync(path, 0, default);
            var back = new MemoryStream();
            await r.CopyToAsync(back);
            Assert.Equal(data, back.ToArray());
        }
    }

    [Fact]
    public async Task TheQueueMovesAFolderTreeOverFtpes()
    {
        var local = TempDir();
        Directory.CreateDirectory(Path.Combine(local, "tree", "sub"));
        File.WriteAllText(Path.Combine(local, "tree", "a.txt"), "alpha");
        File.WriteAllBytes(Path.Combine(local, "tree", "sub", "b.bin"), new byte[300_000]);
        var remote = "/queue-" + Guid.NewGuid().ToString("N")[..6];
        // The target pools at most two sessions for the queue.
        await using var target = new TransferTarget(new FtpesProvider(), Request(server.Site("ftpes"), FtpServer.Password),
            new TestCallbacks { Decision = TrustDecision.AcceptOnce }, 2);
        await using var q = new TransferQueue();

        // The whole local tree is queued as one folder item. The download below goes into "back",
        // a local folder that does not exist yet.
        await RunAsync(q, new TransferItem { Direction = TransferDirection.Upload, Target = target, IsDirectory = true,
            LocalPath = Path.Combine(local, "tree"), RemotePath = remote });
        Assert.Equal(300_000, new FileInfo(server.Root + remote + "/sub/b.bin").Length);

        await RunAsync(q, new TransferItem { Direction = TransferDirection.Download, Target = target, IsDirectory = true,
            LocalPath = Path.Combine(local, "back"), RemotePath = remote });
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(local, "back", "a.txt")));
        Assert.Equal(300_000, new FileInfo(Path.Combine(local, "back", "sub", "b.bin")).Length);
        // Every item the queue holds after both runs must have completed.
        Assert.All(q.Items, i => Assert.Equal(TransferStatus.Completed, i.Status));
    }

    [Fact]
    public async Task CertificatesAreAskedStoredAndRejected()
    {
        // One store serves both protocols and both connects of each, so the second connect sees
        // what the first saved.
        var known = new KnownHostsStore(Path.Combine(TempDir(), "known_hosts.json"));
        foreach (var protocol in new[] { "ftpes", "ftps" })
        {
            var first = new TestCallbacks { Decision = TrustDecision.AcceptAndSave };
            // AcceptAndSave both lets the connect go ahead and stores the certificate.
            await using (await Connect(server.Site(protocol), first, known: known)) { }
            // Each shown certificate is recorded together with the stored entry; null means none
            // existed yet.
            var (cert, stored) = Assert.Single(first.Certificates);
            Assert.Null(stored);
            Assert.Equal(server.CertSha256, cert.Sha256);
            Assert.Contains("CN=localhost", cert.Subject);
            // Certificates are stored under kind "tls" with type "x509". Explicit and implicit use
            // different ports, so each gets its own entry.
            Assert.Equal("x509", known.Find("tls", "127.0.0.1", server.Site(protocol).Port)!.KeyType);

            var second = new TestCallbacks();
            await using (await Connect(server.Site(protocol), second, known: known)) { }
            // The stored certificate matches, so the second connect asks nothing.
            Assert.Empty(second.Certificates);
        }

        var rejecting = new TestCallbacks { Decision = TrustDecision.Reject };
        // With no known-hosts store, the certificate is shown once, and Reject makes the connect
        // throw; the test does not fix the exception type.
        await Assert.ThrowsAnyAsync<Exception>(() =>
            Provider("ftpes").CreateSession(Request(server.Site("ftpes"), FtpServer.Password), rejecting).ConnectAsync(default));
        Assert.Single(rejecting.Certificates);
    }
}
