/*
 * Holds the current application settings in memory and keeps them in step with a JSON file. Load
 * reads and normalizes the file, and Save normalizes and writes before replacing Current; both
 * raise Changed afterwards. Update applies an edit through Save.
 */
using System;
using System.IO;
using System.Text.Json;
using RdpClient.Core.Storage;

namespace RdpClient.Core.Settings;

/// <summary>
/// Persisted preferences.
/// </summary>
public sealed class SettingsStore
{
    private readonly string _path;

    public SettingsStore(string? path = null) => _path = path ?? AppPaths.SettingsFile;

    public AppSettings Current { get; private set; } = new();

    public string FilePath => _path;

    /// <summary>Human-readable detail when the settings file could not be loaded.</summary>
    public string? LoadError { get; private set; }

    public event EventHandler? Changed;

    /// <summary>Loads settings, falling back to defaults if the file is missing or invalid.</summary>
    public void Load()
    {
        LoadError = null;
        AppSettings loaded;
        try
        {
            // A file that reads as null also yields defaults. Only the listed exception types are
            // caught, so any other failure propagates and leaves Current and LoadError's previous
            // state behind.
            loaded = JsonFile.Read<AppSettings>(_path) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            LoadError = ex.Message;
            loaded = new AppSettings();
        }

        loaded.Normalize();
        Current = loaded;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Save(AppSettings settings)
    {
        var normalized = settings.Clone();
        normalized.Normalize();
        // The write comes first, so if it throws, Current stays as it was and Changed is not
        // raised.
        JsonFile.WriteAtomic(_path, normalized);
        Current = normalized;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Update(Action<AppSettings> change)
    {
        // The edit goes to the result of Clone. Save then normalizes and persists it, and its
        // exceptions reach the caller.
        var copy = Current.Clone();
        change(copy);
        Save(copy);
    }
}
