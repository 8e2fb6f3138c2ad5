using System.Runtime.InteropServices;
using System.Windows.Threading;
using Microsoft.Win32;
using RdpClient.Core.Diagnostics;

namespace RdpClient.Wpf.Services;

/// <summary>
/// Locks the vault after <c>AutoLockMinutes</c> without input (0 is off) and, with
/// <c>LockVaultOnWindowsLock</c>, when Windows locks. Idle time comes from GetLastInputInfo: input inside
/// the Remote Desktop control or the terminal's web view never reaches WPF, but Windows sees it.
/// </summary>
public static class AutoLockService
{
    private static DispatcherTimer? _timer;

    /// <summary>Starts watching; call once, on the dispatcher. Settings changes are followed from then on.</summary>
    public static void Start()
    {
        if (_timer is not null)
            return;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _timer.Tick += (_, _) => LockWhenIdle();
        var dispatcher = _timer.Dispatcher;
        // Both events may come on another thread; the vault is locked on the dispatcher, where its
        // LockStateChanged listeners live.
        AppServices.Settings.Changed += (_, _) => dispatcher.BeginInvoke(Follow);
        SystemEvents.SessionSwitch += (_, e) =>
        {
            if (e.Reason == SessionSwitchReason.SessionLock && AppServices.Settings.Current.LockVaultOnWindowsLock)
                dispatcher.BeginInvoke(() => Lock("Windows was locked"));
        };
        Follow();
    }

    /// <summary>The timer runs only while a time limit is set.</summary>
    private static void Follow() => _timer!.IsEnabled = AppServices.Settings.Current.AutoLockMinutes > 0;

    private static void LockWhenIdle()
    {
        var minutes = AppServices.Settings.Current.AutoLockMinutes;
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        // Both counts are milliseconds since Windows started and wrap together, so the unsigned difference holds.
        if (minutes > 0 && GetLastInputInfo(ref info) && (uint)Environment.TickCount - info.Time >= minutes * 60_000u)
            Lock($"no input for {minutes} minute(s)");
    }

    private static void Lock(string why)
    {
        if (!AppServices.Vault.IsUnlocked)
            return;
        AppServices.Vault.Lock();
        Log.Info($"Vault locked: {why}.");
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);
}
