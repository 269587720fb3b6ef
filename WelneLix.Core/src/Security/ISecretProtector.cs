namespace WelneLix.Core.Security;

/// <summary>
/// Encrypts passwords and key passphrases at rest.
/// </summary>
public interface ISecretProtector
{
    /// <summary>Protect a plain-text secret.</summary>
    string Protect(string plain);

    /// <summary>Unprotect a value produced by <see cref="Protect"/>.</summary>
    string Unprotect(string protectedText);
}
