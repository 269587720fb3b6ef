/*
 * Runs one FTP server process shared by every test in the "ftpd" collection and kills it on
 * dispose. The constructor first creates a fresh self-signed certificate and records its SHA-256
 * hash, so tests can compare it with what sessions report. It then starts the Python server
 * script, passing the root, both ports, the certificate, the key and the credentials as arguments.
 * It returns only once both ports accept connections. Site builds a matching profile, choosing the
 * implicit port only for "ftps".
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using WelneLix.Core.Protocols;
using WelneLix.Core.Sites;
using Xunit;

namespace WelneLix.Tests;

/// <summary>
/// tests/ftpserver.py (pyftpdlib) on 127.0.0.1: plain FTP and FTPES on Port, implicit FTPS on
/// ImplicitPort, serving Root with a self-signed certificate made by openssl.
/// </summary>
public sealed class FtpServer : IDisposable
{
    public const string User = "ftpuser", Password = "ftp-secret";
    public readonly string Root = TestEnv.TempDir("ftproot");
    /// <summary>
    /// Both ports are chosen before the server starts and are handed to it as arguments.
    /// </summary>
    public readonly int Port = SshServer.FreePort(), ImplicitPort = SshServer.FreePort();
    /// <summary>The certificate's SHA-256 as hex, as sessions report it.</summary>
    public readonly string CertSha256;
    private readonly Process _server;

    public FtpServer()
    {
        var dir = TestEnv.TempDir("ftpcert");
        string cert = Path.Combine(dir, "cert.pem"), key = Path.Combine(dir, "key.pem");
        SshServer.Run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=localhost",
            "-keyout", key, "-out", cert);
        // Convert.ToHexString gives upper-case hex of the certificate hash.
        CertSha256 = Convert.ToHexString(X509CertificateLoader.LoadCertificateFromFile(cert).GetCertHash(HashAlgorithmName.SHA256));
        var psi = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in new[] { Path.Combine(TestEnv.RepoRoot, "tests", "ftpserver.py"), Root, Port.ToString(),
                     ImplicitPort.ToString(), cert, key, User, Password })
            psi.ArgumentList.Add(a);
        _server = Process.Start(psi)!;
        // The handlers discard every line. Reading both redirected streams asynchronously keeps
        // the child process from stalling on a full pipe.
        _server.ErrorDataReceived += (_, _) => { };
        _server.OutputDataReceived += (_, _) => { };
        _server.BeginErrorReadLine();
        _server.BeginOutputReadLine();
        // Waiting here means the first test cannot race the server's startup.
        SshServer.WaitForPort(Port);
        SshServer.WaitForPort(ImplicitPort);
    }

    /// <summary>
    /// An anonymous profile leaves User empty. The port follows the protocol: implicit FTPS uses
    /// the second port, and ftp and ftpes share the first.
    /// </summary>
    public SiteProfile Site(string protocol, AuthMethod auth = AuthMethod.Password, FtpDataMode mode = FtpDataMode.Passive) => new()
    {
        Name = "ftpd", Protocol = protocol, Host = "127.0.0.1", Port = protocol == "ftps" ? ImplicitPort : Port,
        User = auth == AuthMethod.Anonymous ? "" : User, Auth = auth, FtpDataMode = mode,
    };

    /// <summary>
    /// Kill stops the server without waiting for it to exit.
    /// </summary>
    public void Dispose() => _server.Kill();
}

/// <summary>
/// As a collection fixture, a single FtpServer is built for every class in "ftpd" and handed to
/// each through its constructor.
/// </summary>
[CollectionDefinition("ftpd")]
public class FtpCollection : ICollectionFixture<FtpServer>;
