using RdpClient.Core.Security;
using RdpClient.Core.Settings;
using RdpClient.Core.Storage;

namespace RdpClient.Wpf.Services;

/// <summary>
/// The program's shared stores, one of each. Each is created on first use, not at type load: the stores
/// take their file paths when built, and <c>--selftest</c> moves the data folder
/// (<see cref="AppPaths.DataDirectoryOverride"/>) before anything touches them.
/// </summary>
public static class AppServices
{
    private static readonly Lazy<SettingsStore> s_settings = new(() => new SettingsStore());
    private static readonly Lazy<ConnectionStore> s_connections = new(() => new ConnectionStore());
    private static readonly Lazy<EncryptedVault> s_vault = new(() => new EncryptedVault());
    private static readonly Lazy<KnownHostsStore> s_knownHosts = new(() => new KnownHostsStore());

    public static SettingsStore Settings => s_settings.Value;

    public static ConnectionStore Connections => s_connections.Value;

    public static EncryptedVault Vault => s_vault.Value;

    /// <summary>Shared by every SSH session, so a host key trusted in one tab is known in the next.</summary>
    public static KnownHostsStore KnownHosts => s_knownHosts.Value;
}
