using System.Runtime.CompilerServices;
using WelneLix.Core.Protocols;
using WelneLix.Core.Protocols.File;
using WelneLix.Core.Security;
using WelneLix.Core.Sites;
using WelneLix.Core.Transfers;

namespace WelneLix.Tests;

/// <summary>Points AppPaths at a temp folder before any test reads it, and makes temp folders.</summary>
public static class TestEnv
{
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "welnelix-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    public static void Init()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    /// <summary>The checkout's root folder, found from the test binaries upwards.</summary>
    public static readonly string RepoRoot = FindRoot();

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "WelneLix.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public static string TempDir(string name = "t")
    {
        var dir = Path.Combine(DataHome, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes a file and gives it a last-write time.</summary>
    public static void WriteAt(string path, string text, DateTime utc)
    {
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, utc);
    }

    public static ConnectRequest Request(SiteProfile site, string? password = null, string? passphrase = null, KnownHostsStore? known = null) => new()
    {
        Site = site,
        Password = password,
        KeyPassphrase = passphrase,
        KnownHosts = known ?? new KnownHostsStore(Path.Combine(TempDir("kh"), "known_hosts.json")),
    };

    /// <summary>A TransferTarget over a local folder, as the file protocol serves it.</summary>
    public static TransferTarget LocalTarget(string root, int max = 2) =>
        new(new LocalFileProvider(), Request(new SiteProfile { Name = "local", Protocol = "file", Host = root }), new TestCallbacks(), max);

    /// <summary>Enqueues the items while paused, so Drained fires only once all of them are done.</summary>
    public static async Task RunAsync(TransferQueue q, params TransferItem[] items)
    {
        var drained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        q.Drained += () => drained.TrySetResult();
        q.Pause();
        q.EnqueueRange(items);
        q.Resume();
        await drained.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    public static async Task WaitUntil(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not reached");
            await Task.Delay(20);
        }
    }
}

/// <summary>Records what a session asks of its host and answers as told.</summary>
public sealed class TestCallbacks : ISessionCallbacks
{
    public TrustDecision Decision { get; set; } = TrustDecision.AcceptAndSave;
    public List<string?> Secrets { get; } = new();
    public List<string> Prompts { get; } = new();
    public List<(HostKeyInfo Key, KnownHostEntry? Known)> HostKeys { get; } = new();
    public List<(CertificateInfo Cert, KnownHostEntry? Known)> Certificates { get; } = new();
    public List<(LogLevel Level, string Message)> Lines { get; } = new();

    public TrustDecision VerifyHostKey(HostKeyInfo key, KnownHostEntry? known)
    {
        lock (HostKeys) HostKeys.Add((key, known));
        return Decision;
    }

    public TrustDecision VerifyCertificate(CertificateInfo cert, KnownHostEntry? known)
    {
        lock (Certificates) Certificates.Add((cert, known));
        return Decision;
    }

    public string? PromptSecret(string title, string prompt)
    {
        lock (Prompts)
        {
            Prompts.Add(title + " " + prompt);
            if (Secrets.Count == 0) return null;
            var next = Secrets[0];
            Secrets.RemoveAt(0);
            return next;
        }
    }

    public void Log(LogLevel level, string message)
    {
        lock (Lines) Lines.Add((level, message));
    }
}

/// <summary>Keeps what is reported, on the reporting thread (Progress&lt;T&gt; would post it later).</summary>
public sealed class Recorder<T> : IProgress<T>
{
    public List<T> Values { get; } = new();
    public void Report(T value)
    {
        lock (Values) Values.Add(value);
    }
}
