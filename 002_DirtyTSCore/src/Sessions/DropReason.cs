namespace DirtyTS.Core.Sessions
{
    /// <summary>Why a session dropped, across every transport.</summary>
    public enum DropReason { UserRequested, AuthFailed, Network, RemoteEnded }
}
