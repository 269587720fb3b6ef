/*
 * Covers site handling and folder sync without network servers. It parses URLs into site profiles,
 * stores sites with protected secrets, and compares a local folder with a file-protocol session to
 * plan transfers. The comparer test builds paired folders with chosen contents and timestamps.
 * FolderComparer.CompareAsync classifies each relative path, and FolderComparer.Plan turns that
 * result into transfer items for each sync direction. Those items are rendered as a short string,
 * so a whole plan is checked in one assertion.
 */
using WelneLix.Core.Protocols;
using WelneLix.Core.Protocols.File;
using WelneLix.Core.Security;
using WelneLix.Core.Sites;
using WelneLix.Core.Sync;
using WelneLix.Core.Transfers;
using WelneLix.Protocols.Ftp;
using WelneLix.Protocols.Sftp;
using Xunit;
using static WelneLix.Tests.TestEnv;

namespace WelneLix.Tests;

public class SitesAndSyncTests
{
    [Fact]
    public void SiteUriReadsEveryPartOfAUrl()
    {
        // Only schemes of registered providers can be parsed.
        var registry = new ProtocolRegistry();
        registry.Register(new SftpProvider());
        registry.Register(new FtpProvider());

        // The "ssh" scheme maps to sftp. Percent-encoded user, password and path are decoded, and
        // the bracketed host loses its brackets.
        Assert.True(SiteUri.TryParse("ssh://b%40x:p%3Aw@[::1]:2222/home/my%20dir", registry, out var p, out var pw, out _));
        Assert.Equal(("sftp", "::1", 2222, "b@x", "/home/my dir", AuthMethod.Password), (p.Protocol, p.Host, p.Port, p.User, p.RemoteDirectory, p.Auth));
        Assert.Equal("p:w", pw);

        // No user on FTP is an anonymous login; no port and no path leave the defaults.
        Assert.True(SiteUri.TryParse("ftp://files.example", registry, out var anon, out var none, out _));
        // Port 0 stands for the protocol's default, and the password comes back null.
        Assert.Equal((AuthMethod.Anonymous, 0, (string?)null, (string?)null), (anon.Auth, anon.Port, anon.RemoteDirectory, none));
        Assert.True(SiteUri.TryParse("sftp://host", registry, out var sftp, out _, out _));
        // A URL with no user for SFTP still uses password login.
        Assert.Equal(AuthMethod.Password, sftp.Auth);

        // An unknown scheme fails with an error that names the scheme.
        Assert.False(SiteUri.TryParse("gopher://host", registry, out _, out _, out var error));
        Assert.Contains("gopher", error);
        // Text that is not a URL fails as well.
        Assert.False(SiteUri.TryParse("not a url", registry, out _, out _, out _));
    }

    [Fact]
    public void SiteStoreKeepsSecretsProtectedAndExportsWithoutThem()
    {
        var file = Path.Combine(TempDir(), "sites.json");
        // ReversedProtector makes the protected form predictable: "secret" is stored as "terces".
        var store = new SiteStore(file, new ReversedProtector());
        Assert.Empty(store.Sites);
        var site = new SiteProfile { Name = "a", Host = "h", Extra = { ["k"] = "v" } };
        store.SetPassword(site, "secret");
        store.SetKeyPassphrase(site, "phrase");
        store.Save(site);
        Assert.Equal("terces", site.ProtectedPassword);

        var reloaded = new SiteStore(file, new ReversedProtector());
        var back = reloaded.Get(site.Id)!;
        // The reloaded store unprotects both secrets, and the Extra dictionary is saved with the
        // site.
        Assert.Equal(("secret", "phrase", "v"), (reloaded.GetPassword(back), reloaded.GetKeyPassphrase(back), back.Extra["k"]));

        var json = reloaded.Export(reloaded.Sites);
        // The protected password is left out of the export.
        Assert.DoesNotContain("terces", json);
        // An imported site whose Id is taken is saved beside it under a new Id.
        Assert.Equal(1, reloaded.Import(json));
        Assert.Equal(2, reloaded.Sites.Count);
        // The imported copy carries no password, since the export had none.
        Assert.Null(reloaded.GetPassword(reloaded.Sites[1]));
        reloaded.Delete(site.Id);
        // A fresh store on the file shows the delete was saved, leaving the imported copy.
        Assert.Single(new SiteStore(file, new ReversedProtector()).Sites);
    }

