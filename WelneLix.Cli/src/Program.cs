/*
 * Parses the ftx command line, runs one command through CliApp and turns the outcome into a
 * process exit code. Main first strips every recognised flag out of the argument list with Take
 * and TakeValue, so what remains is the command word followed by its positional arguments. It then
 * registers the built-in protocol providers, loads plugins and runs the command under a token that
 * Ctrl+C cancels. Exit codes are whatever the command returns, 0 for help, 2 from Fail for usage
 * mistakes, 130 on cancellation and 1 for any other exception. Write and ReadSecret are console
 * helpers that CliCallbacks also uses.
 */
using System.Text;
using WelneLix.Core.Logging;
using WelneLix.Core.Plugins;
using WelneLix.Core.Protocols;
using WelneLix.Core.Protocols.File;
using WelneLix.Core.Security;
using WelneLix.Core.Transfers;
using WelneLix.Protocols.Ftp;
using WelneLix.Protocols.Sftp;

namespace WelneLix.Cli;

/// <summary>
/// ftx - WelneLix on the command line.
///
/// Everything is resolved from an URL:
///   sftp://user@host:port/remote/path  or the name of a saved site + a path.
/// </summary>
public static class Program
{
    private const string Usage = @"ftx - WelneLix command line

Usage:
  ftx probe  <url>                         show the SSH host key / TLS certificate, no login
  ftx ls     <url>                         list a remote folder
  ftx get    <url-of-file> [local-path]    download (resumes partial files)
  ftx put    <local-file>  <url-of-dir-or-file>
  ftx sync   up|down <local-dir> <url-of-dir> [--delete] [--dry-run]
  ftx rm     <url>
  ftx mkdir  <url>
  ftx chmod  <octal> <url>
  ftx selftest <url-of-writable-dir>        upload, list, resume, download, compare, chmod, rename, delete
  ftx sites                                list saved sites (from the desktop app)
  ftx protocols                            list protocol providers (built-in + plugins)

<url> is protocol://user@host[:port]/path with protocol sftp, ftp, ftpes (explicit TLS), ftps (implicit TLS),
or the name of a saved site followed by a path, e.g. ""site:FiniteHost/sites"".

Options:
  --password-env VAR   read the password from environment variable VAR (default FTX_PASSWORD)
  --ask-password       prompt for the password on the console
  --key FILE           private key (.ppk or OpenSSH); passphrase from FTX_PASSPHRASE or prompt
  --agent              use Pageant / OpenSSH agent keys
  --accept-new         trust and save unknown host keys/certificates (first use)
  --fingerprint FP     accept only this host key (SHA256:...) or certificate SHA-256 (hex)
  --parallel N         parallel transfers for sync (default 3)
  --limit KIB          speed limit in KiB/s
  -v                   verbose protocol log";

    /// <summary>
    /// Set once in Main from -v; Write uses it to show lines below Info and protocol traffic, and
    /// the catch in Main to print the full exception.
    /// </summary>
    private static bool _verbose;

