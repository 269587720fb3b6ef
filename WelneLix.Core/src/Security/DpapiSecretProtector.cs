using System.Security.Cryptography;
using System.Text;

namespace WelneLix.Core.Security;

/// <summary>
/// Windows DPAPI for the current user, as base64 text: only the same Windows account can read it
/// back. Other systems have no DPAPI and throw PlatformNotSupportedException.
/// </summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
#pragma warning disable CA1416 // DPAPI is Windows-only; elsewhere the call throws, as it should.
    public string Protect(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

    public string Unprotect(string protectedText) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser));
#pragma warning restore CA1416
}
