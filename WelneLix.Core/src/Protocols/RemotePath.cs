/*
 * Pure string helpers for '/'-separated remote paths (join, parent, last segment, normalize) that
 * never touch any filesystem.
 */
namespace WelneLix.Core.Protocols;

/// <summary>
/// Posix path helpers for remote servers. Always '/'-separated regardless of
/// the local OS (Path.Combine would produce backslashes on Windows).
/// </summary>
public static class RemotePath
{
    public static string Combine(string dir, string name)
    {
        if (string.IsNullOrEmpty(dir)) return name;
        // Combine("/a", "/b") returns "/b", ignoring dir.
        if (name.StartsWith('/')) return name; // absolute stays absolute
        return dir.EndsWith('/') ? dir + name : dir + "/" + name;
    }

    public static string Parent(string path)
    {
        if (string.IsNullOrEmpty(path) || path == "/")
            return "/";
        // Trailing slashes go first, so "/a/b/" gives parent "/a"; idx 0 ("/a") or -1 ("a") both
        // yield root.
        var trimmed = path.TrimEnd('/');
        var idx = trimmed.LastIndexOf('/');
        return idx <= 0 ? "/" : trimmed[..idx];
    }

    public static string GetName(string path)
    {
        // "a/b/" yields "b"; a slashless name comes back whole.
        var trimmed = path.TrimEnd('/');
        var idx = trimmed.LastIndexOf('/');
        return idx < 0 ? trimmed : trimmed[(idx + 1)..];
    }

    /// <summary>Collapse duplicate slashes, resolve . and .. segments.</summary>
    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "/";
        // Backslashes also count as separators.
        path = path.Replace('\\', '/');
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var stack = new List<string>();
        foreach (var part in parts)
        {
            if (part == ".")
                continue;
            if (part == "..")
            {
                // A ".." at root is dropped, so "/../x" becomes "/x".
                if (stack.Count > 0)
                    stack.RemoveAt(stack.Count - 1);
                continue;
            }
            stack.Add(part);
        }
        // The result always starts with "/" and never ends with one except root.
        return "/" + string.Join('/', stack);
    }
}
