namespace RdpClient.Core.Settings;

/// <summary>Effective connection options after app defaults and overrides.</summary>
public sealed record ConnectionOptions(
    bool DynamicResolution,
    bool RedirectClipboard,
    bool RedirectDrives,
    bool RedirectPrinters,
    bool EnableNla,
    string TerminalFontFamily,
    double TerminalFontSize,
    TerminalColorScheme TerminalColors,
    bool OpenFileManager,
    TerminalHighlight TerminalHighlight = TerminalHighlight.Standard,
    int SshKeepAliveSeconds = AppSettings.DefaultSshKeepAliveSeconds,
    bool SessionLog = false,
    string SessionLogFolder = "");
