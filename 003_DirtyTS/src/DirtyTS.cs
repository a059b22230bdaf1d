/*
 * Works out the version string the running program reports, and hands startup to the installer's
 * hooks before the WPF application is built and run. AppVersion reads the version once, on first
 * use, into a static property. Main runs the hooks, decides on a failure whether to carry on, then
 * creates and runs App.
 */
using System.Reflection;
using DirtyTS.Diagnostics;

namespace DirtyTS;

/// <summary>
/// The version the running file says it is, taken from its informational
/// version without any build metadata.
/// </summary>
public static class AppVersion
{
    /// <summary>The dotted version, without a revision; "0.0.0" when none is recorded.</summary>
    public static string Current { get; } = Read();

    private static string Read()
    {
        // GetEntryAssembly can return null when there is no managed entry point, and the assembly
        // holding this class is used then.
        var assembly = System.Reflection.Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly;
        var informational = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // Build metadata follows a '+', so "1.4.2+abc123" yields "1.4.2". A value that is only
            // metadata trims to empty and falls through to the assembly version.
            var plus = informational.IndexOf('+');
            var core = (plus >= 0 ? informational[..plus] : informational).Trim();
            if (core.Length > 0) return core;
        }

        var version = assembly.GetName().Version;
        // An unset build number reads as -1, so version 1.4 gives "1.4.0" and not "1.4.-1".
        return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
    }
}

/// <summary>
/// Entry point. Velopack's startup hooks run here before anything else, so
/// installed state is handled before the window opens.
///
/// A failure there does not stop the application from running; it is written
/// to the log.
/// </summary>
public static class Program
{
    [System.STAThread]
    public static void Main(string[] args)
    {
        try
        {
            // Startup hooks only; updates are not applied automatically.
            Velopack.VelopackApp.Build()
                .SetAutoApplyOnStartup(false)
                .Run();
        }
        catch (Exception hookFailure)
        {
            AppLog.Write("installer startup hooks failed: " + AppLog.Describe(hookFailure));

            // A launch made only to run an installer hook does not open the
            // application.
            if (args.Any(a => a.StartsWith("--veloapp-", StringComparison.OrdinalIgnoreCase)))
            {
                // On a hook failure, the application opens only when the launch carried no
                // "--veloapp-" argument.
                return;
            }
        }

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
