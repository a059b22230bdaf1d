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
public sealed record WtSyncPlan(IReadOnlyList<Connection> Adds,
                                IReadOnlyList<(Connection Existing, Connection Updated)> Updates,
                                IReadOnlyList<Connection> Removes,
                                IReadOnlyList<TreeNode> Children, bool Reordered,
                                IReadOnlySet<Guid> AwaitingRemoval)
{
    /// <summary>
    /// Shared instance whose collections are all empty and whose Reordered flag is false.
    /// </summary>
    public static readonly WtSyncPlan Empty = new(Array.Empty<Connection>(),
                                                  Array.Empty<(Connection, Connection)>(),
                                                  Array.Empty<Connection>(), Array.Empty<TreeNode>(),
                                                  false, new HashSet<Guid>());

    /// <summary>
    /// Children and AwaitingRemoval are not consulted, so a plan whose only content is guids
    /// awaiting removal still counts as empty.
    /// </summary>
    public bool IsEmpty => Adds.Count == 0 && Updates.Count == 0 && Removes.Count == 0 && !Reordered;
    /// <summary>
    /// Reports counts only; a change of order alone shows as all zeros.
    /// </summary>
    public string Summary => $"adds {Adds.Count}, updates {Updates.Count}, removes {Removes.Count}";
}
