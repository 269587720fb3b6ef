using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelneLix.Core.Protocols;
using WelneLix.Core.Security;

namespace WelneLix.App.Views;

/// <summary>Asks whether to trust a server's host key or certificate; closing the window rejects.</summary>
public static class TrustDialog
{
    public static TrustDecision ForHostKey(HostKeyInfo key, KnownHostEntry? known) =>
        Ask("Host key", $"{key.Host}:{key.Port}",
            $"Key type:  {key.KeyType} ({key.KeyBits} bits)\nSHA256:    {key.FingerprintSha256}\nMD5:       {key.FingerprintMd5}", known);

    public static TrustDecision ForCertificate(CertificateInfo cert, KnownHostEntry? known) =>
        Ask("Server certificate", $"{cert.Host}:{cert.Port}",
            $"Subject:   {cert.Subject}\nIssuer:    {cert.Issuer}\n" +
            $"Valid:     {cert.NotBefore.ToLocalTime():yyyy-MM-dd} to {cert.NotAfter.ToLocalTime():yyyy-MM-dd}\n" +
            $"Errors:    {cert.PolicyErrors}\nSHA-256:   {cert.Sha256}\nSHA-1:     {cert.Thumbprint}", known);

    private static TrustDecision Ask(string what, string server, string details, KnownHostEntry? known)
    {
        var w = DialogKit.Make(known is null ? $"Unknown {what.ToLowerInvariant()}" : $"{what} CHANGED", 600);
        var decision = TrustDecision.Reject;

        var p = new StackPanel { Margin = new Thickness(16) };
        p.Children.Add(DialogKit.Text(known is null
            ? $"{server} is not known yet. Compare its fingerprint with the one the server's owner gives you before you trust it."
            : $"The {what.ToLowerInvariant()} of {server} has CHANGED since {known.AddedUtc.ToLocalTime():yyyy-MM-dd}. " +
              "Someone may be intercepting the connection, or the server was reinstalled.", true, known is null ? null : Brushes.DarkRed));
        p.Children.Add(DialogKit.Mono(details));
        if (known is not null)
            p.Children.Add(DialogKit.Mono($"Stored:    {known.KeyType} {known.Fingerprint}"));

        void Pick(TrustDecision d)
        {
            decision = d;
            w.DialogResult = d != TrustDecision.Reject;
        }
        p.Children.Add(DialogKit.Buttons(
            // A changed key is never trusted by just pressing Enter.
            DialogKit.Btn("Trust and remember", () => Pick(TrustDecision.AcceptAndSave), isDefault: known is null),
            DialogKit.Btn("Connect once", () => Pick(TrustDecision.AcceptOnce)),
            DialogKit.Btn("Cancel", () => Pick(TrustDecision.Reject), isCancel: true)));
        w.Content = p;

        w.ShowDialog();
        return decision;
    }
}
