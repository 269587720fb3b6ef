using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelneLix.Core;

/// <summary>
/// Where the program keeps its files: %LOCALAPPDATA%\WelneLix (on Linux XDG_DATA_HOME/WelneLix).
/// Read on every call, so a changed XDG_DATA_HOME is seen at once.
/// </summary>
public static class AppPaths
{
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "WelneLix");

    // Folders are created when read, so callers can write into them straight away.
    public static string LogDirectory => Folder("logs");
    public static string EditDirectory => Folder("edit");
    public static string UserPluginDirectory => Folder("plugins");

    public static string QueueFile => Path.Combine(Root, "queue.json");
    public static string SitesFile => Path.Combine(Root, "sites.json");
    public static string KnownHostsFile => Path.Combine(Root, "known_hosts.json");
    public static string SettingsFile => Path.Combine(Root, "settings.json");

    private static string Folder(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    /// <summary>
    /// Writes a temp file beside the target and moves it over, so a crash never leaves half a file.
    /// </summary>
    public static void AtomicWrite(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, overwrite: true);
    }
}

/// <summary>The one set of JSON options every file of the program is written with.</summary>
public static class JsonOpts
{
    public static JsonSerializerOptions Default { get; } = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
