using System.Text.Json;
using WelneLix.Core.Security;

namespace WelneLix.Core.Sites;

/// <summary>
/// The saved sites, as JSON in AppPaths.SitesFile. Passwords and passphrases are kept only as the
/// protector's text.
/// </summary>
public sealed class SiteStore
{
    private readonly string _path;
    private readonly ISecretProtector _protector;
    private readonly object _gate = new();
    private readonly List<SiteProfile> _sites;

    public SiteStore(string? path = null, ISecretProtector? protector = null)
    {
        _path = path ?? AppPaths.SitesFile;
        _protector = protector ?? new DpapiSecretProtector();
        // A missing file is an empty list.
        _sites = File.Exists(_path)
            ? JsonSerializer.Deserialize<List<SiteProfile>>(File.ReadAllText(_path), JsonOpts.Default) ?? new()
            : new();
    }

    public IReadOnlyList<SiteProfile> Sites
    {
        get { lock (_gate) return _sites.ToList(); }
    }

    public SiteProfile? Get(Guid id)
    {
        lock (_gate) return _sites.FirstOrDefault(s => s.Id == id);
    }

    /// <summary>Inserts the site, or replaces the one with its Id, and writes the file.</summary>
    public void Save(SiteProfile site)
    {
        lock (_gate)
        {
            var i = _sites.FindIndex(s => s.Id == site.Id);
            if (i >= 0) _sites[i] = site;
            else _sites.Add(site);
            Write();
        }
    }

    public void Delete(Guid id)
    {
        lock (_gate)
        {
            _sites.RemoveAll(s => s.Id == id);
            Write();
        }
    }

    public void SetPassword(SiteProfile site, string plain) => site.ProtectedPassword = _protector.Protect(plain);
    public void SetKeyPassphrase(SiteProfile site, string plain) => site.ProtectedKeyPassphrase = _protector.Protect(plain);

    /// <summary>Null when none is stored.</summary>
    public string? GetPassword(SiteProfile site) => site.ProtectedPassword is { } p ? _protector.Unprotect(p) : null;
    public string? GetKeyPassphrase(SiteProfile site) => site.ProtectedKeyPassphrase is { } p ? _protector.Unprotect(p) : null;

    /// <summary>The sites as JSON, without their passwords and passphrases.</summary>
    public string Export(IEnumerable<SiteProfile> sites) => JsonSerializer.Serialize(sites.Select(s =>
    {
        var copy = s.Clone();
        copy.ProtectedPassword = null;
        copy.ProtectedKeyPassphrase = null;
        return copy;
    }).ToList(), JsonOpts.Default);

    /// <summary>Saves each site of the JSON; one whose Id is taken gets a new one. Returns the count.</summary>
    public int Import(string json)
    {
        var sites = JsonSerializer.Deserialize<List<SiteProfile>>(json, JsonOpts.Default) ?? new();
        foreach (var site in sites)
        {
            if (Get(site.Id) != null) site.Id = Guid.NewGuid();
            Save(site);
        }
        return sites.Count;
    }

    private void Write() => AppPaths.AtomicWrite(_path, JsonSerializer.Serialize(_sites, JsonOpts.Default));
}
