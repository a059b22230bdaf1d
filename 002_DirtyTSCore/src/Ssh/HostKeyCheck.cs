namespace DirtyTS.Core.Ssh
{
    /// <summary>
    /// Whether the host key seen on this connection is already trusted, and if not,
    /// why. The difference between a host nobody trusted yet (<c>Unknown</c>) and one
    /// whose key just changed (<c>Mismatch</c>) is the difference between a normal
    /// first-contact prompt and a line the user is asked to stop and read.
    /// </summary>
    public enum HostKeyCheck
    {
        /// <summary>Nothing stored for this host yet.</summary>
        Unknown,
        /// <summary>Stored, and the key that just arrived is the one that was stored.</summary>
        Match,
        /// <summary>Stored, and the key that just arrived is not the one that was stored.</summary>
        Mismatch
    }
}
