/*
 * Lets SSH.NET authenticate with keys held in an SSH agent, and describes the SFTP protocol
 * provider. AgentKeySource presents one agent identity as an SSH.NET key source. Its algorithm
 * entries forward every Sign call to AgentClient, so only the public blob is handled here.
 * SftpProvider reports its id, schemes, default port, auth methods and user settings.
 * CreateSession hands each connection request to a new SftpSession.
 */
using WelneLix.Core.Protocols;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;

namespace WelneLix.Protocols.Sftp;

/// <summary>
/// Private key in agent clothing: Renci's IPrivateKeySource whose Sign() sends the challenge
/// to the agent instead of signing here - the private material never enters this process.
/// </summary>
internal sealed class AgentKeySource : IPrivateKeySource
{
    public AgentKeySource(AgentClient agent, AgentClient.Identity id)
    {
        // One slot per RSA flavour the agent's key can answer for
        var type = id.KeyType;
        // An ssh-rsa key gets three entries, one per signature flag, with SHA-512 listed first.
        // Any other type, for example ssh-ed25519, gets a single entry named after the type with
        // flags 0.
        HostKeyAlgorithms = type == "ssh-rsa"
            ? [new AgentHostAlgorithm("rsa-sha2-512", agent, id, AgentClient.FlagRsaSha512),
               new AgentHostAlgorithm("rsa-sha2-256", agent, id, AgentClient.FlagRsaSha256),
               new AgentHostAlgorithm("ssh-rsa", agent, id, 0)]
            : [new AgentHostAlgorithm(type, agent, id, 0)];
    }
    public IReadOnlyCollection<HostAlgorithm> HostKeyAlgorithms { get; }
}

/// <summary>
/// Adapts SSH.NET's HostAlgorithm to the agent: the name is the signature algorithm, Data is the
/// public blob, and _flags chooses the hash the agent signs with.
/// </summary>
internal sealed class AgentHostAlgorithm : HostAlgorithm
{
    private readonly AgentClient _agent;
    private readonly AgentClient.Identity _id;
    private readonly uint _flags;

    public AgentHostAlgorithm(string name, AgentClient agent, AgentClient.Identity id, uint flags) : base(name)
    {
        _agent = agent;
        _id = id;
        _flags = flags;
    }

    /// <summary>
    /// The identity's public key blob exactly as the agent reported it, without any re-encoding.
    /// </summary>
    public override byte[] Data => _id.KeyBlob;

    // Returns the *ssh signature blob* from the agent - name string + signature string.
    public override byte[] Sign(byte[] data) => _agent.Sign(_id.KeyBlob, data, _flags);

    /// <summary>
    /// This type only produces signatures; any call to verify one throws.
    /// </summary>
    public override bool VerifySignature(byte[] data, byte[] signature)
        => throw new NotSupportedException();
}

/// <summary>SFTP over SSH.</summary>
public sealed class SftpProvider : IProtocolProvider
{
    public string Id => "sftp";
    public string DisplayName => "SFTP (SSH File Transfer)";
    public int DefaultPort => 22;
    public IReadOnlyList<string> Schemes { get; } = ["sftp", "ssh"];
    public IReadOnlyList<AuthMethod> SupportedAuth { get; } = [AuthMethod.Password, AuthMethod.AskPassword, AuthMethod.KeyFile, AuthMethod.KeyFileAndPassword, AuthMethod.Agent];

    /// <summary>
    /// Each entry gives a key, a label, a default value as a string and a help text; true/false
    /// settings also list their allowed choices, and UseAgentForwarding has no help text.
    /// </summary>
    public IReadOnlyList<ProviderSetting> Settings { get; } =
    [
        new("KnownHostsFile", "Known hosts file", "",
            "Trusted host keys, in OpenSSH known_hosts format ([host]:port supported). " +
            "Empty = %LOCALAPPDATA%\\WelneLix\\ssh\\known_hosts. First contact appends the key " +
            "to this file (TOFU); a changed key is refused until you remove the old line. Point this " +
            "anywhere - e.g. a per-server list on a USB stick - and it serves whoever has the stick."),
        new("RevokedFile", "Revoked keys file", "",
            "OpenSSH revoked_keys file: matching keys (including whole @revoked CA blocks) are refused outright."),
        new("CAFile", "Certificate authorities file", "",
            "'cert-authority ' host patterns + CA public keys: any host presenting a certificate " +
            "signed by a listed CA is trusted without its own entry."),
        new("TryKeyboardInteractive", "Try keyboard-interactive auth", "true",
            "Answer password prompts from servers (e.g. OpenSSH with PasswordAuthentication " +
            "disabled) that refuse plain password auth.", ["true", "false"]),
        new("TryPublicKey", "Try key / agent authentication", "true",
            "Publickey auth: tries agent identities first, then the selected key file, then " +
            "~/.ssh/id_ed25519, id_ecdsa, id_rsa - so a running ssh-agent or Pageant works with " +
            "no key configured.", ["true", "false"]),
        new("ServerAlive", "Keep-alive interval (seconds)", "30",
            "Sends a global keep-alive request to the server this often while the session is " +
            "otherwise idle; replies don't count as transfer traffic in the log. Prevents idle " +
            "timeouts on the other end of the connection. 0 = off."),
        new("KeyPath", "Private key file", "",
            "OpenSSH key (RSA, ECDSA or Ed25519) used when the connection uses public key authentication; " +
            "only asked for when this key is actually needed - an agent key is tried first. An OpenSSH cert (-cert.pub) is attached automatically if present."),
        new("KeyPassphrase", "Key passphrase", "",
            "Asked on demand only if the selected key is encrypted and no passphrase is set (never asked for an agent key)."),
        new("UsePagentIfPossible", "Use ssh-agent if possible", "true",
            "Use Pageant or an OpenSSH agent if either is running.", ["true", "false"]),
        new("UseAgentForwarding", "Use agent forwarding", "false", Choices: ["true", "false"]),
        new("bufferKiB", "Buffer size (KiB)", "64", "Read and write buffer of the SFTP channel, 8 to 1024 KiB."),
    ];

    /// <summary>
    /// Only builds the session object, passing along the provider itself, the request and the
    /// callbacks; no connection is made here.
    /// </summary>
    public IRemoteSession CreateSession(ConnectRequest request, ISessionCallbacks callbacks) => new SftpSession(this, request, callbacks);
}
