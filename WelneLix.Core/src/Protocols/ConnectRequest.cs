/*
 * Carries a site profile, optional password and key passphrase, and the known-hosts store into a
 * provider's session creation.
 */
using WelneLix.Core.Security;
using WelneLix.Core.Sites;

namespace WelneLix.Core.Protocols;

public sealed class ConnectRequest
{
    public required SiteProfile Site { get; init; }
    public string? Password { get; init; }
    public string? KeyPassphrase { get; init; }
    public required KnownHostsStore KnownHosts { get; init; }
}