    [Fact]
    public async Task FolderComparerFindsEachKindAndPlansEachDirection()
    {
        var local = TempDir("cmp-local");
        var remote = TempDir("cmp-remote");
        // Every timestamp is derived from this one fixed UTC time.
        var old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        void Both(string name, string l, string r, DateTime lt, DateTime rt)
        {
            WriteAt(Path.Combine(local, name), l, lt);
            WriteAt(Path.Combine(remote, name), r, rt);
        }
        // Equal content with times one second apart still counts as Same.
        Both("same.txt", "x", "x", old, old.AddSeconds(1));
        Both("localnewer.txt", "x", "x", old.AddHours(1), old);
        Both("remotenewer.txt", "x", "x", old, old.AddHours(1));
        // The times match, but sizes of 2 and 1 byte give SizeDiffers.
        Both("size.txt", "xx", "x", old, old);
        // skip.tmp is dropped by the "*.TMP" pattern below, so matching ignores case.
        Both("skip.tmp", "x", "", old, old);
        File.WriteAllText(Path.Combine(local, "mine.txt"), "m");
        Directory.CreateDirectory(Path.Combine(remote, "theirs"));
        // A folder on the local side and a file with the same name on the remote side form a
        // TypeConflict.
        Directory.CreateDirectory(Path.Combine(local, "conflict"));
        File.WriteAllText(Path.Combine(remote, "conflict"), "f");
        Directory.CreateDirectory(Path.Combine(local, "sub"));
        Directory.CreateDirectory(Path.Combine(remote, "sub"));
        File.WriteAllText(Path.Combine(local, "sub", "deep.txt"), "d");

        var s = new LocalFileProvider().CreateSession(Request(new() { Protocol = "file", Host = remote }), new TestCallbacks());
        await s.ConnectAsync(default);
        var options = new SyncOptions { Exclude = ["*.TMP"] };
        // The recorder collects each remote folder scanned: "/" and "/sub". The remote-only
        // "theirs" is not entered.
        var scanned = new Recorder<string>();
        var diff = await FolderComparer.CompareAsync(local, s, "/", options, scanned);
        var kinds = diff.ToDictionary(e => e.RelativePath, e => e.Kind);
        Assert.Equal(new Dictionary<string, DiffKind>
        {
            ["conflict"] = DiffKind.TypeConflict, ["localnewer.txt"] = DiffKind.LocalNewer, ["mine.txt"] = DiffKind.LocalOnly,
            ["remotenewer.txt"] = DiffKind.RemoteNewer, ["same.txt"] = DiffKind.Same, ["size.txt"] = DiffKind.SizeDiffers,
            ["sub"] = DiffKind.Same, ["sub/deep.txt"] = DiffKind.LocalOnly, ["theirs"] = DiffKind.RemoteOnly,
        }, kinds);
        Assert.Equal(["/", "/sub"], scanned.Values);
        // A local-only file has a local size of 1 and no remote size.
        Assert.Equal((1L, (long?)null), (diff.Single(e => e.RelativePath == "mine.txt").LocalSize!.Value, diff.Single(e => e.RelativePath == "mine.txt").RemoteSize));
        // CompareSizeOnly ignores times, so localnewer.txt, equal in size on both sides, becomes
        // Same.
        Assert.Equal(DiffKind.Same, (await FolderComparer.CompareAsync(local, s, "/", new SyncOptions { CompareSizeOnly = true }))
            .Single(e => e.RelativePath == "localnewer.txt").Kind);

        await using var target = LocalTarget(remote);
        // Each planned item is written as "^" for upload, "v" for download or "-" for delete,
        // followed by its remote name.
        string Plan(SyncDirection d, bool delete) => string.Join(" ", FolderComparer.Plan(diff, local, "/", new SyncOptions { Direction = d, DeleteExtraneous = delete }, target)
            .Select(i => (i.IsDelete ? "-" : i.Direction == TransferDirection.Upload ? "^" : "v") + RemotePathName(i)));
        // An upload pushes every file that is local-only or differs, including remotenewer.txt.
        // The remote-only "theirs" is deleted, while the conflict and identical entries are
        // skipped.
        Assert.Equal("^localnewer.txt ^mine.txt ^remotenewer.txt ^size.txt ^sub/deep.txt -theirs", Plan(SyncDirection.Upload, true));
        // A download pulls every differing and remote-only entry. Without DeleteExtraneous, the
        // local-only mine.txt stays.
        Assert.Equal("vlocalnewer.txt vremotenewer.txt vsize.txt vtheirs", Plan(SyncDirection.Download, false));
        // In both directions the newer side wins and a size difference uploads. Local-only goes up
        // and remote-only comes down, so nothing is deleted.
        Assert.Equal("^localnewer.txt ^mine.txt vremotenewer.txt ^size.txt ^sub/deep.txt vtheirs", Plan(SyncDirection.Both, true));
    }

    /// <summary>
    /// The leading slash is trimmed so names read the same as relative paths.
    /// </summary>
    private static string RemotePathName(TransferItem i) => i.RemotePath.TrimStart('/');

    /// <summary>Stands in for DPAPI, which Linux has not: the text reversed.</summary>
    private sealed class ReversedProtector : ISecretProtector
    {
        /// <summary>
        /// Reversing twice restores the text, so Unprotect simply calls Protect.
        /// </summary>
        public string Protect(string plain) => new(plain.Reverse().ToArray());
        public string Unprotect(string protectedText) => Protect(protectedText);
    }
}
