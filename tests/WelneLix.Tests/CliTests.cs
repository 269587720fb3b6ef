using System.Diagnostics;
using WelneLix.Core.Protocols;
using WelneLix.Protocols.Sftp;
using Xunit;
using static WelneLix.Tests.TestEnv;

namespace WelneLix.Tests;

[CollectionDefinition("cli")]
public class CliCollection : ICollectionFixture<SshServer>, ICollectionFixture<FtpServer>;

/// <summary>The built ftx run as a user runs it, with its data folder in a temp folder of its own.</summary>
[Collection("cli")]
public class CliTests(SshServer ssh, FtpServer ftp)
{
    private readonly string _data = TempDir("xdg");
    private string Sftp => $"sftp://{SshServer.User}@127.0.0.1:{ssh.Port}";
    private string Ftp(string protocol = "ftp") => $"{protocol}://{FtpServer.User}@127.0.0.1:{(protocol == "ftps" ? ftp.ImplicitPort : ftp.Port)}";

    private static readonly string FtxDll = Path.Combine(RepoRoot, "WelneLix.Cli", "bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", "ftx.dll");

    private (int Code, string Out, string Err) FtxWith(Dictionary<string, string?>? env, string? stdin, params string[] args) =>
        FtxIn(null, env, stdin, args);

