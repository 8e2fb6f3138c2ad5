/*
 * Resolves where the client stores its files. Connections, settings and known hosts go under the
 * roaming data folder. Vault state and session logs go under machine-local app data. Setting
 * DataDirectoryOverride moves all of them into one folder. Reading either directory property
 * creates that folder if needed.
 */
using System;
using System.IO;

namespace RdpClient.Core.Storage;

public static class AppPaths
{
    /// <summary>
    /// When non-null, this replaces the roaming root and also pulls vault state and session logs
    /// out of local app data into it.
    /// </summary>
    public static string? DataDirectoryOverride { get; set; }
    /// <summary>
    /// Roaming app data directory, which may sync across computers.
    /// </summary>
    public static string DataDirectory
    {
        get
        {
            var root = DataDirectoryOverride
                ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "RubyRemote");
            // Directory.CreateDirectory is a no-op for an existing folder, so every read ensures
            // the folder exists before callers write there.
            Directory.CreateDirectory(root);
            return root;
        }
    }

    /// <summary>
    /// Machine-local app data directory for files that contain user-specific
    /// credentials or machine-specific security material.
    /// </summary>
    public static string LocalDataDirectory
    {
        get
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RubyRemote");
            Directory.CreateDirectory(root);
            return root;
        }
    }

    public static string VaultStateFile
        => DataDirectoryOverride is null
            ? Path.Combine(LocalDataDirectory, "vault.state")
            : Path.Combine(DataDirectory, "vault.state");

    public static string ConnectionsFile
        => Path.Combine(DataDirectory, "connections.json");

    public static string SettingsFile
        => Path.Combine(DataDirectory, "settings.json");

    /// <summary>
    /// Unlike the directory properties, this getter does not create the session-logs folder, so
    /// callers must create it before writing.
    /// </summary>
    public static string DefaultSessionLogDirectory
        => DataDirectoryOverride is null
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RubyRemote",
                "session-logs")
            : Path.Combine(DataDirectoryOverride, "session-logs");

    public static string KnownHostsFile
        => Path.Combine(DataDirectory, "known_hosts.json");
}
