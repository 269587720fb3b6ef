using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;

namespace WelneLix.Protocols.Sftp;

/// <summary>
/// Loads private keys for userauth. RSA, ECDSA (nistp256/384/521) and Ed25519 - including
/// OpenSSH-format keys - all handled by SSH.NET.
///
/// OpenSSH certificates: if the key file's "-cert.pub" companion exists it's attached.
/// </summary>
public static class KeyLoader
{
    /// <summary>
    /// Load a key, prompting for the passphrase on demand (asked only when the key turns out
    /// to be encrypted - never up front). A wrong passphrase surfaces as an exception whose
    /// message mentions the MAC; we re-prompt a few times.
    /// </summary>
    public static PrivateKeyFile Load(string path, string? passphrase, Func<string?> askPassphrase)
    {
        // %VAR% references are expanded before the tilde check, so either form can name the key.
        path = Environment.ExpandEnvironmentVariables(path);
        // Leading separators are trimmed so Path.Combine does not treat the rest as rooted:
        // "~/.ssh/id_rsa" becomes the profile folder plus ".ssh/id_rsa".
        if (path.StartsWith("~")) path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path.TrimStart('~', '/', '\\'));
        if (!File.Exists(path)) throw new FileNotFoundException("Private key file not found", path);

        // For "id_ed25519" the companion is "id_ed25519-cert.pub".
        var cert = File.Exists(path + "-cert.pub") ? path + "-cert.pub" : null;

        try
        {
            // passphrase may be null/empty for unencrypted keys - PrivateKeyFile handles that
            return Open(path, passphrase, cert);
        }
        catch (Exception ex) when (ex is SshPassPhraseNullOrEmptyException || (passphrase == null && IsBadPassphrase(ex)))
        {
            // Encrypted key: ask now
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Reached only when no passphrase was passed, or the library rejected it as null
                // or empty. A non-empty wrong passphrase from the caller propagates without a
                // prompt. There are at most three prompts.
                var input = askPassphrase();
                // Null from the callback means the user cancelled, so no further prompts follow.
                if (input == null) throw new SshAuthenticationException("Key passphrase was not entered.");
                try { return Open(path, input, cert); }
                catch (Exception e) when (IsBadPassphrase(e)) { /* wrong passphrase - try again */ }
            }
            throw new SshAuthenticationException("Wrong passphrase for the private key.");
        }
    }

    private static PrivateKeyFile Open(string path, string? passphrase, string? cert)
        => cert == null ? new PrivateKeyFile(path, passphrase) : new PrivateKeyFile(path, passphrase, cert);

    /// <summary>
    /// Matching is loose: any CryptographicException, or a message mentioning a passphrase, a
    /// MAC or the OpenSSH format's check bytes, counts as a wrong passphrase and leads to a re-prompt.
    /// </summary>
    private static bool IsBadPassphrase(Exception ex)
        => ex is SshPassPhraseNullOrEmptyException
           || ex.Message.Contains("passphrase", StringComparison.OrdinalIgnoreCase)
           || ex.Message.Contains("MAC", StringComparison.Ordinal)
           || ex.Message.Contains("check bytes", StringComparison.Ordinal)
           || ex is System.Security.Cryptography.CryptographicException;

    /// <summary>Standard places to look when the user hasn't named a key.</summary>
    public static IEnumerable<string> DefaultKeyFiles()
    {
        var ssh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
        // Probed in this order. Only existing files are yielded, lazily, so if none exist the
        // sequence is empty.
        foreach (var name in new[] { "id_ed25519", "id_ecdsa", "id_rsa" })
        {
            var p = Path.Combine(ssh, name);
            if (File.Exists(p)) yield return p;
        }
    }
}