    /// <summary>Runs ftx from the folder <paramref name="cwd"/>; an env value of null unsets the variable.</summary>
    private (int Code, string Out, string Err) FtxIn(string? cwd, Dictionary<string, string?>? env, string? stdin, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        if (cwd != null) psi.WorkingDirectory = cwd;
        psi.ArgumentList.Add(FtxDll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["XDG_DATA_HOME"] = _data;
        psi.Environment.Remove("SSH_AUTH_SOCK");
        psi.Environment.Remove("FTX_PASSWORD");
        foreach (var (k, v) in env ?? new())
            if (v == null) psi.Environment.Remove(k); else psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        if (stdin != null) p.StandardInput.WriteLine(stdin);
        p.StandardInput.Close();
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }

    private (int Code, string Out, string Err) Ftx(params string[] args) => FtxWith(null, null, args);

    /// <summary>With the SFTP password in FTX_PASSWORD and the host key accepted.</summary>
    private (int Code, string Out, string Err) SshFtx(params string[] args) =>
        FtxWith(new() { ["FTX_PASSWORD"] = SshServer.Password }, null, ["--accept-new", .. args]);

    private (int Code, string Out, string Err) FtpFtx(params string[] args) =>
        FtxWith(new() { ["FTX_PASSWORD"] = FtpServer.Password }, null, ["--accept-new", .. args]);

    [Fact]
    public void UsageAndErrorsGiveTheirExitCodes()
    {
        Assert.Contains("Usage:", Ftx().Out);
        Assert.Contains("ftx probe", Ftx("--help").Out);
        Assert.Equal(2, Ftx("frobnicate").Code);
        Assert.Equal(2, Ftx("chmod", "9x9", Sftp + "/tmp").Code);
        var missing = Ftx("ls");
        Assert.Equal(1, missing.Code);
        Assert.StartsWith("error: ", missing.Err);
        var refused = Ftx("ls", $"sftp://nobody@127.0.0.1:{SshServer.FreePort()}/");
        Assert.Equal(1, refused.Code);
        Assert.Contains("error: ", refused.Err);
    }

    [Fact]
    public void ProtocolsListsProvidersAndReportsAPluginThatFails()
    {
        // A plugin whose id is taken: its failure is printed and the listing goes on.
        var dir = Path.Combine(_data, "WelneLix", "plugins", "WelneLix.Protocols.Sftp");
        Directory.CreateDirectory(dir);
        File.Copy(typeof(SftpProvider).Assembly.Location, Path.Combine(dir, "WelneLix.Protocols.Sftp.dll"));

        var r = Ftx("protocols");
        Assert.Equal(0, r.Code);
        foreach (var id in new[] { "sftp", "ftp", "ftpes", "ftps", "file" })
            Assert.Matches($"(?m)^{id} +port", r.Out);
        Assert.Contains("already registered", r.Err);
        Assert.Contains("WelneLix.Protocols.Sftp.dll", r.Err);
    }

    [Fact]
    public void SitesAreListedAndUsedByName()
    {
        var folder = TempDir("filesite");
        File.WriteAllText(Path.Combine(folder, "x.txt"), "x");
        Directory.CreateDirectory(Path.Combine(_data, "WelneLix"));
        File.WriteAllText(Path.Combine(_data, "WelneLix", "sites.json"), $$"""
            [{"Name":"Local","Protocol":"file","Host":"{{folder}}","Auth":"Anonymous"},
             {"Name":"Box","Folder":"Work","Protocol":"sftp","Host":"127.0.0.1","Port":{{ssh.Port}},"User":"{{SshServer.User}}","RemoteDirectory":"/home","Encoding":"windows-1252"},
             {"Name":"Files","Protocol":"ftp","Host":"127.0.0.1","Port":{{ftp.Port}},"User":"{{FtpServer.User}}","Encoding":"windows-1252"}]
            """);
        File.WriteAllText(Path.Combine(ftp.Root, "site-listed.txt"), "x");

        var sites = Ftx("sites").Out;
        Assert.Contains("Work/Box", sites);
        Assert.Contains($"sftp://{SshServer.User}@127.0.0.1:{ssh.Port}", sites);
        Assert.Contains("x.txt", Ftx("ls", "site:Local/").Out);
        // A code-page encoding (windows-1252) connects on both protocols.
        Assert.Contains(SshServer.User + "/", SshFtx("ls", "site:Box").Out);
        Assert.Contains("site-listed.txt", FtpFtx("ls", "site:Files/").Out);
    }

    [Fact]
    public void ProbeShowsKeysAndCertificatesWithoutLoggingIn()
    {
        var sftp = Ftx("probe", Sftp);
        Assert.Equal(0, sftp.Code);
        Assert.Contains("ssh-ed25519", sftp.Out);
        Assert.Matches("SHA256:[A-Za-z0-9+/]{43}", sftp.Out);
        Assert.Contains("MD5:", sftp.Out);
        Assert.Contains("known_hosts: Unknown", sftp.Out);
        Assert.False(File.Exists(Path.Combine(_data, "WelneLix", "known_hosts.json")));

        var tls = Ftx("probe", $"ftpes://127.0.0.1:{ftp.Port}");
        Assert.Contains("certificate CN=localhost", tls.Out);
        Assert.Contains("SHA256 " + ftp.CertSha256, tls.Out);
        Assert.Contains("without a host key/certificate check", Ftx("probe", $"ftp://127.0.0.1:{ftp.Port}").Out);
    }

    [Fact]
    public void HostKeysMustBeTrustedFirst()
    {
        var env = new Dictionary<string, string?> { ["FTX_PASSWORD"] = SshServer.Password };
        var unknown = FtxWith(env, null, "ls", Sftp + "/home");
        Assert.Equal(1, unknown.Code);
        Assert.Contains("Re-run with --accept-new or --fingerprint", unknown.Err);

        var fingerprint = Ftx("probe", Sftp).Out.Split('\n')[1].Trim();
        Assert.Equal(1, FtxWith(env, null, "ls", "--fingerprint", "SHA256:" + new string('A', 43), Sftp + "/home").Code);
        Assert.Equal(0, FtxWith(env, null, "ls", "--fingerprint", fingerprint, Sftp + "/home").Code);

        Assert.Contains("Trusting new host key", FtxWith(env, null, "ls", "--accept-new", Sftp + "/home").Err);
        var again = FtxWith(env, null, "ls", Sftp + "/home");
        Assert.Equal(0, again.Code);
        Assert.DoesNotContain("Trusting", again.Err);
        Assert.Contains("known_hosts: Match", Ftx("probe", Sftp).Out);

        // A new account: no ~/.local yet and no XDG_DATA_HOME. The data folder is made under
        // HOME, so a key trusted from one folder is known from another.
        var home = TempDir("new-home");
        var (first, second) = (TempDir("cwd-1"), TempDir("cwd-2"));
        var fresh = new Dictionary<string, string?> { ["FTX_PASSWORD"] = SshServer.Password, ["HOME"] = home, ["XDG_DATA_HOME"] = null };
        Assert.Equal(0, FtxIn(first, fresh, null, "ls", "--accept-new", Sftp + "/home").Code);
        var elsewhere = FtxIn(second, fresh, null, "ls", Sftp + "/home");
        Assert.Equal(0, elsewhere.Code);
        Assert.DoesNotContain("Trusting", elsewhere.Err);
        Assert.False(Directory.Exists(Path.Combine(first, "WelneLix")) || Directory.Exists(Path.Combine(second, "WelneLix")));
    }

    [Fact]
    public void PasswordsKeysAndAgentsLogIn()
    {
        var home = $"{Sftp}/home";
        Assert.Equal(0, FtxWith(new() { ["MYPW"] = SshServer.Password }, null, "ls", "--accept-new", "--password-env", "MYPW", home).Code);
        Assert.Equal(0, FtxWith(null, SshServer.Password, "ls", "--ask-password", home).Code);
        Assert.Equal(0, FtxWith(new() { ["FTX_PASSPHRASE"] = SshServer.Passphrase }, null, "ls", "--key", ssh.EncryptedKey, home).Code);

        var sock = Path.Combine(TempDir("agent"), "agent.sock");
        var pid = SshServer.Run("ssh-agent", "-a", sock).Split("SSH_AGENT_PID=")[1].Split(';')[0];
        try
        {
            SshServer.RunWith(new() { ["SSH_AUTH_SOCK"] = sock }, "ssh-add", ssh.PlainKey);
            var agent = FtxWith(new() { ["SSH_AUTH_SOCK"] = sock }, null, "ls", "--agent", home);
            Assert.Equal(0, agent.Code);
            Assert.Contains("offers 1 key(s)", agent.Err);
        }
        finally { SshServer.Run("kill", pid); }
    }

    [Fact]
    public void FileCommandsChangeTheServer()
    {
        var home = ssh.NewHomeFolder();
        var url = Sftp + home;
        var local = TempDir("cli-local");
        Directory.CreateDirectory(Path.Combine(local, "tree", "sub"));
        File.WriteAllText(Path.Combine(local, "tree", "sub", "b.txt"), "beta");
        File.WriteAllText(Path.Combine(local, "one.txt"), "one");

        Assert.Equal(0, SshFtx("mkdir", url + "/x/y/z").Code);
        Assert.True(Directory.Exists(home + "/x/y/z"));
        // Into an existing remote folder: the local name is kept.
        Assert.Equal(0, SshFtx("put", Path.Combine(local, "one.txt"), url + "/x").Code);
        Assert.Equal(0, SshFtx("put", Path.Combine(local, "tree"), url + "/x").Code);
        Assert.Equal("beta", File.ReadAllText(home + "/x/tree/sub/b.txt"));
        Assert.Equal(0, SshFtx("chmod", "640", url + "/x/one.txt").Code);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead, File.GetUnixFileMode(home + "/x/one.txt"));

        var ls = SshFtx("ls", url + "/x").Out.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // The uid and gid the user really has here: useradd takes the next free ones.
        var id = File.ReadLines("/etc/passwd").Select(l => l.Split(':')).First(f => f[0] == SshServer.User);
        Assert.Matches($@"^drwxr-xr-x +{id[2]} .* tree/$", ls[1].TrimEnd());
        Assert.Matches(@"^drwxr-xr-x .* y/$", ls[2].TrimEnd());
        Assert.Matches($@"^-rw-r----- +{id[2]} +{id[3]} +3 \d{{4}}-\d\d-\d\d \d\d:\d\d one.txt$", ls[3].TrimEnd());

        // A partial local file is resumed: its own first bytes stay.
        File.WriteAllBytes(home + "/x/big.bin", Enumerable.Repeat((byte)7, 50_000).ToArray());
        File.WriteAllBytes(Path.Combine(local, "big.bin"), new byte[20_000]);
        Assert.Equal(0, SshFtx("get", url + "/x/big.bin", Path.Combine(local, "big.bin")).Code);
        var got = File.ReadAllBytes(Path.Combine(local, "big.bin"));
        Assert.Equal(50_000, got.Length);
        Assert.True(got[..20_000].All(b => b == 0) && got[20_000..].All(b => b == 7));
        // A folder into an existing local folder lands inside it under its own name.
        Directory.CreateDirectory(Path.Combine(local, "into"));
        Assert.Equal(0, SshFtx("get", url + "/x/tree", Path.Combine(local, "into")).Code);
        Assert.Equal("beta", File.ReadAllText(Path.Combine(local, "into", "tree", "sub", "b.txt")));

        Assert.Equal(0, SshFtx("rm", url + "/x/one.txt").Code);
        Assert.False(File.Exists(home + "/x/one.txt"));
        Assert.Equal(0, SshFtx("rm", url + "/x").Code);
        Assert.False(Directory.Exists(home + "/x"));
    }

