/*
 * Runs the SFTP provider against the shared SSH server of the "sshd" collection. It covers every
 * login method, passphrase prompting, agent keys, host-key trust, file operations, link handling,
 * queued folder transfers and plugin loading. server.NewHomeFolder gives each test a folder whose
 * paths work both on the server and on the local disk, so results are checked with ordinary File
 * and Directory calls. Connect builds the request from the site, an optional password and
 * passphrase, and an optional known-hosts store, then asserts the session connected. Failed logins
 * surface as SSH.NET's SshAuthenticationException.
 */
using System.Reflection;
using Renci.SshNet.Common;
using WelneLix.Core;
using WelneLix.Core.Protocols;
using WelneLix.Core.Security;
using WelneLix.Core.Transfers;
using WelneLix.Protocols.Sftp;
using Xunit;
using static WelneLix.Tests.TestEnv;

namespace WelneLix.Tests;

[Collection("sshd")]
public class SftpTests(SshServer server)
{
    /// <summary>
    /// A single provider instance creates every session in this class.
    /// </summary>
    private readonly SftpProvider _provider = new();

    /// <summary>Connects as the program does, through the provider, and returns the session.</summary>
    private async Task<IRemoteSession> Connect(Core.Sites.SiteProfile site, TestCallbacks cb, string? password = null,
        string? passphrase = null, KnownHostsStore? known = null)
    {
        var s = _provider.CreateSession(Request(site, password, passphrase, known), cb);
        await s.ConnectAsync(default);
        Assert.True(s.IsConnected);
        return s;
    }

    [Fact]
    public async Task PasswordAndKeyLoginsConnect()
    {
        await using (await Connect(server.Site(), new TestCallbacks(), SshServer.Password)) { }

        // AskPassword always prompts, even with a password at hand.
        var ask = new TestCallbacks { Secrets = { SshServer.Password } };
        // "ignored" sits in the request, but AskPassword prompts anyway, and the queued secret is
        // what logs in.
        await using (await Connect(server.Site(AuthMethod.AskPassword), ask, "ignored")) { }
        Assert.Single(ask.Prompts);

        // The plain key needs no passphrase. The encrypted key below takes its passphrase from the
        // request, so no prompt appears.
        await using (await Connect(server.Site(AuthMethod.KeyFile, server.PlainKey), new TestCallbacks())) { }
        await using (await Connect(server.Site(AuthMethod.KeyFile, server.EncryptedKey), new TestCallbacks(), passphrase: SshServer.Passphrase)) { }
        // With a key file set, key-and-password uses the key and also has the password available.
        await using (await Connect(server.Site(AuthMethod.KeyFileAndPassword, server.PlainKey), new TestCallbacks(), SshServer.Password)) { }
        // With no key file set, key and password logs in with the password.
        await using (await Connect(server.Site(AuthMethod.KeyFileAndPassword), new TestCallbacks(), SshServer.Password)) { }

        var wrong = new TestCallbacks();
        await Assert.ThrowsAsync<SshAuthenticationException>(() =>
            _provider.CreateSession(Request(server.Site(), "wrong"), wrong).ConnectAsync(default));
    }

    [Fact]
    public async Task AnEncryptedKeyAsksForItsPassphraseAtMostThreeTimes()
    {
        // Secrets are handed out in order: "wrong" fails and the real passphrase succeeds, making
        // exactly two prompts.
        var cb = new TestCallbacks { Secrets = { "wrong", SshServer.Passphrase } };
        await using (await Connect(server.Site(AuthMethod.KeyFile, server.EncryptedKey), cb)) { }
        Assert.Equal(2, cb.Prompts.Count);

        // Three wrong answers end the attempt. The fourth secret, the real passphrase, is never
        // asked for.
        var never = new TestCallbacks { Secrets = { "a", "b", "c", SshServer.Passphrase } };
        await Assert.ThrowsAsync<SshAuthenticationException>(() =>
            _provider.CreateSession(Request(server.Site(AuthMethod.KeyFile, server.EncryptedKey)), never).ConnectAsync(default));
        Assert.Equal(3, never.Prompts.Count);
    }

