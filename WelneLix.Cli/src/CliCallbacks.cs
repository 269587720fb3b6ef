/*
 * Answers a session's trust and secret questions on the command line with no dialog. Each verify
 * method first records what the server presented in SeenKey or SeenCert, then decides from the
 * options in a fixed order: probe mode rejects, then a --fingerprint value alone decides, then a
 * stored entry is refused (host keys only), then --accept-new accepts and saves, else it rejects.
 * Every refusal prints its reason on stderr through Deny. Secrets come from an environment
 * variable or Program.ReadSecret, and log lines go through Program.Write.
 */
using WelneLix.Core.Logging;
using WelneLix.Core.Protocols;
using WelneLix.Core.Security;
using WelneLix.Core.Sites;
using WelneLix.Core.Transfers;

namespace WelneLix.Cli;

internal sealed class CliCallbacks : ISessionCallbacks
{
    private readonly Options _opts;
    /// <summary>
    /// When true, both verify methods record what was seen and then reject, so a probe gets the key
    /// or certificate without logging in.
    /// </summary>
    private readonly bool _probeOnly;
    public CliCallbacks(Options opts, bool probeOnly = false) { _opts = opts; _probeOnly = probeOnly; }
    public HostKeyInfo? SeenKey { get; private set; }
    public CertificateInfo? SeenCert { get; private set; }

    public TrustDecision VerifyHostKey(HostKeyInfo key, KnownHostEntry? known)
    {
        SeenKey = key;
        if (_probeOnly) return TrustDecision.Reject;
        // --fingerprint lets scripts pin a single key without any user interaction.
        if (_opts.Fingerprint != null)
            return string.Equals(_opts.Fingerprint, key.FingerprintSha256, StringComparison.Ordinal) ? TrustDecision.AcceptOnce : Deny($"fingerprint {key.FingerprintSha256} does not match --fingerprint");
        // Reached only without --fingerprint, so a pinned fingerprint is accepted even when a
        // stored entry is passed in.
        if (known != null) return Deny($"HOST KEY CHANGED for {key.Host}:{key.Port}: stored {known.Fingerprint}, got {key.FingerprintSha256}. Remove the old entry in the app (Tools > Known hosts) if this is expected.");
        if (_opts.AcceptNew)
        {
            Console.Error.WriteLine($"Trusting new host key {key.KeyType} {key.FingerprintSha256}");
            return TrustDecision.AcceptAndSave;
        }
        return Deny($"Unknown host key {key.KeyType} {key.FingerprintSha256}. Re-run with --accept-new or --fingerprint.");
    }

    public TrustDecision VerifyCertificate(CertificateInfo cert, KnownHostEntry? known)
    {
        SeenCert = cert;
        if (_probeOnly) return TrustDecision.Reject;
        // Hex certificate hashes compare case-insensitively, unlike the host key fingerprint
        // above, which must match exactly.
        if (_opts.Fingerprint != null)
            return string.Equals(_opts.Fingerprint, cert.Sha256, StringComparison.OrdinalIgnoreCase)
                ? TrustDecision.AcceptOnce : Deny("certificate does not match --fingerprint");
        // Accepting silently would log people in to anything; require explicit consent.
        if (_opts.AcceptNew)
        {
            Console.Error.WriteLine($"Trusting certificate {cert.Subject} SHA256 {cert.Sha256} ({cert.PolicyErrors})");
            return TrustDecision.AcceptAndSave;
        }
        return Deny($"Untrusted certificate {cert.Subject} ({cert.PolicyErrors}) SHA256 {cert.Sha256}. Re-run with --accept-new or --fingerprint.");
    }

    private static TrustDecision Deny(string msg) { Console.Error.WriteLine(msg); return TrustDecision.Reject; }

    public string? PromptSecret(string title, string prompt)
    {
        // Only passphrase prompts read FTX_PASSPHRASE; when it is unset the console prompt is used
        // instead.
        if (title.Contains("passphrase", StringComparison.OrdinalIgnoreCase) || prompt.Contains("Passphrase"))
        {
            var env = Environment.GetEnvironmentVariable("FTX_PASSPHRASE");
            if (env != null) return env;
        }
        return Program.ReadSecret(title + " - " + prompt);
    }
    public void Log(LogLevel level, string message) => Program.Write(level, message);
}
