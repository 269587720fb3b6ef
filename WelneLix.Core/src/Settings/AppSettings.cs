using System.Text.Json;
using WelneLix.Core.Transfers;

namespace WelneLix.Core.Settings;

/// <summary>The desktop app's settings, as JSON in AppPaths.SettingsFile.</summary>
public sealed class AppSettings
{
    public int MaxParallelTransfers { get; set; } = 3;
    public int MaxRetries { get; set; } = 3;
    public int RetryDelaySeconds { get; set; } = 3;
    public bool PreserveTimestamps { get; set; } = true;
    /// <summary>0 means no limit.</summary>
    public int DownloadLimitKiB { get; set; }
    public int UploadLimitKiB { get; set; }
    public string LastLocalDirectory { get; set; } = "";
    public OverwriteAction DefaultOverwrite { get; set; } = OverwriteAction.Ask;
    public bool ShowHiddenFiles { get; set; }
    /// <summary>Empty means the program the system opens the file with.</summary>
    public string EditorPath { get; set; } = "";
    public bool AutoUploadEdits { get; set; }
    public bool RestoreQueueOnStart { get; set; } = true;
    public bool CheckForUpdates { get; set; } = true;
    public DateTime? LastUpdateCheckUtc { get; set; }
    public string? SkippedVersion { get; set; }
    public int SyncTimeToleranceSeconds { get; set; } = 2;

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile), JsonOpts.Default) ?? new();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { }
        return new();
    }

    public void Save() => AppPaths.AtomicWrite(AppPaths.SettingsFile, JsonSerializer.Serialize(this, JsonOpts.Default));
}
