using WelneLix.Core.Protocols;
using WelneLix.Core.Protocols.File;
using WelneLix.Core.Transfers;
using Xunit;
using static WelneLix.Tests.TestEnv;

namespace WelneLix.Tests;

/// <summary>The queue moving files through a TransferTarget over the file protocol.</summary>
public class TransferQueueTests
{
    private readonly string _local = TempDir("local");
    private readonly string _remote = TempDir("remote");

    private TransferItem Item(TransferDirection dir, string localName, string remotePath, TransferTarget target,
        OverwriteAction overwrite = OverwriteAction.Overwrite, bool isDir = false) => new()
    {
        Direction = dir, Target = target, LocalPath = Path.Combine(_local, localName), RemotePath = remotePath,
        Overwrite = overwrite, IsDirectory = isDir,
    };

    [Fact]
    public async Task UploadsAndDownloadsFilesAndFolderTrees()
    {
        Directory.CreateDirectory(Path.Combine(_local, "tree", "sub"));
        File.WriteAllText(Path.Combine(_local, "tree", "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(_local, "tree", "sub", "b.txt"), "beta");
        File.WriteAllText(Path.Combine(_local, "one.txt"), "one");
        var stamp = new DateTime(2023, 5, 6, 7, 8, 10, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Path.Combine(_local, "one.txt"), stamp);
        await using var target = LocalTarget(_remote);
        await using var q = new TransferQueue();

        await RunAsync(q, Item(TransferDirection.Upload, "tree", "/tree", target, isDir: true),
                          Item(TransferDirection.Upload, "one.txt", "/one.txt", target));
        Assert.All(q.Items, i => Assert.Equal(TransferStatus.Completed, i.Status));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(_remote, "tree", "sub", "b.txt")));
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(Path.Combine(_remote, "one.txt")));

