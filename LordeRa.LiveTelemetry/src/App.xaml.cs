/*
 * Sets up the application: three sources of unhandled exceptions are hooked to append to a crash
 * log under the storage root, an optional `--storage` argument redirects that root, and then the
 * dark title bar and host services are set up before the base startup runs. `CrashLogPath` reads
 * `Root` on every call, so once `--storage` has been applied, later crash entries go to the
 * redirected folder.
 */
using System;
using System.Windows;
using LordeRa.LiveTelemetry.Theme;
using LordeRa.LiveTelemetry.Telemetry;

namespace LordeRa.LiveTelemetry;

public partial class App : Application
{
    // A log beside the stored data, so a failure that kills the window leaves something
    // behind to look at.
    public static string CrashLogPath => System.IO.Path.Combine(Core.LordeRaStorage.Root, "crash.log");

    /// <summary>
    /// Creates the folder first, then appends a local-time stamp, the source name and the
    /// exception's full text, with a blank line between entries.
    /// </summary>
    private static void LogCrash(System.Exception exception, string source)
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(CrashLogPath)!);
            System.IO.File.AppendAllText(CrashLogPath, $"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source}\n{exception}\n\n");
        }
        catch
        {
            // Logging a crash is the last thing worth crashing over.
        }
    }

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        // Failures that otherwise kill the app without a word are logged, rather than
        // allowed to evaporate.
        System.AppDomain.CurrentDomain.UnhandledException += (_, args) => LogCrash(args.ExceptionObject as System.Exception, "AppDomain");
        DispatcherUnhandledException += (_, args) =>
        {
            LogCrash(args.Exception, "Dispatcher");
        };
        // An exception thrown on a task that nothing awaited belongs in the same log.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            LogCrash(args.Exception, "Task");
        };

        // --storage redirects the data for one launch without changing the stored setting.
        int storageAt = System.Array.IndexOf(e.Args, "--storage");
        // The flag needs a value after it; for example, `["--storage", "D:\x"]` gives index 0 with
        // length 2, so the root becomes `D:\x`, while a trailing `--storage` with no value is
        // ignored.
        if (storageAt >= 0 && e.Args.Length > storageAt + 1) Core.LordeRaStorage.Root = e.Args[storageAt + 1];

        Theme.DarkTitleBar.ApplyToAllWindows();
        Telemetry.HostServices.Register();
        base.OnStartup(e);
    }
}
