using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using RdpClient.Core;
using RdpClient.Core.Diagnostics;
using RdpClient.Core.Storage;
using RdpClient.Wpf.Services;

namespace RdpClient.Wpf;

/// <summary>
/// Application entry point. Deliberately small: it applies the saved theme, builds the window and hands control to it.
/// </summary>
public partial class App : System.Windows.Application
{
    // Single-instance guard: a second launch just brings the running window forward.
    private static Mutex? s_instanceMutex;

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hWnd);
    private const int SwRestore = 9;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // --selftest is the e2e-test launch mode (see SelfTest.cs). It never touches the running instance,
        // so the check below skips it. SelfTest.UseOwnLogFolder must run BEFORE anything logs.
        if (!e.Args.Contains("--selftest", StringComparer.OrdinalIgnoreCase))
        {
            // The mutex name has no "Global\" prefix, so only one copy runs per Windows session.
            // Whichever process creates it owns it until OnExit.
            s_instanceMutex = new Mutex(initiallyOwned: true, "RubyRemote.SingleInstance.EB7B4921-65C3-4BEB-A279-E605C5F44216", out var createdNew);
            if (!createdNew)
            {
                ActivateRunningInstance();
                Shutdown(0);
                // Returning here means a second launch never loads settings, never logs and never
                // creates a window.
                return;
            }
        }

        SelfTest.UseOwnLogFolder(e.Args);

        Log.Info($"{AppInfo.DisplayName} starting, version {AppInfo.DisplayVersion(typeof(App).Assembly)}, OS {Environment.OSVersion}");
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log.Error($"Fatal unhandled exception (terminating={args.IsTerminating}): {args.ExceptionObject}", args.ExceptionObject as Exception);
        // Errors raised on the WinForms side are reported rather than crashing with no explanation.
        // ThreadException has no args.Handled, so it just logs and shows the error.
        System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
        System.Windows.Forms.Application.ThreadException += (_, args) =>
        {
            Log.Error("Unhandled WinForms exception", args.Exception);
            (MainWindow as MainWindow)?.ShowError("Unexpected error: " + args.Exception.Message);
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error("Unobserved task exception", args.Exception);
            args.SetObserved();
        };

        // Point the WebView2 user data folder at a writable location before any web panel is created. The default is a folder
        // next to the executable, which fails under Program Files or on a locked-down machine, where the control would otherwise
        // not start at all. This has to happen ahead of WebView2's first environment creation.
        var webViewData = System.IO.Path.Combine(AppPaths.LocalDataDirectory, "WebView2");
        System.IO.Directory.CreateDirectory(webViewData);
        Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", webViewData);

        var selfTest = SelfTest.TryParse(e.Args);

        var settings = AppServices.Settings;
        settings.Load();
        // An unreadable settings file does not stop startup. It is logged and the current settings
        // are used as loaded.
        if (settings.LoadError is not null)
        {
            Log.Warn("Settings file unreadable, using defaults: " + settings.LoadError);
        }
        AppearanceService.Apply(settings.Current.Theme);
        AccentService.Apply(settings.Current.Accent);
        // Theme and accent are re-applied on the dispatcher thread, which owns the application
        // resources, whichever thread raises Changed.
        settings.Changed += (_, _) => Dispatcher.InvokeAsync(() => { AppearanceService.Apply(settings.Current.Theme); AccentService.Apply(settings.Current.Accent); });

        // The message is kept until the main window exists, because ShowError needs it.
        string? connectionLoadWarning = null;
        try
        {
            AppServices.Connections.Load();
            // Migration: connections stop owning their options and follow the defaults in Settings.
            // Runs once, here at startup, where the live defaults object is known.
            if (AppServices.Connections.NeedsOptionsMigration)
            {
                var (cleared, keptOwn) = AppServices.Connections.MigrateOptionsToDefaults(AppServices.Settings.Current);
                Log.Info($"Connection options now follow the defaults in Settings: {cleared} connection(s) use only defaults, " +
                         $"{keptOwn} keep their own settings (old file kept as connections.v1-backup.json).");
            }
        }
        catch (Exception ex)
        {
            Log.Error("Could not load connections", ex);
            connectionLoadWarning = "Could not read " + AppServices.Connections.FilePath + ": " + ex.Message;
        }

        // Seeding runs after the real connection load, so that load cannot replace the seeded data
        // before the window is built.
        if (selfTest is not null)
        {
            SelfTest.SeedData();
        }

        var main = new MainWindow { Unattended = selfTest is not null };
        MainWindow = main;
        main.Show();
        if (connectionLoadWarning is not null)
        {
            main.ShowError(connectionLoadWarning);
        }

        if (selfTest is not null)
        {
            selfTest.Run(main);
        }
        else
        {
            // Auto-lock starts only in normal runs, never in self-test mode.
            AutoLockService.Start();
        }
    }

    /// <summary>Brings an already-running instance's window forward instead of opening a second one.</summary>
    private static void ActivateRunningInstance()
    {
        try
        {
            using var self = Process.GetCurrentProcess();
            foreach (var other in Process.GetProcessesByName(self.ProcessName))
            {
                using (other)
                {
                    // This skips the current process and any process with no main window yet. Only
                    // the first match is activated.
                    if (other.Id == self.Id || other.MainWindowHandle == nint.Zero) continue;
                    // A minimised window is restored first, because SetForegroundWindow alone does
                    // not un-minimise it.
                    if (IsIconic(other.MainWindowHandle)) ShowWindow(other.MainWindowHandle, SwRestore);
                    SetForegroundWindow(other.MainWindowHandle);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // A failed switch is only logged, and this launch still shuts down.
            Log.Warn("Could not switch to the running " + AppInfo.DisplayName + ": " + ex.Message);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Info($"{AppInfo.DisplayName} exiting normally (exit code {e.ApplicationExitCode}).");
        // ReleaseMutex throws ApplicationException when this thread does not own the mutex, as in
        // a second launch, where createdNew was false. Only that case is swallowed.
        try { s_instanceMutex?.ReleaseMutex(); } catch (ApplicationException) { }
        s_instanceMutex?.Dispose();
        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("Unhandled exception", e.Exception);
        e.Handled = true;       // Keep the app alive.
        (MainWindow as MainWindow)?.ShowError("Unexpected error: " + e.Exception.Message);
    }
}
