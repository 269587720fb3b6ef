namespace WelneLix.Core.Sites;

/// <summary>FTP data-connection modes.</summary>
public enum FtpDataMode
{
    /// <summary>Passive: the client connects to a port the server announces.</summary>
    Passive,

    /// <summary>Passive with extended data connections (EPSV).</summary>
    ExtendedPassive,

    /// <summary>Server connects back to us.</summary>
    Active,

    /// <summary>Automatic selection.</summary>
    Auto
}