        await RunAsync(q, Item(TransferDirection.Download, "back", "/tree", target, isDir: true),
                          Item(TransferDirection.Download, "one-back.txt", "/one.txt", target));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(_local, "back", "a.txt")));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(_local, "back", "sub", "b.txt")));
        Assert.Equal("one", File.ReadAllText(Path.Combine(_local, "one-back.txt")));
        // Four files, two folders expanded, one folder item each way: all completed.
        Assert.Equal(10, q.Items.Count(i => i.Status == TransferStatus.Completed));
    }

    [Fact]
    public async Task ResumesAPartialDownloadFromItsLength()
    {
        var data = Enumerable.Range(0, 100_000).Select(i => (byte)(i % 251 + 1)).ToArray();
        File.WriteAllBytes(Path.Combine(_remote, "big.bin"), data);
        // The partial file's bytes differ from the source, so a resume keeps them and a restart would not.
        File.WriteAllBytes(Path.Combine(_local, "big.bin"), new byte[40_000]);
        await using var target = LocalTarget(_remote);
        await using var q = new TransferQueue();

        await RunAsync(q, Item(TransferDirection.Download, "big.bin", "/big.bin", target, OverwriteAction.Resume));

        var got = File.ReadAllBytes(Path.Combine(_local, "big.bin"));
        Assert.Equal(data.Length, got.Length);
        Assert.All(got[..40_000], b => Assert.Equal(0, b));
        Assert.Equal(data[40_000..], got[40_000..]);
    }

    [Fact]
    public async Task OverwriteRulesDecideWhatHappensToAnExistingTarget()
    {
        var old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        void Pair(string name, string local, string remote, DateTime localTime, DateTime remoteTime)
        {
            WriteAt(Path.Combine(_local, name), local, localTime);
            WriteAt(Path.Combine(_remote, name), remote, remoteTime);
        }
        Pair("skip.txt", "new", "old", DateTime.UtcNow, old);
        Pair("older.txt", "local", "remote", old, DateTime.UtcNow);
        Pair("newer.txt", "local", "remote", DateTime.UtcNow, old);
        Pair("samesize.txt", "aaa", "bbb", DateTime.UtcNow, old);
        Pair("othersize.txt", "aaaa", "b", DateTime.UtcNow, old);
        Pair("rename.txt", "mine", "theirs", DateTime.UtcNow, old);
        await using var target = LocalTarget(_remote);
        await using var q = new TransferQueue(1) { PreserveTimestamps = false };
        TransferItem Up(string name, OverwriteAction a)
        {
            var item = Item(TransferDirection.Upload, name, "/" + name, target, a);
            item.SourceModifiedUtc = File.GetLastWriteTimeUtc(item.LocalPath);
            return item;
        }

        await RunAsync(q, Up("skip.txt", OverwriteAction.Skip), Up("older.txt", OverwriteAction.OverwriteIfNewer),
            Up("newer.txt", OverwriteAction.OverwriteIfNewer), Up("samesize.txt", OverwriteAction.OverwriteIfDifferentSize),
            Up("othersize.txt", OverwriteAction.OverwriteIfDifferentSize), Up("rename.txt", OverwriteAction.Rename));

        string Remote(string name) => File.ReadAllText(Path.Combine(_remote, name));
        Assert.Equal("old", Remote("skip.txt"));
        Assert.Equal("remote", Remote("older.txt"));
        Assert.Equal("local", Remote("newer.txt"));
        Assert.Equal("bbb", Remote("samesize.txt"));
        Assert.Equal("aaaa", Remote("othersize.txt"));
        Assert.Equal("theirs", Remote("rename.txt"));
        var renamed = Directory.GetFiles(_remote, "rename (*).txt");
        Assert.Equal("mine", File.ReadAllText(Assert.Single(renamed)));
        Assert.Equal(3, q.Items.Count(i => i.Status == TransferStatus.Skipped));

        // A download renamed on conflict takes the first free "name (n)".
        await RunAsync(q, Item(TransferDirection.Download, "rename.txt", "/rename.txt", target, OverwriteAction.Rename));
        Assert.Equal("theirs", File.ReadAllText(Path.Combine(_local, "rename (1).txt")));
    }

    [Fact]
    public async Task AnAskedAnswerAppliedToAllIsNotAskedAgain()
    {
        foreach (var name in new[] { "a.txt", "b.txt", "c.txt" })
        {
            File.WriteAllText(Path.Combine(_local, name), "new " + name);
            File.WriteAllText(Path.Combine(_remote, name), "old");
        }
        await using var target = LocalTarget(_remote);
        await using var q = new TransferQueue(1);
        int asked = 0;
        q.AskOverwrite = (_, existing) =>
        {
            asked++;
            Assert.Equal(3, existing.Size);
            return new OverwriteAnswer(OverwriteAction.Skip, ApplyToAll: true);
        };

        await RunAsync(q, Item(TransferDirection.Upload, "a.txt", "/a.txt", target, OverwriteAction.Ask),
            Item(TransferDirection.Upload, "b.txt", "/b.txt", target, OverwriteAction.Ask),
            // An explicit rule is kept even after an apply-to-all answer.
            Item(TransferDirection.Upload, "c.txt", "/c.txt", target, OverwriteAction.Overwrite));

        Assert.Equal(1, asked);
        Assert.Equal("old", File.ReadAllText(Path.Combine(_remote, "b.txt")));
        Assert.Equal("new c.txt", File.ReadAllText(Path.Combine(_remote, "c.txt")));
    }

    [Fact]
    public async Task PermanentErrorsFailAtOnceAndPassingOnesAreRetried()
    {
        File.WriteAllText(Path.Combine(_remote, "flaky.txt"), "made it");
        int opens = 0;
        var flaky = new TransferTarget(new FlakyProvider(() => Interlocked.Increment(ref opens) == 1),
            Request(new() { Name = "flaky", Protocol = "file", Host = _remote }), new TestCallbacks(), 1);
        await using var _ = flaky;
        await using var q = new TransferQueue(1) { RetryDelay = TimeSpan.FromMilliseconds(10) };

        var missing = Item(TransferDirection.Download, "missing.txt", "/missing.txt", flaky);
        var passing = Item(TransferDirection.Download, "flaky.txt", "/flaky.txt", flaky);
        await RunAsync(q, missing, passing);

        Assert.Equal(TransferStatus.Failed, missing.Status);
        Assert.Equal(1, missing.Attempts);
        Assert.Contains("not found", missing.Error);
        Assert.Equal(TransferStatus.Completed, passing.Status);
        Assert.Equal(2, passing.Attempts);
        Assert.Equal("made it", File.ReadAllText(passing.LocalPath));

        // A download under the newer-wins rule that breaks mid-file is continued, not skipped
        // because its own partial file is newer than the source.
        var data = Enumerable.Range(0, 100_000).Select(i => (byte)(i % 251)).ToArray();
        File.WriteAllBytes(Path.Combine(_remote, "broken.bin"), data);
        int reads = 0;
        var breaking = new TransferTarget(new FlakyProvider(() => Interlocked.Increment(ref reads) == 1, breakAfter: 60_000),
            Request(new() { Name = "breaking", Protocol = "file", Host = _remote }), new TestCallbacks(), 1);
        await using var __ = breaking;
        q.DownloadLimiter.BytesPerSecond = 100_000;
        var newer = Item(TransferDirection.Download, "broken.bin", "/broken.bin", breaking, OverwriteAction.OverwriteIfNewer);
        await RunAsync(q, newer);
        Assert.Equal(TransferStatus.Completed, newer.Status);
        Assert.Equal(2, newer.Attempts);
        Assert.Equal(data, File.ReadAllBytes(newer.LocalPath));
    }

    [Fact]
    public async Task APauseOrAShutdownDuringARetryWaitIsNoCancel()
    {
        File.WriteAllText(Path.Combine(_remote, "flaky.txt"), "made it");
        // Every other open fails, so each item's first attempt waits for its retry.
        int opens = 0;
        var flaky = new TransferTarget(new FlakyProvider(() => Interlocked.Increment(ref opens) % 2 == 1),
            Request(new() { Name = "flaky", Protocol = "file", Host = _remote }), new TestCallbacks(), 1);
        await using var _ = flaky;
        await using var q = new TransferQueue(1) { RetryDelay = TimeSpan.FromMinutes(1) };

        var paused = Item(TransferDirection.Download, "paused.txt", "/flaky.txt", flaky);
        q.Enqueue(paused);
        await WaitUntil(() => paused.Error != null);
        q.PauseItem(paused);
        await WaitUntil(() => paused.Status != TransferStatus.Running);
        Assert.Equal(TransferStatus.Paused, paused.Status);
        // Retried, it finishes, and no pause is left over for a later cancel.
        q.Retry(paused);
        await WaitUntil(() => paused.Status == TransferStatus.Completed);
        Assert.Equal("made it", File.ReadAllText(paused.LocalPath));

        var waiting = Item(TransferDirection.Download, "waiting.txt", "/flaky.txt", flaky);
        q.Enqueue(waiting);
        await WaitUntil(() => waiting.Error != null);
        await q.DisposeAsync();
        Assert.Equal(TransferStatus.Queued, waiting.Status);
    }

    [Fact]
    public async Task PauseAndCancelOfARunningItemNeverFail()
    {
        var data = new byte[400_000];
        Random.Shared.NextBytes(data);
        File.WriteAllBytes(Path.Combine(_remote, "p.bin"), data);
        File.WriteAllBytes(Path.Combine(_remote, "c.bin"), data);
        await using var target = LocalTarget(_remote, 3);
        await using var q = new TransferQueue(3);
        q.DownloadLimiter.BytesPerSecond = 50_000;
        // Ask turns into Resume on a manual retry, so the paused item continues its partial file.
        var paused = Item(TransferDirection.Download, "p.bin", "/p.bin", target, OverwriteAction.Ask);
        var cancelled = Item(TransferDirection.Download, "c.bin", "/c.bin", target, OverwriteAction.Ask);
        // Under the newer-wins rule the partial file is newer than the source, and is still continued.
        var newer = Item(TransferDirection.Download, "n.bin", "/p.bin", target, OverwriteAction.OverwriteIfNewer);
        q.EnqueueRange([paused, cancelled, newer]);
        await WaitUntil(() => paused.Transferred > 0 && cancelled.Transferred > 0 && newer.Transferred > 0);

        q.PauseItem(paused);
        q.PauseItem(newer);
        q.Cancel(cancelled);
        await WaitUntil(() => paused.Status == TransferStatus.Paused && newer.Status == TransferStatus.Paused
                              && cancelled.Status == TransferStatus.Cancelled);
        Assert.Null(paused.Error);
        Assert.Equal(1, cancelled.Attempts);

        // Retry picks the paused items up again and they finish from their partial files.
        q.DownloadLimiter.BytesPerSecond = 0;
        q.Pause();
        q.Retry(paused);
        q.Retry(newer);
        await RunAsync(q);
        Assert.Equal(TransferStatus.Completed, paused.Status);
        Assert.Equal(data, File.ReadAllBytes(paused.LocalPath));
        Assert.Equal(TransferStatus.Completed, newer.Status);
        Assert.Equal(data, File.ReadAllBytes(newer.LocalPath));
    }

    /// <summary>
    /// Local sessions whose OpenReadAsync throws an IOException while fail() says so, or, with
    /// breakAfter, opens a stream that throws one after that many bytes.
    /// </summary>
    private sealed class FlakyProvider(Func<bool> fail, long breakAfter = -1) : IProtocolProvider
    {
        private readonly LocalFileProvider _inner = new();
        public string Id => "flaky";
        public string DisplayName => "flaky";
        public int DefaultPort => 0;
        public IReadOnlyList<string> Schemes => [];
        public IReadOnlyList<AuthMethod> SupportedAuth => _inner.SupportedAuth;
        public IReadOnlyList<ProviderSetting> Settings => [];
        public IRemoteSession CreateSession(ConnectRequest request, ISessionCallbacks callbacks) =>
            new FlakySession(_inner.CreateSession(request, callbacks), fail, breakAfter);
    }

    private sealed class FlakySession(IRemoteSession s, Func<bool> fail, long breakAfter) : IRemoteSession
    {
        public string ProtocolId => s.ProtocolId;
        public bool IsConnected => s.IsConnected;
        public ProtocolCapabilities Capabilities => s.Capabilities;
        public Task ConnectAsync(CancellationToken ct) => s.ConnectAsync(ct);
        public Task DisconnectAsync() => s.DisconnectAsync();
        public Task<string> GetHomeDirectoryAsync(CancellationToken ct) => s.GetHomeDirectoryAsync(ct);
        public Task<IReadOnlyList<RemoteItem>> ListAsync(string path, CancellationToken ct) => s.ListAsync(path, ct);
        public Task<RemoteItem?> StatAsync(string path, CancellationToken ct) => s.StatAsync(path, ct);
        public async Task<Stream> OpenReadAsync(string path, long offset, CancellationToken ct) =>
            !fail() ? await s.OpenReadAsync(path, offset, ct)
            : breakAfter < 0 ? throw new IOException("connection reset")
            : new BreakingStream(await s.OpenReadAsync(path, offset, ct), breakAfter);
        public Task<Stream> OpenWriteAsync(string path, long offset, CancellationToken ct) => s.OpenWriteAsync(path, offset, ct);
        public Task CreateDirectoryAsync(string path, CancellationToken ct) => s.CreateDirectoryAsync(path, ct);
        public Task DeleteFileAsync(string path, CancellationToken ct) => s.DeleteFileAsync(path, ct);
        public Task DeleteDirectoryAsync(string path, CancellationToken ct) => s.DeleteDirectoryAsync(path, ct);
        public Task RenameAsync(string from, string to, CancellationToken ct) => s.RenameAsync(from, to, ct);
        public Task SetPermissionsAsync(string path, int mode, CancellationToken ct) => s.SetPermissionsAsync(path, mode, ct);
        public Task SetModifiedTimeAsync(string path, DateTime utc, CancellationToken ct) => s.SetModifiedTimeAsync(path, utc, ct);
        public ValueTask DisposeAsync() => s.DisposeAsync();
    }

    /// <summary>Reads through to the inner stream, and fails as a dropped connection once `left` bytes are read.</summary>
    private sealed class BreakingStream(Stream inner, long left) : Stream
    {
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (left <= 0) throw new IOException("connection reset");
            int n = inner.Read(buffer, offset, (int)Math.Min(count, left));
            left -= n;
            return n;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
