/*
 * Connects to a running SSH agent and uses its request/reply protocol to list the keys it holds
 * and have it sign data. TryOpen probes the agent sources in turn and wraps the first one that
 * answers as a transact delegate. For a socket or pipe, FromStream adds a big-endian length prefix
 * to each message. For Pageant, the framed request goes through a shared file mapping and a window
 * message. RequestIdentities and Sign build the messages, call the delegate under a lock, and
 * parse the replies with SshReader.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace WelneLix.Protocols.Sftp;

/// <summary>
/// Client for ssh-agent. Agents are tried in this order:
///
/// - $SSH_AUTH_SOCK: a Unix domain socket, or on Windows possibly a named pipe path.
/// - Windows: the OpenSSH agent on the "\\.\pipe\openssh-ssh-agent" named pipe, which speaks
///   the standard agent wire format.
/// - Windows: Pageant. Pageant does NOT speak the wire protocol - it takes WM_COPYDATA
///   windows messages, with the request/reply in a file mapping named in the payload.
/// </summary>
public sealed class AgentClient : IDisposable
{
    public string Kind { get; }
    /// <summary>
    /// The delegate adds and strips the length prefix, so callers pass and receive bare messages
    /// whose first byte is the message type.
    /// </summary>
    private readonly Func<byte[], byte[]> _transact;   // one request/reply on the wire format
    /// <summary>
    /// The stream the delegate talks over, closed by Dispose; it is null for Pageant, which opens
    /// and closes its mapping on every call.
    /// </summary>
    private readonly IDisposable? _resource;
    /// <summary>
    /// Serialises calls to _transact, because on a stream a reply must be fully read before the
    /// next request is written.
    /// </summary>
    private readonly object _gate = new();

    private AgentClient(string kind, Func<byte[], byte[]> transact, IDisposable? resource)
    {
        Kind = kind;
        _transact = transact;
        _resource = resource;
    }

    /// <summary>Try to reach an agent; null if none is running. Reason says what was tried.</summary>
    public static AgentClient? TryOpen(out string reason)
    {
        // Holds one failure message per source tried; these are joined into reason only when no
        // agent is found, and on success reason stays empty.
        var tried = new List<string>();
        reason = "";

        var auth = Environment.GetEnvironmentVariable("SSH_AUTH_SOCK");
        if (!string.IsNullOrEmpty(auth))
        {
            try
            {
                // A failed connection throws, and the catch records why and falls through to the
                // Windows sources, so a stale SSH_AUTH_SOCK doesn't end the search.
                return FromStream("SSH_AUTH_SOCK", OpenSocketOrPipe(auth));
            }
            catch (Exception ex) { tried.Add($"SSH_AUTH_SOCK: {ex.Message}"); }
        }

        if (OperatingSystem.IsWindows())
        {
            // OpenSSH for Windows: the agent on the named pipe
            try
            {
                var pipe = new NamedPipeClientStream(".", "openssh-ssh-agent", PipeDirection.InOut);
                // Waits at most 500 ms; a timeout throws and is recorded like any other failure.
                pipe.Connect(500);
                return FromStream("OpenSSH agent", pipe);
            }
            catch (Exception ex) { tried.Add($"OpenSSH agent: {ex.Message}"); }

            // Pageant - the traditional PuTTY/WinSCP agent
            if (Pageant.IsRunning())
                return new AgentClient("Pageant", Pageant.Transact, null);
            // Pageant gets no resource, since its Transact holds nothing open between calls.
            tried.Add("Pageant: not running");
        }
        reason = string.Join("; ", tried);
        return null;
    }

    private static Stream OpenSocketOrPipe(string path)
    {
        // $SSH_AUTH_SOCK on Windows is sometimes a path to the named pipe
        if (path.StartsWith(@"\\.\pipe\", StringComparison.OrdinalIgnoreCase))
        {
            // path[9..] drops the nine-character \\.\pipe\ prefix, because NamedPipeClientStream
            // takes the bare pipe name; for example, \\.\pipe\openssh-ssh-agent becomes
            // openssh-ssh-agent.
            var p = new NamedPipeClientStream(".", path[9..], PipeDirection.InOut);
            p.Connect(500);
            return p;
        }
        var sock = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        // On a failed connect the socket is disposed before the rethrow; on success the
        // NetworkStream owns it and closes it when disposed.
        try { sock.Connect(new UnixDomainSocketEndPoint(path)); }
        catch { sock.Dispose(); throw; }
        return new NetworkStream(sock, ownsSocket: true);
    }

    private static AgentClient FromStream(string kind, Stream stream)
    {
        // The stream is both captured by the closure and passed as the resource, so disposing the
        // client closes the connection the delegate uses.
        return new AgentClient(kind, req =>
        {
            // wire format: uint32 length + message; reply: uint32 length + message
            var frame = new byte[4 + req.Length];
            // Example: the one-byte request {11} goes out as 00 00 00 01 0B.
            BinaryPrimitives.WriteInt32BigEndian(frame, req.Length);
            req.CopyTo(frame, 4);
            stream.Write(frame);
            stream.Flush();
            var len4 = new byte[4];
            // ReadExactly throws if the agent closes the connection partway through a reply.
            stream.ReadExactly(len4);
            int len = BinaryPrimitives.ReadInt32BigEndian(len4);
            // A zero, negative (high bit set) or over-256-KiB length is rejected before anything
            // is allocated; a positive length also guarantees callers a reply[0].
            if (len <= 0 || len > 256 * 1024) throw new IOException("Bad agent reply length");
            var reply = new byte[len];
            stream.ReadExactly(reply);
            return reply;
        }, stream);
    }

    // ---- protocol messages ---------------------------------------------

    public sealed record Identity(byte[] KeyBlob, string Comment)
    {
        public string KeyType
        {
            get
            {
                // A key blob starts with its type as an SSH string: a 4-byte big-endian length,
                // then ASCII text. For example, 00 00 00 0B followed by eleven bytes yields
                // ssh-ed25519.
                int len = (int)BinaryPrimitives.ReadUInt32BigEndian(KeyBlob.AsSpan());
                return Encoding.ASCII.GetString(KeyBlob, 4, len);
            }
        }
    }

    private const byte MsgRequestIdentities = 11;
    private const byte MsgIdentitiesAnswer = 12;
    private const byte MsgSignRequest = 13;
    private const byte MsgSignResponse = 14;
    /// <summary>
    /// Sign flags that ask the agent for an RSA signature using SHA-256 or SHA-512; 0 requests the
    /// key's default signature.
    /// </summary>
    public const uint FlagRsaSha256 = 2, FlagRsaSha512 = 4;

    public IReadOnlyList<Identity> RequestIdentities()
    {
        byte[] reply;
        lock (_gate) reply = _transact([MsgRequestIdentities]);
        // Any other reply type, such as a failure, becomes an IOException instead of being parsed.
        if (reply[0] != MsgIdentitiesAnswer) throw new IOException("Agent refused to list keys");
        var r = new SshReader(reply, 1);
        // After the type byte the reply holds a uint32 count, then for each key a length-prefixed
        // blob and a length-prefixed comment decoded as UTF-8.
        int n = r.ReadInt();
        var list = new List<Identity>(n);
        for (int i = 0; i < n; i++) list.Add(new Identity(r.ReadBytes(), Encoding.UTF8.GetString(r.ReadBytes())));
        return list;
    }

    public byte[] Sign(byte[] keyBlob, byte[] data, uint flags)
    {
        // The request is the type byte, the key blob and the data as SSH strings, then a
        // big-endian uint32 flags word; the transact delegate adds the outer length.
        var ms = new MemoryStream();
        ms.WriteByte(MsgSignRequest);
        WriteString(ms, keyBlob);
        WriteString(ms, data);
        var f = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(f, flags);
        ms.Write(f);

        byte[] reply;
        lock (_gate) reply = _transact(ms.ToArray());
        if (reply[0] != MsgSignResponse) throw new IOException("Agent refused to sign (key locked or confirmation denied)");
        var r = new SshReader(reply, 1);
        return r.ReadBytes();   // ssh signature blob: string type + string blob
    }

    /// <summary>
    /// Writes an SSH string. For example, a 3-byte array becomes 00 00 00 03 followed by the three
    /// bytes.
    /// </summary>
    private static void WriteString(Stream s, byte[] b)
    {
        var len = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(len, b.Length);
        s.Write(len);
        s.Write(b);
    }

    /// <summary>
    /// Only a stream-based client holds a resource, so for Pageant this does nothing.
    /// </summary>
    public void Dispose() => _resource?.Dispose();

    /// <summary>
    /// Cursor over a reply buffer. It reads big-endian uint32 values and length-prefixed byte
    /// strings, and moves _pos past each item it reads.
    /// </summary>
    private ref struct SshReader
    {
        private readonly byte[] buf;
        private int _pos;
        public SshReader(byte[] buf, int pos) { this.buf = buf; _pos = pos; }
        public int ReadInt()
        {
            var v = (int)BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(_pos));
            _pos += 4;
            return v;
        }
        public byte[] ReadBytes()
        {
            int n = ReadInt();
            // Copies the bytes out, so each result is a separate array rather than a view of the
            // reply.
            var result = buf.AsSpan(_pos, n).ToArray();
            _pos += n;
            return result;
        }
    }

    /// <summary>
    /// Talks to Pageant through Win32. The request is written into a named shared-memory mapping,
    /// and the mapping's name is sent to the Pageant window in a WM_COPYDATA message. Pageant
    /// writes its reply into the same mapping.
    /// </summary>
    private static class Pageant
    {
        private const uint AgentCopyDataId = 0x804e50ba;
        private const int WmCopyData = 0x004A;
        /// <summary>
        /// Size of the mapping; a request or reply, including its 4-byte length prefix, has to fit
        /// inside it.
        /// </summary>
        private const int AgentMaxMsgLen = 256 * 1024;

        [StructLayout(LayoutKind.Sequential)]
        private struct CopyDataStruct { public IntPtr dwData; public int cbData; public IntPtr lpData; }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string cls, string? name);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref CopyDataStruct lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr attrs, uint protect, uint sizeHigh, uint sizeLow, string? name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr MapViewOfFile(IntPtr h, uint access, uint offHigh, uint offLow, nuint bytes);

        [DllImport("kernel32.dll")]
        private static extern bool UnmapViewOfFile(IntPtr addr);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// Checks for a window whose class and title are both Pageant.
        /// </summary>
        public static bool IsRunning() => FindWindow("Pageant", "Pageant") != IntPtr.Zero;

        public static byte[] Transact(byte[] request)
        {
            // The window is looked up on every call, so a Pageant that has exited since TryOpen
            // gives a clear error.
            var window = FindWindow("Pageant", "Pageant");
            if (window == IntPtr.Zero) throw new IOException("Pageant is not running");

            // The name combines the thread id and process id as 8 hex digits each, so calls from
            // different threads or processes use different mappings.
            var mapName = "PageantRequest" + Environment.CurrentManagedThreadId.ToString("x8")
                        + Environment.ProcessId.ToString("x8");
            // A file handle of -1 makes the mapping backed by the paging file, AgentMaxMsgLen
            // bytes long.
            var map = CreateFileMapping(new IntPtr(-1), IntPtr.Zero, 0x04 /*PAGE_READWRITE*/, 0, AgentMaxMsgLen, mapName);
            if (map == IntPtr.Zero) throw new IOException("CreateFileMapping failed: " + Marshal.GetLastWin32Error());
            try
            {
                const uint FileMapWriteRead = 0x0002 | 0x0004;
                // A byte count of zero maps the whole mapping.
                var view = MapViewOfFile(map, FileMapWriteRead, 0, 0, UIntPtr.Zero);
                try
                {
                    // Pageant wants the request length (4 bytes, big-endian) + the message
                    var msg = new byte[4 + request.Length];
                    BinaryPrimitives.WriteInt32BigEndian(msg, request.Length);
                    request.CopyTo(msg, 4);
                    Marshal.Copy(msg, 0, view, msg.Length);

                    // Pageant receives the mapping name as a NUL-terminated ASCII string, and
                    // cbData counts the terminator.
                    var mapBytes = Encoding.ASCII.GetBytes(mapName + "\0");
                    var fileName = Marshal.AllocHGlobal(mapBytes.Length);
                    try
                    {
                        Marshal.Copy(mapBytes, 0, fileName, mapBytes.Length);
                        var cds = new CopyDataStruct
                        {
                            dwData = new IntPtr(unchecked((int)AgentCopyDataId)),
                            cbData = mapBytes.Length,
                            lpData = fileName,
                        };
                        // SendMessage returns only after Pageant has handled the message, so the
                        // reply is already in the view; a zero result means it refused.
                        if (SendMessage(window, WmCopyData, IntPtr.Zero, ref cds) == IntPtr.Zero)
                            throw new IOException("Pageant rejected the request");

                        var len4 = new byte[4];
                        Marshal.Copy(view, len4, 0, 4);
                        int len = BinaryPrimitives.ReadInt32BigEndian(len4);
                        // The upper bound leaves room for the 4-byte prefix, so reading len bytes
                        // from view + 4 stays inside the mapping.
                        if (len <= 0 || len > AgentMaxMsgLen - 4) throw new IOException("Bad Pageant reply");
                        var reply = new byte[len];
                        Marshal.Copy(view + 4, reply, 0, len);
                        return reply;
                    }
                    finally { Marshal.FreeHGlobal(fileName); }
                }
                finally { UnmapViewOfFile(view); }
            }
            finally { CloseHandle(map); }
        }
    }
}