    [Fact]
    public async Task AgentKeysLogIn()
    {
        // SSH_AUTH_SOCK is process-wide, so its old value is saved here and restored in the
        // finally block.
        var saved = Environment.GetEnvironmentVariable("SSH_AUTH_SOCK");
        try
        {
            // One agent per key type, so each kind of key has to sign on its own.
            foreach (var key in new[] { server.PlainKey, server.RsaKey })
            {
                var sock = Path.Combine(TempDir("agent"), "agent.sock");
                // ssh-agent prints shell assignments. The pid is cut from the "SSH_AGENT_PID=...;"
                // part so the agent can be killed afterwards.
                var pid = SshServer.Run("ssh-agent", "-a", sock).Split("SSH_AGENT_PID=")[1].Split(';')[0];
                try
                {
                    // SSH_AUTH_SOCK is set for ssh-add alone, so the key is loaded into this agent
                    // and no other.
                    SshServer.RunWith(new() { ["SSH_AUTH_SOCK"] = sock }, "ssh-add", key);
                    // The provider reads the agent socket from the process environment, so it has
                    // to be set before connecting.
                    Environment.SetEnvironmentVariable("SSH_AUTH_SOCK", sock);
                    var cb = new TestCallbacks();
                    await using (await Connect(server.Site(AuthMethod.Agent), cb)) { }
                    // The log reports the single key the agent offered.
                    Assert.Contains(cb.Lines, l => l.Message.Contains("offers 1 key(s)"));
                }
                finally { SshServer.Run("kill", pid); }
            }
        }
        finally { Environment.SetEnvironmentVariable("SSH_AUTH_SOCK", saved); }
    }

    [Fact]
    public async Task HostKeysAreAskedStoredAndCheckedForChanges()
    {
        var known = new KnownHostsStore(Path.Combine(TempDir(), "known_hosts.json"));
        var first = new TestCallbacks();
        // TestCallbacks' default decision lets the key be saved, as the Match check below shows.
        await using (await Connect(server.Site(), first, SshServer.Password, known: known)) { }
        // The offered key is recorded with the stored entry, which is null because the host was
        // unknown.
        var (key, stored) = Assert.Single(first.HostKeys);
        Assert.Null(stored);
        Assert.StartsWith("SHA256:", key.FingerprintSha256);
        Assert.Equal(HostKeyStatus.Match, known.Check("ssh", "127.0.0.1", server.Port, key.KeyType, key.FingerprintSha256));

        var second = new TestCallbacks();
        await using (await Connect(server.Site(), second, SshServer.Password, known: known)) { }
        // The saved key now matches, so the second connect asks nothing.
        Assert.Empty(second.HostKeys);

        // Another key stored for this host: the session shows the stored entry, and Reject ends the connect.
        known.Trust(new KnownHostEntry { Kind = "ssh", Host = "127.0.0.1", Port = server.Port, KeyType = key.KeyType, Fingerprint = "SHA256:old" });
        // The stored fingerprint now differs from the server's key, so the session asks again, and
        // Reject makes the connect throw.
        var changed = new TestCallbacks { Decision = TrustDecision.Reject };
        await Assert.ThrowsAnyAsync<Exception>(() =>
            _provider.CreateSession(Request(server.Site(), SshServer.Password, known: known), changed).ConnectAsync(default));
        // The prompt carries the old entry in Known, so the user can see what was stored.
        Assert.Equal("SHA256:old", Assert.Single(changed.HostKeys).Known?.Fingerprint);
        // Rejecting leaves the stored entry as it was.
        Assert.Equal("SHA256:old", known.Find("ssh", "127.0.0.1", server.Port)!.Fingerprint);
    }

