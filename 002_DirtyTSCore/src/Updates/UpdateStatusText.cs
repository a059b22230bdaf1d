/*
 * Turns an UpdateStatus into the single status line, choosing the wording first by Kind and then
 * by which optional fields are set.
 */
namespace DirtyTS.Core.Updates;

/// <summary>The one line that tells the user an <see cref="UpdateStatus"/>.</summary>
public static class UpdateStatusText
{
    /// <summary>
    /// The discard arm covers values outside the four named kinds, such as an integer cast to the
    /// enum.
    /// </summary>
    public static string For(UpdateStatus s) => s.Kind switch
    {
        UpdateStatusKind.NotInstalled => "Version " + s.CurrentVersion + " · Updates off (not installed)",
        UpdateStatusKind.UpToDate => s.LastChecked is { } checkedAt
            ? $"Version {s.CurrentVersion} · Up to date (checked {Time(checkedAt)})"
            : "Version " + s.CurrentVersion + " · Not checked yet",
        UpdateStatusKind.Downloaded => s.NewVersion is { } version
            ? "Update " + version + " downloaded — applies when you restart DirtyTS"
            : "Update downloaded — applies when you restart DirtyTS",
        UpdateStatusKind.CouldNotCheck => s.LastSuccess is { } success
            ? "Couldn't check for updates (last success " + Time(success) + ")"
            : "Couldn't check for updates (no successful check yet)",
        _ => "Version " + s.CurrentVersion,
    };

    /// <summary>
    /// Converts to the machine's local time zone before formatting, e.g. 14:05 UTC shows as 16:05
    /// on a UTC+2 machine. The fixed pattern keeps the current culture from changing the order of
    /// the fields.
    /// </summary>
    private static string Time(DateTimeOffset t) => t.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
}
