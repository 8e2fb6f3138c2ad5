/*
 * Four settings enums cover theme, startup behavior, terminal colors and terminal highlighting; in
 * each, the first member is zero and so is the default value.
 */
namespace RdpClient.Core.Settings;

public enum ThemePreference
{
    System = 0,
    Light = 1,
    Dark = 2
}

public enum StartupBehavior
{
    None = 0,
    ReopenLast = 1,
    OpenSelected = 2
}

public enum TerminalColorScheme
{
    Dark = 0,
    Light = 1
}

public enum TerminalHighlight
{
    Standard = 0,
    NetworkDevices = 1,
    Off = 2
}
