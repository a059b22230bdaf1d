using System;
using System.Threading;
using System.Threading.Tasks;

namespace DirtyTS.Core.Sessions
{
    /// <summary>The connection behind one session, whatever its kind.
    /// </summary>
    public interface ISessionTransport
    {
        /// <summary>Opens the connection.</summary>
        Task ConnectAsync(CancellationToken ct);

        /// <summary>Closes the connection.
        /// </summary>
        Task DisconnectAsync();

        /// <summary>Raised when the connection ends, with the reason.
        /// </summary>
        event Action<DropReason>? Dropped;
    }
}
