/*
 * Starts and stops the WPF application and holds the shared services in one static composition
 * root. On startup, error handlers and extra code pages are registered first.
 * AppServices.Initialize then builds the services before the main window exists, and a URL in the
 * first argument can trigger a quick connect. The AppServices properties hold null until
 * Initialize runs. ApplySettings copies user settings onto the transfer queue. On exit, Shutdown
 * persists the pending queue and the settings before disposing the services.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WelneLix.Core;
using WelneLix.Core.Editing;
using WelneLix.Core.Logging;
using WelneLix.Core.Protocols;
using WelneLix.Core.Protocols.File;
using WelneLix.Core.Plugins;
using WelneLix.Core.Security;
using WelneLix.Core.Sites;
using WelneLix.Core.Settings;
using WelneLix.Core.Transfers;
using WelneLix.Protocols.Ftp;
using WelneLix.Protocols.Sftp;
using WelneLix.App.Views;

namespace WelneLix.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Exceptions on the UI thread are logged and shown, then marked handled so the application
        // keeps running.
        DispatcherUnhandledException += OnUiException;
        AppDomain.CurrentDomain.UnhandledException += (_, a) => Log.Error("app", "Unhandled: " + a.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, a) =>
        {
            Log.Warn("app", "Unobserved task error: " + a.Exception.GetBaseException().Message);
            // Only the base exception's message is logged, and marking it observed stops further
            // escalation of the error.
            a.SetObserved();
        };

        // Makes the code pages a site may name (windows-1252, shift_jis, gb2312) available.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        // Services are built before the window is created, so the AppServices properties are
        // already set when the window is constructed.
        AppServices.Initialize();
        var window = new MainWindow();
        MainWindow = window;
        window.Show();

        if (e.Args.Length > 0 && e.Args[0].Contains("://"))
            window.ViewModel.QuickConnectFromUrl(e.Args[0]);
    }

    private void OnUiException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("app", e.Exception.ToString());
        MessageBox.Show(MainWindow, e.Exception.Message, "WelneLix - error",
            MessageBoxButton.OK, MessageBoxImage.Error);
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppServices.Shutdown();
        base.OnExit(e);
    }
}

/// <summary>Composition root: the services shared across the UI.</summary>
public static class AppServices
{
    /// <summary>
    /// Each property starts as null! and stays null until Initialize assigns it.
    /// </summary>
    public static ProtocolRegistry Registry { get; private set; } = null!;
    public static PluginLoader Plugins { get; private set; } = null!;
    public static SiteStore Sites { get; private set; } = null!;
    public static KnownHostsStore KnownHosts { get; private set; } = null!;
    public static AppSettings Settings { get; private set; } = null!;
    public static TransferQueue Queue { get; private set; } = null!;
    public static EditManager Edits { get; private set; } = null!;

    public static void Initialize()
    {
        Registry = new ProtocolRegistry();
        Registry.Register(new SftpProvider());
        Registry.Register(new FtpProvider());
        Registry.Register(new FtpesProvider());
        Registry.Register(new FtpsImplicitProvider());
        Registry.Register(new LocalFileProvider());
        // Built-in providers are registered before plugins load, and a plugin that fails to load
        // is only logged as a warning.
        Plugins = Registry.LoadPlugins();
        foreach (var loaded in Plugins.Loaded)
            Log.Info("plugins", $"Loaded {loaded.Provider.DisplayName} ({loaded.Provider.Id}) from {loaded.Path}");
        foreach (var failed in Plugins.Failed)
            Log.Warn("plugins", $"Failed to load {failed.Path}: {failed.Error}");

        Sites = new SiteStore();
        KnownHosts = new KnownHostsStore();
        Settings = AppSettings.Load();
        Queue = new TransferQueue(Settings.MaxParallelTransfers);
        // ApplySettings has to run after both Settings and Queue are assigned, because it reads
        // one and writes the other.
        ApplySettings();
        Edits = new EditManager();
        Log.Info("app", $"WelneLix {typeof(AppServices).Assembly.GetName().Version} started, data in {AppPaths.Root}");
    }

    public static void ApplySettings()
    {
        Queue.MaxParallel = Settings.MaxParallelTransfers;
        Queue.MaxRetries = Settings.MaxRetries;
        // The delay is clamped to at least one second, so a setting of 0 or -5 gives a 1-second
        // delay.
        Queue.RetryDelay = TimeSpan.FromSeconds(Math.Max(1, Settings.RetryDelaySeconds));
        Queue.PreserveTimestamps = Settings.PreserveTimestamps;
        // The value is converted from KiB to bytes in long arithmetic, so 512 KiB gives 524288
        // bytes per second.
        Queue.DownloadLimiter.BytesPerSecond = Settings.DownloadLimitKiB * 1024L;
        Queue.UploadLimiter.BytesPerSecond = Settings.UploadLimitKiB * 1024L;
    }

    /// <summary>Remember what is queued so a closed window does not silently lose it.</summary>
    public static void SaveQueue()
    {
        // Finished items and delete operations are left out, so only unfinished uploads and
        // downloads are saved.
        var remaining = Queue.Items.Where(i => !i.IsFinished && !i.IsDelete)
            .Select(i => new SavedTransfer(i.Target.SiteId, i.Direction, i.LocalPath, i.RemotePath, i.IsDirectory))
            .ToList();
        try
        {
            // When nothing is pending, the old file is deleted so a stale queue is not reloaded on
            // the next start.
            if (remaining.Count == 0)
            {
                if (File.Exists(AppPaths.QueueFile))
                    File.Delete(AppPaths.QueueFile);
                return;
            }
            AppPaths.AtomicWrite(AppPaths.QueueFile,
                System.Text.Json.JsonSerializer.Serialize(remaining, JsonOpts.Default));
        }
        catch (Exception ex) { Log.Warn("app", "Could not save the queue: " + ex.Message); }
    }

    public sealed record SavedTransfer(Guid SiteId, TransferDirection Direction, string LocalPath,
        string RemotePath, bool IsDirectory);

    public static List<SavedTransfer> LoadSavedQueue()
    {
        try
        {
            if (File.Exists(AppPaths.QueueFile))
                return System.Text.Json.JsonSerializer.Deserialize<List<SavedTransfer>>(
                    File.ReadAllText(AppPaths.QueueFile), JsonOpts.Default) ?? new List<SavedTransfer>();
        }
        catch { }
        return new List<SavedTransfer>();
    }

    public static void Shutdown()
    {
        // The queue is saved before it is disposed, because SaveQueue reads its items. Disposal
        // then waits at most three seconds, and any error it raises is ignored.
        SaveQueue();
        Settings.Save();
        Edits.Dispose();
        try { Queue.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(3)); }
        catch { }
    }
}