    [Fact]
    public void RmOfALinkToAFolderKeepsTheFolder()
    {
        var home = ssh.NewHomeFolder();
        var local = TempDir("cli-link");
        Directory.CreateDirectory(Path.Combine(local, "outdir", "sub"));
        File.WriteAllText(Path.Combine(local, "outdir", "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(local, "outdir", "sub", "b.txt"), "beta");
        // Uploaded, so the user could delete the folder's files.
        Assert.Equal(0, SshFtx("put", Path.Combine(local, "outdir"), Sftp + home).Code);
        File.CreateSymbolicLink(home + "/dirlink", home + "/outdir");

        Assert.Equal(0, SshFtx("rm", Sftp + home + "/dirlink").Code);
        Assert.Equal(["outdir"], Directory.GetFileSystemEntries(home).Select(Path.GetFileName));
        Assert.Equal("alpha", File.ReadAllText(home + "/outdir/a.txt"));
        Assert.Equal("beta", File.ReadAllText(home + "/outdir/sub/b.txt"));
    }

    [Fact]
    public void SyncMakesTheSidesAlike()
    {
        var remote = "/sync-" + Guid.NewGuid().ToString("N")[..6];
        var disk = ftp.Root + remote;
        var url = Ftp() + remote;
        var local = TempDir("sync");
        Directory.CreateDirectory(Path.Combine(local, "sub"));
        File.WriteAllText(Path.Combine(local, "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(local, "sub", "b.txt"), "beta");
        File.WriteAllBytes(Path.Combine(local, "big.bin"), new byte[200_000]);
        Directory.CreateDirectory(disk);
        File.WriteAllText(disk + "/extra.txt", "only remote");

        var dry = FtpFtx("sync", "up", local, url, "--delete", "--dry-run");
        Assert.Contains("LocalOnly    a.txt", dry.Out);
        Assert.Contains("RemoteOnly   extra.txt", dry.Out);
        Assert.Equal(["extra.txt"], Directory.GetFileSystemEntries(disk).Select(Path.GetFileName));

        var sw = Stopwatch.StartNew();
        var up = FtpFtx("sync", "up", local, url, "--delete", "--parallel", "2", "--limit", "64");
        Assert.Equal(0, up.Code);
        Assert.True(sw.Elapsed >= TimeSpan.FromSeconds(2.5), $"took {sw.Elapsed}");
        Assert.Equal("beta", File.ReadAllText(disk + "/sub/b.txt"));
        Assert.False(File.Exists(disk + "/extra.txt"));
        // The protocol lines go to stderr with -v only, and never the password.
        Assert.DoesNotContain("PASS", up.Err);

        File.WriteAllText(disk + "/new-remote.txt", "r");
        File.Delete(Path.Combine(local, "a.txt"));
        File.WriteAllText(Path.Combine(local, "local-only.txt"), "l");
        var down = FtpFtx("sync", "down", local, url, "--delete", "-v");
        Assert.Equal(0, down.Code);
        Assert.Contains("PASS ********", down.Err);
        Assert.DoesNotContain(FtpServer.Password, down.Err);
        Assert.Equal("r", File.ReadAllText(Path.Combine(local, "new-remote.txt")));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(local, "a.txt")));
        Assert.False(File.Exists(Path.Combine(local, "local-only.txt")));

        // Both ways: each one-sided file crosses over and nothing is deleted.
        File.WriteAllText(Path.Combine(local, "mine.txt"), "m");
        File.WriteAllText(disk + "/theirs.txt", "t");
        Assert.Equal(0, FtpFtx("sync", "both", local, url, "--delete").Code);
        Assert.Equal("m", File.ReadAllText(disk + "/mine.txt"));
        Assert.Equal("t", File.ReadAllText(Path.Combine(local, "theirs.txt")));
    }

    [Fact]
    public void SelftestPassesOnEveryProtocol()
    {
        var folder = TempDir("selftest-file");
        Directory.CreateDirectory(Path.Combine(_data, "WelneLix"));
        File.WriteAllText(Path.Combine(_data, "WelneLix", "sites.json"), $$"""[{"Name":"Here","Protocol":"file","Host":"{{folder}}","Auth":"Anonymous"}]""");
        var runs = new[]
        {
            SshFtx("selftest", Sftp + ssh.NewHomeFolder()),
            FtpFtx("selftest", Ftp() + "/"), FtpFtx("selftest", Ftp("ftpes") + "/"), FtpFtx("selftest", Ftp("ftps") + "/"),
            Ftx("selftest", "site:Here/"),
        };
        Assert.All(runs, r => Assert.Contains("SELFTEST OK", r.Out));
        Assert.Contains("PASS  chmod 640", runs[0].Out);
        Assert.Contains("PASS  timestamp preserved", runs[2].Out);
    }
}
