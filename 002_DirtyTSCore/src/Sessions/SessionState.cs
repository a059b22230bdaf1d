/*
 * Lists the states a session can be in, from not connected to disconnected.
 */
namespace DirtyTS.Core.Sessions
{
    public enum SessionState
    {
        NotConnected,
        Connecting,
        Connected,
        Resting,
        Reconnecting,
        Failed,
        Closed,
        Disconnected
    }
}
