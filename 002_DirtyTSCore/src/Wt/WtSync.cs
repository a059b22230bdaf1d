/*
 * Reconciles a managed folder's connection tiles with one Windows Terminal read, then applies the
 * result. Plan builds the new child list without mutating anything: refreshed tiles are replaced
 * by snapshot copies, profiles whose ids are unknown in the tree become new connections, and
 * tracked tiles are re-sorted into the read's order while other children keep their slots. Removal
 * takes two calls: a tile missing once only appears in AwaitingRemoval, and it is removed when a later
 * call receives those ids as previouslyAbsent and finds the tile missing again.
 */
using DirtyTS.Core.Model;
using DirtyTS.Core.Tree;

namespace DirtyTS.Core.Wt;

/// <summary>
/// Reconciles a managed folder with what <see cref="WtProfileReader"/> found.
///
/// A tile is matched to its profile by <see cref="LocalOptions.ProfileGuid"/>, not by name or
/// position: two profiles can share a name and a command line. A tile's name and launch fields
/// always are the profile's; everything else on the tile is left as it was.
/// </summary>
public static class WtSync
{
    /// <summary>
    /// Works out the folder's new children without touching it.
    /// <paramref name="log"/> receives a line for each profile skipped because its id is already used
    /// elsewhere in the tree; <paramref name="collisionsLogged"/>, when given, keeps each such id from
    /// being logged more than once. <paramref name="previouslyAbsent"/> holds the ids the last call
    /// found missing: a tile is removed only when its profile is missing again.
    /// </summary>
    public static WtSyncPlan Plan(Folder managed, WtReadResult result, TreeIndex index,
        Action<string>? log = null, IReadOnlySet<Guid>? previouslyAbsent = null,
        ISet<Guid>? collisionsLogged = null)
    {
        if (result is not WtReadResult.Ok ok) // an unsearched or failed read changes nothing
            return WtSyncPlan.Empty;
        log ??= _ => { };

        var kids = managed.Children;
        var synced = new Dictionary<Guid, Connection>();
        // TryAdd keeps only the first connection per profile id. Later duplicates are never
        // tracked, so they are not refreshed, reordered or removed, and they keep their slots.
        foreach (var c in kids.OfType<Connection>())
            if (c.Local.ProfileGuid is { } id) synced.TryAdd(id, c);

        // A tile is tracked when it is the first connection in the folder linked to its profile.
        bool IsTracked(TreeNode n) =>
            n is Connection { Local.ProfileGuid: { } g } c && ReferenceEquals(synced[g], c);

        var listed = new HashSet<Guid>();
        var added = new List<(Connection Item, int Pos)>();
        var replaced = new List<(Connection Existing, Connection Updated)>();
        // Keyed by object identity, so the lookup finds exactly the refreshed tile instance,
        // however Connection defines equality.
        var replacement = new Dictionary<Connection, Connection>(ReferenceEqualityComparer.Instance);
        // Where each listed profile is, in Windows Terminal's order; a guid twice in the list counts once.
        var pos = new Dictionary<Guid, int>();
        foreach (var p in ok.Profiles.OrderBy(x => x.Order))
        {
            // A collided guid is never added to listed, so a repeat of it reaches the collision
            // branch again. There, collisionsLogged, if given, suppresses the second log line.
            if (listed.Contains(p.Guid)) continue;
            if (synced.TryGetValue(p.Guid, out var tile))
            {
                listed.Add(p.Guid);
                // Positions run 0, 1, 2 over listed profiles only, so skipped collisions leave no
                // gaps.
                pos[p.Guid] = pos.Count;
                if (!Differs(tile, p)) continue;
                // The tile itself stays untouched. Its copy reaches Children through replacement,
                // and the pair recorded here holds the original tile and then the copy.
                var copy = TreeCopy.Snapshot(tile);
                copy.Type = ConnectionType.Local; // so it compares equal to `p` next time
                Fill(copy, p);
                replaced.Add((tile, copy));
                replacement[tile] = copy;
            }
            else if (index.Find(p.Guid) is { } held)
            {
                // The id is already taken by another item in the tree: a new card would be a second one of it.
                if (collisionsLogged is null || collisionsLogged.Add(p.Guid))
                    log($"wt sync: skipped profile \"{p.Name}\": its id is already used by another item in the tree");
            }
            else
            {
                listed.Add(p.Guid);
                // The new connection's Id is the same guid that index.Find was just checked
                // against.
                var item = new Connection { Id = p.Guid, Type = ConnectionType.Local };
                Fill(item, p);
                added.Add((item, pos.Count));
                pos[p.Guid] = pos.Count;
            }
        }

        // Only a complete read can tell a deleted profile from one it didn't reach, and a tile is only
        // removed once its profile has been missing from two reads in a row.
        var removable = ok.Complete
            ? kids.Where(IsTracked).Cast<Connection>()
                .Where(c => !listed.Contains(c.Local.ProfileGuid!.Value) && !ok.Kept.Contains(c.Local.ProfileGuid!.Value)).ToList()
            : [];
        // A null previouslyAbsent removes nothing. An incomplete read leaves removable empty, so
        // stillAbsent is empty as well.
        var removed = removable.Where(c => previouslyAbsent?.Contains(c.Local.ProfileGuid!.Value) ?? false).ToList();
        var stillAbsent = removable.Except(removed).Select(c => c.Local.ProfileGuid!.Value).ToHashSet();
        var removedFromTree = removed.ToHashSet<object>(ReferenceEqualityComparer.Instance);

        var kept = kids.Where(k => !removedFromTree.Contains(k)).ToList();

        var order = new List<(Connection Item, double Key, bool Existing)>();
        // boundary is the position of the last listed tile seen so far. It starts at -1, so
        // unlisted tiles before any listed one sort ahead of position 0.
        double boundary = -1;
        int ties = 0;
        foreach (var node in kept)
        {
            if (node is not Connection tile || !IsTracked(tile)) continue;
            // A tile whose profile wasn't listed stays right after the listed tile before it, in its current order.
            var key = pos.TryGetValue(tile.Local.ProfileGuid!.Value, out var at)
                ? boundary = at
                : boundary + 1e-6 * ++ties;
            // Example: kept tiles A (pos 2), X (unlisted) and B (pos 0) get keys 2, 2.000001 and
            // 0, so the sort gives B, A, X. Because ties never resets, unlisted tiles keep their
            // current relative order.
            order.Add((tile, key, true));
        }
        // New items carry integer positions that differ from every listed tile's, so they
        // interleave in the read's order.
        foreach (var (item, position) in added) order.Add((item, position, false));

        var sorted = order.OrderBy(k => k.Key).ToList();
        var tiles = sorted.Select(k => k.Existing ? replacement.GetValueOrDefault(k.Item, k.Item) : k.Item).ToList<TreeNode>();

        // Tracked tiles fill the places tracked tiles held, in sorted order; everything else keeps its place.
        var children = new List<TreeNode>(kept.Count + added.Count);
        // Example: kept is [F, A], with folder F and A at pos 1, and new N is at pos 0. The sorted
        // tiles are N, A, so F keeps slot 0, N takes A's slot and A is appended. Tiles beyond the
        // tracked slots, one per added item, always go last.
        var next = 0;
        foreach (var node in kept)
            children.Add(IsTracked(node) ? tiles[next++] : node);
        children.AddRange(tiles.Skip(next));

        // Compares only the existing tiles' relative order. Additions, refreshes and removals
        // reach IsEmpty through their own lists.
        var changed = !sorted.Where(e => e.Existing).Select(e => e.Item)
            .SequenceEqual(order.Where(e => e.Existing).Select(e => e.Item));

        return new WtSyncPlan(
            added.OrderBy(a => a.Pos).Select(a => a.Item).ToList(),
            replaced,
            removed,
            children,
            changed,
            stillAbsent);
    }

    /// <summary>
    /// plan.Children was built from the folder's children as they were when Plan ran. Any change
    /// made to the folder in between is overwritten.
    /// </summary>
    public static void Apply(Folder managed, WtSyncPlan plan)
    {
        if (plan.IsEmpty) return;
        managed.Children.Clear();
        managed.Children.AddRange(plan.Children);
    }

    /// <summary>Everything a profile decides about a tile, in one place so adding a field to profiles later is one line.</summary>
    private static bool Differs(Connection c, WtProfile p) =>
        c.Type != ConnectionType.Local || c.Name != p.Name
        || c.Local.CommandLine != p.CommandLine || c.Local.StartingDirectory != p.StartingDirectory
        || c.Local.Elevated != p.Elevated;

    /// <summary>
    /// Also writes ProfileGuid, which Differs never compares because tiles are matched by it.
    /// </summary>
    private static void Fill(Connection c, WtProfile p)
    {
        c.Name = p.Name;
        c.Local.CommandLine = p.CommandLine;
        c.Local.StartingDirectory = p.StartingDirectory;
        c.Local.Elevated = p.Elevated;
        c.Local.ProfileGuid = p.Guid;
    }
}
