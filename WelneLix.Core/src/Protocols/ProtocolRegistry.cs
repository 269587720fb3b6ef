/*
 * Holds protocol providers in registration order and looks them up by id or by URL scheme,
 * ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelneLix.Core.Protocols;

public sealed class ProtocolRegistry
{
    private readonly List<IProtocolProvider> _providers = new();

    public IReadOnlyList<IProtocolProvider> Providers => _providers;

    public void Register(IProtocolProvider provider)
    {
        // Duplicate ids are rejected, ignoring case, so Find and Get can match at most one
        // provider.
        if (_providers.Any(p => string.Equals(p.Id, provider.Id, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"Protocol '{provider.Id}' is already registered.");
        _providers.Add(provider);
    }

    public IProtocolProvider? Find(string id) =>
        _providers.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    public IProtocolProvider Get(string id) =>
        Find(id) ?? throw new InvalidOperationException($"No provider for protocol '{id}'.");

    /// <summary>
    /// Schemes are not checked for uniqueness at registration, so the first registered provider
    /// that lists a scheme wins.
    /// </summary>
    public IProtocolProvider? FindByScheme(string scheme) =>
        _providers.FirstOrDefault(p => p.Schemes.Any(s => string.Equals(s, scheme, StringComparison.OrdinalIgnoreCase)));
}
