using RdpClient.Core.Settings;

namespace RdpClient.Core.Ssh;

/// <summary>Maps the keepalive setting to SSH.NET's keepalive interval.</summary>
public static class SshKeepAlive
{
    /// <summary>
    /// Disabled keepalive is an infinite interval rather than <see cref="TimeSpan.Zero"/>.
    /// </summary>
    public static TimeSpan Interval(int seconds)
    {
        int? cleaned = AppSettings.CleanKeepAlive(seconds);
        // A null or non-positive cleaned value disables keepalive instead of giving an interval.
        return cleaned is > 0 ? TimeSpan.FromSeconds(cleaned.Value) : Timeout.InfiniteTimeSpan;
    }
}
