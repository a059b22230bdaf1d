using System.Threading;
using System.Threading.Tasks;

namespace DirtyTS.Core.Updates
{
    /// <summary>Checks for a newer version of the app and downloads it.</summary>
    public interface IUpdateSource
    {
        /// <summary>Whether the installer put this copy in place.</summary>
        bool IsInstalled { get; }

        /// <summary>This copy's own version.</summary>
        string CurrentVersion { get; }

        /// <summary>Looks for a newer version.</summary>
        Task<string?> CheckForNewerAsync(CancellationToken ct);

        /// <summary>Downloads the newer version.</summary>
        /// <param name="ct">Cancels the download.</param>
        Task DownloadAsync(CancellationToken ct);

        /// <summary>The version that <see cref="DownloadAsync"/> last staged, or
        /// <c>null</c> if nothing has been staged yet.</summary>
        string? PendingVersion { get; }
    }
}
