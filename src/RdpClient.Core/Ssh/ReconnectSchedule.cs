namespace RdpClient.Core.Ssh;

/// <summary>
/// Backoff delays for SSH session auto-reconnect. The delays spread out reconnect
/// attempts while a host is unreachable.
/// </summary>
public static class ReconnectSchedule
{
    /// <summary>Fixed delay schedule in seconds; attempts beyond the end repeat the
    /// last entry.</summary>
    private static readonly int[] Seconds = [2, 5, 10, 20, 30];

    /// <summary>How long to wait before attempt <paramref name="attempt"/> (1-based).</summary>
    public static TimeSpan DelayBefore(int attempt)
        => TimeSpan.FromSeconds(Seconds[Math.Clamp(attempt, 1, Seconds.Length) - 1]);
}
