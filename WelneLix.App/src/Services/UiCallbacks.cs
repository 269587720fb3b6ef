using System.Windows;
using WelneLix.Core.Logging;
using WelneLix.Core.Protocols;
using WelneLix.Core.Security;
using WelneLix.App.Views;

namespace WelneLix.App.Services;

/// <summary>Bridges protocol-layer prompts (host keys, passwords) to the UI thread.
/// A process-wide gate serializes dialogs opened from background threads.</summary>
public sealed class UiCallbacks(string source) : ISessionCallbacks
{
    /// <summary>
    /// There is one slot across all instances, so at most one background-thread dialog is open at a
    /// time.
    /// </summary>
    private static readonly SemaphoreSlim DialogGate = new(1, 1);

    /// <summary>Runs <paramref name="f"/> on the UI thread, holding the process-wide
    /// dialog gate while the UI thread is actually pumped.</summary>
    private static T OnUi<T>(Func<T> f)
    {
        var dispatcher = Application.Current.Dispatcher;
        // Callers already on the UI thread skip the gate. Waiting here could block the very thread
        // a gate holder needs for its Invoke.
        if (dispatcher.CheckAccess()) return f();
        // Wait OUTSIDE the Invoke: the UI thread may itself hold the gate with a dialog
        // open, and Invoke blocks that thread (nothing to pump it).
        DialogGate.Wait();
        try { return dispatcher.Invoke(f); }
        finally { DialogGate.Release(); }
    }

    public TrustDecision VerifyHostKey(HostKeyInfo key, KnownHostEntry? known)
    {
        // Only an exact stored match skips the dialog. A mismatch or an unknown key goes to the
        // user along with the known entry.
        if (AppServices.KnownHosts.Check("ssh", key.Host, key.Port, key.KeyType,
                key.FingerprintSha256) == HostKeyStatus.Match)
            return TrustDecision.AcceptAndSave;
        return OnUi(() => TrustDialog.ForHostKey(key, known));
    }

    public TrustDecision VerifyCertificate(CertificateInfo cert, KnownHostEntry? known)
    {
        if (AppServices.KnownHosts.Check("tls", cert.Host, cert.Port, "x509",
                cert.Sha256) == HostKeyStatus.Match)
            return TrustDecision.AcceptAndSave;
        return OnUi(() => TrustDialog.ForCertificate(cert, known));
    }

    public string? PromptSecret(string title, string prompt)
        => OnUi(() => InputDialog.AskSecret(title, prompt));

    public void Log(LogLevel level, string message) => Core.Logging.Log.Write(level, source, message);
}
