using System.Text;

namespace WelneLix.Core.Protocols;

/// <summary>
/// Unix permission mode conversions shared by every protocol — FTP servers report
/// it as an octal string, SFTP carries the same bits in an attribute word.
/// </summary>
public static class UnixMode
{
    /// <summary>"rwxr-xr-x" style string, including the sticky/setuid/setgid bits.</summary>
    public static string ToSymbolic(int mode, bool isDir = false, bool isLink = false)
    {
        // One type character plus three triads gives exactly 10 characters.
        var sb = new StringBuilder(10);
        sb.Append(isLink ? 'l' : isDir ? 'd' : '-');
        Triad(6, 0x800, 's');   // user, setuid
        Triad(3, 0x400, 's');   // group, setgid
        Triad(0, 0x200, 't');   // other, sticky
        return sb.ToString();

        void Triad(int shift, int special, char setChar)
        {
            var bits = (mode >> shift) & 7;
            sb.Append((bits & 4) != 0 ? 'r' : '-');
            sb.Append((bits & 2) != 0 ? 'w' : '-');
            var exec = (bits & 1) != 0;
            var sp = (mode & special) != 0;
            // A special bit with execute shows lowercase s/t; without execute it shows uppercase.
            // Mode 0x800 alone gives "---S------".
            sb.Append(sp
                ? (exec ? setChar : char.ToUpperInvariant(setChar))
                : (exec ? 'x' : '-'));
        }
    }

    /// <summary>
    /// Masked to the 12 permission bits and padded to three digits. Mode 0x1ED gives "755"; mode 36
    /// gives "044".
    /// </summary>
    public static string ToOctal(int mode) => Convert.ToString(mode & 0xfff, 8).PadLeft(3, '0');

    public static bool TryParseOctal(string text, out int mode)
    {
        mode = 0;
        var trimmed = text.Trim();
        // Both "644" and "0644" are accepted, and four digits carry special bits such as "4755".
        // Empty text or five digits return false.
        if (trimmed.Length is < 3 or > 4) return false;
        foreach (var ch in trimmed)
        {
            if (ch is < '0' or > '7') return false;
            mode = mode * 8 + (ch - '0');
        }
        return true;
    }
}
