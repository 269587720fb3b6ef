using System.Net;
using System.Security.Cryptography;
using System.Text;
using WelneLix.Core;
using WelneLix.Core.Settings;
using WelneLix.Core.Transfers;
using WelneLix.Core.Updates;
using Xunit;

namespace WelneLix.Tests;

/// <summary>The Core parts only the desktop app uses: its settings and the update check.</summary>
public class AppCoreTests
{
    [Fact]
    public void SettingsFallBackToDefaultsAndSurviveASave()
    {
        Directory.CreateDirectory(AppPaths.Root);
        File.Delete(AppPaths.SettingsFile);
        var fresh = AppSettings.Load();
        Assert.Equal((3, 3, 3, true, OverwriteAction.Ask, true, true, 2), (fresh.MaxParallelTransfers, fresh.MaxRetries,
            fresh.RetryDelaySeconds, fresh.PreserveTimestamps, fresh.DefaultOverwrite, fresh.RestoreQueueOnStart, fresh.CheckForUpdates,
            fresh.SyncTimeToleranceSeconds));

        File.WriteAllText(AppPaths.SettingsFile, "{ not json");
        Assert.Equal(3, AppSettings.Load().MaxParallelTransfers);

        fresh.MaxParallelTransfers = 7;
        fresh.DefaultOverwrite = OverwriteAction.Resume;
        fresh.SkippedVersion = "9.9";
        fresh.Save();
        var back = AppSettings.Load();
        Assert.Equal((7, OverwriteAction.Resume, "9.9"), (back.MaxParallelTransfers, back.DefaultOverwrite, back.SkippedVersion));
        File.Delete(AppPaths.SettingsFile);
    }

    [Fact]
    public async Task UpdateCheckReadsTheManifestAndVerifiesTheDownload()
    {
        var installer = RandomNumberGenerator.GetBytes(300_000);
        var port = SshServer.FreePort();
        var prefix = $"http://127.0.0.1:{port}/";
        string? manifest = null;
        using var listener = new HttpListener { Prefixes = { prefix } };
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                var body = ctx.Request.Url!.AbsolutePath == "/setup.exe" ? installer : manifest is null ? null : Encoding.UTF8.GetBytes(manifest);
                ctx.Response.StatusCode = body is null ? 404 : 200;
                if (body is not null)
                {
                    ctx.Response.ContentLength64 = body.Length;
                    await ctx.Response.OutputStream.WriteAsync(body);
                }
                ctx.Response.Close();
            }
        });
        UpdateChecker.ManifestUrl = prefix + "update.json";
        var current = UpdateChecker.CurrentVersion;
        string Manifest(Version v, string sha) =>
            $$$"""{"version":"{{{v}}}","notes":"Faster","mandatory":true,"installer":{"url":"{{{prefix}}}setup.exe","sha256":"{{{sha}}}"}}""";

        Assert.Null(await UpdateChecker.CheckAsync());

        manifest = Manifest(current, "00");
        Assert.False((await UpdateChecker.CheckAsync())!.IsNewer);

        var sha = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant();
        manifest = Manifest(new Version(current.Major + 1, 0), sha);
        var info = (await UpdateChecker.CheckAsync())!;
        Assert.True(info.IsNewer);
        Assert.Equal(("Faster", true), (info.Manifest.Notes, info.Manifest.Mandatory));

        var progress = new Recorder<double>();
        var file = await UpdateChecker.DownloadAsync(info.Build, progress);
        Assert.StartsWith(AppPaths.Root, file);
        Assert.Equal(installer, File.ReadAllBytes(file));
        Assert.Equal(100, progress.Values[^1]);
        Assert.True(progress.Values.Count > 1);

        // A download that does not match its SHA-256 is refused and not kept.
        info.Build.Sha256 = new string('0', 64);
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateChecker.DownloadAsync(info.Build, new Recorder<double>()));
        Assert.False(File.Exists(file));
    }
}
