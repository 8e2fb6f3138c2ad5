namespace RdpClient.Rdp;

/// <summary>
/// Everything <see cref="RdpSessionControl.Connect"/> needs for one connection, gathered by the
/// tab so the control does not read settings, connections or the vault itself.
/// </summary>
public sealed class RdpConnectOptions
{
    public string Host { get; init; } = "";
    public int Port { get; init; }
    public string? UserName { get; init; }
    public string? Domain { get; init; }
    /// <summary>Null or empty leaves the password to the control's own prompt.</summary>
    public string? Password { get; init; }
    public bool EnableNla { get; init; }
    public bool RedirectClipboard { get; init; }
    public bool RedirectDrives { get; init; }
    public bool RedirectPrinters { get; init; }
    /// <summary>When false the fixed desktop is scaled to the window (smart sizing) instead.</summary>
    public bool DynamicResolution { get; init; }
    /// <summary>The control takes its own <see cref="RdpSessionControl.ScaleFactor"/>; this records the one the tab saw.</summary>
    public double ScaleFactor { get; init; } = 1.0;
    /// <summary>0 turns auto-reconnect off; the control limits it to 0..200.</summary>
    public int AutoReconnectAttempts { get; init; }
}
