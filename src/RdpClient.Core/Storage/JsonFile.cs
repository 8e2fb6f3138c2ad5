using System.Text.Json;
using System.Text.Json.Serialization;

namespace RdpClient.Core.Storage;

/// <summary>Small shared helpers for the JSON files.</summary>
internal static class JsonFile
{
    /// <summary>
    /// Enums are written by name, not number. These options differ from the export format's.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Deserialize a file, or return null if it doesn't exist. Throws JsonException/IOException on corruption.</summary>
    public static T? Read<T>(string path)
    {
        // A missing file gives default, which is null for reference types and the zero value for
        // structs.
        if (!File.Exists(path)) return default;
        using var stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<T>(stream, Options);
    }

    /// <summary>Write a file atomically: to a temp file first, then replace. Never leaves a half-written file.</summary>
    public static void WriteAtomic<T>(string path, T value)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var tmp = path + ".tmp";
        using (var stream = File.Create(tmp))
            JsonSerializer.Serialize(stream, value, Options);

        // Replace, retrying briefly: another process may be rewriting the same file.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                if (File.Exists(path))
                    File.Replace(tmp, path, path + ".bak", ignoreMetadataErrors: true);
                else
                    File.Move(tmp, path);
                break;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < ReplaceAttempts && File.Exists(tmp))
            {
                Thread.Sleep(25 * attempt);
            }
        }
    }

    private const int ReplaceAttempts = 8;
}
