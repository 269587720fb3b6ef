/*
 * Offers local and network folders as the "file" protocol, which accepts only anonymous auth, and
 * creates a session rooted at a chosen folder.
 */
using System.Collections.Generic;

namespace WelneLix.Core.Protocols.File;

public sealed class LocalFileProvider : IProtocolProvider
{
    public string Id => "file";
    public string DisplayName => "Local / network folder";
    public IReadOnlyList<string> Schemes { get; } = new[] { "file" };
    public int DefaultPort => 0;
    public IReadOnlyList<AuthMethod> SupportedAuth { get; } = new[] { AuthMethod.Anonymous };
    public IReadOnlyList<ProviderSetting> Settings { get; } = new[]
    {
        new ProviderSetting("root", "Root folder", "", "Folder that appears as / on the remote side")
    };

    public IRemoteSession CreateSession(ConnectRequest request, ISessionCallbacks callbacks)
    {
        // The "root" extra setting is used when it is non-empty; otherwise the site's host field
        // serves as the root folder.
        var root = request.Site.Extra.TryGetValue("root", out var r) && r.Length > 0 ? r : request.Site.Host;
        return new LocalFileSession(root);
    }
}
