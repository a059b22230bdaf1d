/*
 * Holds the fixed timing the checker passes to TimeProvider.CreateTimer: FirstCheck as the due
 * time after Start, and Interval as the period between later ticks. A check still running when a
 * tick arrives is joined, not repeated.
 */
namespace DirtyTS.Core.Updates;

public static class UpdateSchedule
{
    public const string SourceUrl = "https://updates.example/dirtyts/releases";

    /// <summary>
    /// How long after startup the first check happens — "quietly at startup", so
    /// a sluggish or absent network at launch only delays the check, never the app's first
    /// paint. The timer's one deadline: after that, UpdateSchedule.Interval.
    /// </summary>
    public static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The gap between checks — "quietly once a day".
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(24);
}
