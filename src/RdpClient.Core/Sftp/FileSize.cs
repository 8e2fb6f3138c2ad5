namespace RdpClient.Core.Sftp;

/// <summary>Byte counts as people read them in transfer summaries and the size column.</summary>
public static class FileSize
{
    private static readonly string[] Units = ["KB", "MB", "GB", "TB"];

    /// <summary>"1 byte", "512 bytes", "2.1 KB", "700 MB" (base 1024); a negative count reads as 0.</summary>
    public static string Format(long bytes)
    {
        if (bytes < 1024) return bytes == 1 ? "1 byte" : $"{Math.Max(bytes, 0)} bytes";
        double value = bytes;
        int unit = -1;
        do { value /= 1024; unit++; } while (Math.Round(value, 1) >= 1024 && unit < Units.Length - 1);
        return value.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " " + Units[unit];
    }
}