    [Fact]
    public async Task OperationsWorkOnTheServer()
    {
        var home = server.NewHomeFolder();
        await using var s = await Connect(server.Site(), new TestCallbacks(), SshServer.Password);

        await RemoteOps.EnsureDirectoryAsync(s, home + "/a/b", default);
        // "hello world" is 11 bytes. Writing "there" at offset 6 overwrites "world" and keeps the
        // length at 11, where the FTP test appends instead.
        await using (var w = await s.OpenWriteAsync(home + "/a/f.txt", 0, default)) await w.WriteAsync("hello world"u8.ToArray());
        // Writing at an offset keeps the bytes before it.
        await using (var w = await s.OpenWriteAsync(home + "/a/f.txt", 6, default)) await w.WriteAsync("there"u8.ToArray());
        Assert.Equal("hello there", File.ReadAllText(home + "/a/f.txt"));
        await using (var r = await s.OpenReadAsync(home + "/a/f.txt", 6, default))
            Assert.Equal("there", await new StreamReader(r).ReadToEndAsync());

        // Octal 755 is 493 and octal 640 is 416.
        await s.SetPermissionsAsync(home + "/a/b", Convert.ToInt32("755", 8), default);
        await s.SetPermissionsAsync(home + "/a/f.txt", Convert.ToInt32("640", 8), default);
        var stamp = new DateTime(2022, 3, 4, 5, 6, 8, DateTimeKind.Utc);
        await s.SetModifiedTimeAsync(home + "/a/f.txt", stamp, default);
        // The link is made directly on disk so that the listing has to report it.
        File.CreateSymbolicLink(home + "/a/link", home + "/a/b");

        var list = (await s.ListAsync(home + "/a", default)).ToDictionary(i => i.Name);
        Assert.Equal(["b", "f.txt", "link"], list.Keys.Order());
        Assert.Equal("drwxr-xr-x", list["b"].PermissionsText);
        Assert.Equal(Convert.ToInt32("640", 8), list["f.txt"].Mode);
        Assert.Equal(11, list["f.txt"].Size);
        Assert.Equal(stamp, list["f.txt"].ModifiedUtc);
        // A link to a folder is reported as both a symlink and a directory.
        Assert.True(list["link"].IsSymlink && list["link"].IsDirectory);
        Assert.Null(await s.StatAsync(home + "/missing", default));

        await s.RenameAsync(home + "/a/f.txt", home + "/a/g.txt", default);
        Assert.True(File.Exists(home + "/a/g.txt"));
        await s.CreateDirectoryAsync(home + "/a/empty", default);
        await s.DeleteDirectoryAsync(home + "/a/empty", default);
        Assert.False(Directory.Exists(home + "/a/empty"));

        // Files end up with mode 600 and folders with 700, so each kind gets its own mode
        // throughout the tree.
        await RemoteOps.ChmodRecursiveAsync(s, home + "/a", Convert.ToInt32("600", 8), Convert.ToInt32("700", 8), true, true, default);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(home + "/a/g.txt"));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(home + "/a/b"));

        await RemoteOps.DeleteRecursiveAsync(s, home + "/a", default);
        Assert.False(Directory.Exists(home + "/a"));
    }

    [Fact]
    public async Task DeletingALinkKeepsItsTarget()
    {
        var home = server.NewHomeFolder();
        await using var s = await Connect(server.Site(), new TestCallbacks(), SshServer.Password);
        await s.CreateDirectoryAsync(home + "/outside", default);
        await s.CreateDirectoryAsync(home + "/tree", default);
        Directory.CreateDirectory(home + "/outside/dir");
        File.WriteAllText(home + "/outside/file.txt", "kept");
        File.WriteAllText(home + "/outside/dir/inner.txt", "kept too");
        // One link sits at the top level and two inside tree, all pointing into outside, which
        // must survive.
        File.CreateSymbolicLink(home + "/link.txt", home + "/outside/file.txt");
        File.CreateSymbolicLink(home + "/tree/file-link", home + "/outside/file.txt");
        File.CreateSymbolicLink(home + "/tree/dir-link", home + "/outside/dir");

        // Deleting a link to a file removes the link and leaves its target alone.
        await s.DeleteFileAsync(home + "/link.txt", default);
        // The recursive delete removes the links inside tree without entering the linked folder,
        // so inner.txt survives.
        await RemoteOps.DeleteRecursiveAsync(s, home + "/tree", default);
        // Of the top-level entries, only outside remains.
        Assert.Equal(["outside"], Directory.GetFileSystemEntries(home).Select(Path.GetFileName));
        Assert.Equal("kept", File.ReadAllText(home + "/outside/file.txt"));
        Assert.Equal("kept too", File.ReadAllText(home + "/outside/dir/inner.txt"));
    }

    [Fact]
    public async Task TheQueueMovesAFolderTreeOverSftp()
    {
        var home = server.NewHomeFolder();
        var local = TempDir();
        Directory.CreateDirectory(Path.Combine(local, "tree", "sub"));
        File.WriteAllText(Path.Combine(local, "tree", "a.txt"), "alpha");
        File.WriteAllBytes(Path.Combine(local, "tree", "sub", "b.bin"), new byte[300_000]);
        // The target pools at most two sessions for the queue.
        await using var target = new TransferTarget(_provider, Request(server.Site(), SshServer.Password), new TestCallbacks(), 2);
        await using var q = new TransferQueue();

        // The whole local tree is queued as one folder item; the download below goes into "back",
        // which doesn't exist yet.
        await RunAsync(q, new TransferItem { Direction = TransferDirection.Upload, Target = target, IsDirectory = true,
            LocalPath = Path.Combine(local, "tree"), RemotePath = home + "/tree" });
        Assert.Equal(300_000, new FileInfo(home + "/tree/sub/b.bin").Length);

        await RunAsync(q, new TransferItem { Direction = TransferDirection.Download, Target = target, IsDirectory = true,
            LocalPath = Path.Combine(local, "back"), RemotePath = home + "/tree" });
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(local, "back", "a.txt")));
        Assert.Equal(300_000, new FileInfo(Path.Combine(local, "back", "sub", "b.bin")).Length);
        Assert.All(q.Items, i => Assert.Equal(TransferStatus.Completed, i.Status));
    }

    [Fact]
    public void PluginsLoadFromTheUserPluginFolder()
    {
        // Each plugin lives in a subfolder of the user plugin folder, named here after its
        // assembly.
        var sftp = Path.Combine(AppPaths.UserPluginDirectory, "WelneLix.Protocols.Sftp");
        Directory.CreateDirectory(sftp);
        // The built SFTP assembly is copied in so the loader has one real plugin to find.
        File.Copy(typeof(SftpProvider).Assembly.Location, Path.Combine(sftp, "WelneLix.Protocols.Sftp.dll"), true);
        var broken = Path.Combine(AppPaths.UserPluginDirectory, "Broken");
        Directory.CreateDirectory(broken);
        // A text file named .dll must be reported as a failure rather than stop the loading.
        File.WriteAllText(Path.Combine(broken, "Broken.dll"), "not an assembly");

        var registry = new ProtocolRegistry();
        // LoadPlugins registers what it loads and returns a report listing loaded and failed
        // plugins.
        var loader = registry.LoadPlugins();

        // Only the SFTP plugin loads, and its provider then becomes findable by id.
        Assert.Equal("sftp", Assert.Single(loader.Loaded).Provider.Id);
        Assert.NotNull(registry.Find("sftp"));
        Assert.Equal(Path.Combine(broken, "Broken.dll"), Assert.Single(loader.Failed).Path);
        // The user plugin folder is shared by the app, so both test plugins are removed again.
        Directory.Delete(sftp, true);
        Directory.Delete(broken, true);
    }
}
