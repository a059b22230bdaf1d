/*
 * Defines the state the checker publishes: a kind, the running version, the staged version and two
 * timestamps. The checker replaces it whole with with-expressions rather than editing it.
 */
using System.Diagnostics.CodeAnalysis;

namespace DirtyTS.Core.Updates;

/// <summary>What an update check or download came to.</summary>
public enum UpdateStatusKind
{
    /// <summary>This copy wasn't installed by the installer.</summary>
    NotInstalled,     // no install the checker may update — updates are off
    /// <summary>No newer version is available.</summary>
    UpToDate,         // the last check found nothing newer
    /// <summary>A newer version was downloaded and staged.</summary>
    Downloaded,       // a newer release is downloaded and applies at restart
    /// <summary>
    /// The update service couldn't be reached or read. Entering this kind clears NewVersion, while
    /// LastSuccess keeps the time of the last good check.
    /// </summary>
    CouldNotCheck,    // the last check or download failed
}

/// <summary>
/// What the checker knows: the running version, a downloaded release waiting for a restart,
/// and when a check last ran and last succeeded. Immutable; published whole by the checker.
/// </summary>
public sealed record UpdateStatus(
    UpdateStatusKind Kind,
    string CurrentVersion,
    string? NewVersion,
    DateTimeOffset? LastChecked,
    DateTimeOffset? LastSuccess);
