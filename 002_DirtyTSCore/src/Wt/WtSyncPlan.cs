/*
 * Holds the outcome of comparing settings.json with the annex: connections to add, existing and
 * updated pairs, connections to remove, the child order with a flag for whether it changed, and
 * the guids awaiting removal.
 */
using DirtyTS.Core.Model;
using System;
using System.Collections.Generic;

namespace DirtyTS.Core.Wt;

/// <summary>
/// The difference between what settings.json holds and what the annex holds - adds, updates,
/// removes and child order. Diffing by guid is what helps other tools leave it alone: entries
/// without an annex counterpart are never touched.
/// </summary>
/// <param name="Adds">Local connections for profiles no tile tracks yet, in Windows Terminal order.</param>
/// <param name="Updates">Each tile whose profile changed, with the refreshed copy that takes its place.</param>
/// <param name="Removes">Tiles whose profile was missing from this read and from the one before it.</param>
/// <param name="Children">Every child of the folder after it, in the order to put them in.</param>
/// <param name="Reordered">The existing tiles had to be reordered.</param>
/// <param name="AwaitingRemoval">Profile ids missing from this read whose tiles were kept for now; the next
/// call takes them as its previously absent ids.</param>
public sealed record WtSyncPlan(IReadOnlyList<Connection> Adds,
                                IReadOnlyList<(Connection Existing, Connection Updated)> Updates,
                                IReadOnlyList<Connection> Removes,
                                IReadOnlyList<TreeNode> Children, bool Reordered,
                                IReadOnlySet<Guid> AwaitingRemoval)
{
    /// <summary>
    /// Shared instance whose collections are all empty and whose Reordered flag is false. Returned
    /// for any read that isn't Ok. Its AwaitingRemoval is empty, so a caller that passes
    /// AwaitingRemoval on to the next call restarts every pending removal.
    /// </summary>
    public static readonly WtSyncPlan Empty = new(Array.Empty<Connection>(),
                                                  Array.Empty<(Connection, Connection)>(),
                                                  Array.Empty<Connection>(), Array.Empty<TreeNode>(),
                                                  false, new HashSet<Guid>());

    /// <summary>
    /// Children and AwaitingRemoval are not consulted, so a plan whose only content is guids
    /// awaiting removal still counts as empty, yet still holds ids that must be passed on.
    /// </summary>
    public bool IsEmpty => Adds.Count == 0 && Updates.Count == 0 && Removes.Count == 0 && !Reordered;
    /// <summary>
    /// Reports counts only; a change of order alone shows as all zeros.
    /// </summary>
    public string Summary => $"adds {Adds.Count}, updates {Updates.Count}, removes {Removes.Count}";
}