    public static async Task<int> Main(string[] argv)
    {
        // Invariant culture on both the current thread and new threads keeps number and date
        // formatting independent of the user's locale.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        // Makes the code pages a site may name (windows-1252, shift_jis, gb2312) available.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var args = argv.ToList();
        // Help is checked before flag parsing, so -h is only recognised as the first argument.
        if (args.Count == 0 || args[0] is "-h" or "--help" or "help") { Console.WriteLine(Usage); return 0; }
        // Flags are removed wherever they appear, so ftx -v ls x and ftx ls x -v parse the same.
        _verbose = Take(args, "-v");
        // Each TakeValue removes its flag and the following word. An unparsable or absent
        // --parallel or --limit value falls back to 3 or 0, e.g. --parallel four gives 3.
        var opts = new Options {
            PasswordEnv = TakeValue(args, "--password-env") ?? "FTX_PASSWORD",
            AskPassword = Take(args, "--ask-password"),
            Key = TakeValue(args, "--key"),
            Agent = Take(args, "--agent"),
            AcceptNew = Take(args, "--accept-new"),
            Fingerprint = TakeValue(args, "--fingerprint"),
            Parallel = int.TryParse(TakeValue(args, "--parallel"), out var par) ? par : 3,
            LimitKiB = int.TryParse(TakeValue(args, "--limit"), out var lim) ? lim : 0,
            Delete = Take(args, "--delete"),
            DryRun = Take(args, "--dry-run"),
        };
        Log.FileLevel = LogLevel.Info;

        // Built-in providers plus plugins.
        var registry = new ProtocolRegistry();
        registry.Register(new SftpProvider());
        registry.Register(new FtpProvider());
        registry.Register(new FtpesProvider());
        registry.Register(new FtpsImplicitProvider());
        registry.Register(new LocalFileProvider());
        var plugins = registry.LoadPlugins();
        foreach (var failure in plugins.Failed)
            Console.Error.WriteLine($"plugin {failure.Path}: {failure.Error}");

        // Checked again because the arguments may have been only flags, e.g. ftx -v.
        if (args.Count == 0) return Fail("Missing command. Run ftx --help.");
        var cmd = args[0]; args.RemoveAt(0);
        var app = new CliApp(registry, opts);
        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive so the running command sees the token, unwinds,
        // and Main returns 130 from the cancellation catch.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        try
        {
            // Arg throws ArgumentException for a missing positional, which the general catch below
            // reports with exit code 1 rather than the usage code 2.
            return cmd switch
            {
                "probe" => await app.Probe(Arg(args, 0), cts.Token),
                "ls" => await app.List(Arg(args, 0), cts.Token),
                "get" => await app.Get(Arg(args, 0), args.ElementAtOrDefault(1), cts.Token),
                "put" => await app.Put(Arg(args, 0), Arg(args, 1), cts.Token),
                "sync" => await app.Sync(Arg(args, 0), Arg(args, 1), Arg(args, 2), cts.Token),
                "rm" => await app.Simple(Arg(args, 0), (s, path, ct) => s.StatAsync(path, ct).ContinueWith(async t =>
                {
                    // A null stat result is treated as a file. Only a reported directory is
                    // deleted recursively; a link to one is deleted as a file, as RemoteOps does.
                    if (t.Result is { IsDirectory: true, IsSymlink: false }) await RemoteOps.DeleteRecursiveAsync(s, path, ct);
                    else await s.DeleteFileAsync(path, ct);
                }, ct).Unwrap(), cts.Token),
                "mkdir" => await app.Simple(Arg(args, 0), RemoteOps.EnsureDirectoryAsync, cts.Token),
                "chmod" => UnixMode.TryParseOctal(Arg(args, 0), out var bits)
                    ? await app.Simple(Arg(args, 1), (s, path, ct) => s.SetPermissionsAsync(path, bits, ct), cts.Token)
                    : Fail("chmod needs an octal mode like 644"),
                "selftest" => await app.SelfTest(Arg(args, 0), cts.Token),
                "sites" => app.ListSites(),
                "protocols" => app.Protocols(plugins),
                _ => Fail($"Unknown command '{cmd}'. Run ftx --help."),
            };
        }
        catch (OperationCanceledException) { Console.Error.WriteLine("Cancelled."); return 130; }
        catch (Exception ex)
        {
            Console.Error.WriteLine("error: " + ex.GetType().Name + ": " + ex.Message);
            if (_verbose) Console.Error.WriteLine(ex);
            return 1;
        }
    }

    private static string Arg(List<string> a, int i) =>
        a.ElementAtOrDefault(i) ?? throw new ArgumentException("Missing argument. Run ftx --help.");
    private static int Fail(string msg) { Console.Error.WriteLine(msg); return 2; }

    internal static void Write(LogLevel level, string msg)
    {
        // Messages below Info are shown only with -v.
        if (level < LogLevel.Info && !_verbose) return;
        // Command and Response lines are hidden without -v even when their level is not below
        // Info.
        if (level is LogLevel.Command or LogLevel.Response && !_verbose) return;
        var color = level switch { LogLevel.Warning => ConsoleColor.Yellow, LogLevel.Error => ConsoleColor.Red, _ => ConsoleColor.DarkGray };
        // The previous color is restored after each line; log output goes to stderr, apart from
        // stdout.
        var prev = Console.ForegroundColor; Console.ForegroundColor = color;
        Console.Error.WriteLine(msg);
        Console.ForegroundColor = prev;
    }

    internal static string? ReadSecret(string prompt)
    {
        // With redirected input the line is read without a prompt and returned as is, or null at
        // end of input.
        if (Console.IsInputRedirected) return Console.ReadLine();
        Console.Error.Write(prompt + " ");
        var sb = new StringBuilder();
        while (true)
        {
            // intercept: true keeps typed characters off the screen; Escape returns null as a
            // cancel, Backspace drops the last character, and any other key appends its KeyChar.
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter) break;
            if (key.Key == ConsoleKey.Escape) { Console.Error.WriteLine(); return null; }
            if (key.Key == ConsoleKey.Backspace) { if (sb.Length > 0) sb.Length--; }
            else sb.Append(key.KeyChar);
        }
        Console.Error.WriteLine();
        return sb.ToString();
    }

    /// <summary>
    /// List.Remove drops only the first occurrence, so a repeated flag stays among the positional
    /// arguments.
    /// </summary>
    private static bool Take(List<string> a, string flag) => a.Remove(flag);
    private static string? TakeValue(List<string> a, string flag)
    {
        var i = a.IndexOf(flag);
        // A flag given as the last word has no value, so null is returned and the flag stays in
        // the list.
        if (i < 0 || i + 1 >= a.Count) return null;
        var v = a[i + 1];
        a.RemoveRange(i, 2);
        return v;
    }
}

/// <summary>
/// Command-line settings, filled once in Main through init-only properties and handed to CliApp and
/// CliCallbacks.
/// </summary>
internal sealed class Options
{
    public string PasswordEnv { get; init; } = "FTX_PASSWORD";
    public bool AskPassword { get; init; }
    public string? Key { get; init; }
    public bool Agent { get; init; }
    public bool AcceptNew { get; init; }
    public string? Fingerprint { get; init; }
    public int Parallel { get; init; } = 3;
    public int LimitKiB { get; init; }
    public bool Delete { get; init; }
    public bool DryRun { get; init; }
}
