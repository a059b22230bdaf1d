/*
 * Tracks expanded folder ids in two sets. _user is loaded from the saved ids and is the only set
 * that gets saved. _visible is a copy made by BeginFilter that replaces _user until EndFilter.
 * Reads and user toggles both go to whichever set is current, so clicks made while filtering land
 * in the copy and are lost when the filter ends. Changed fires only when _user actually changes.
 */
namespace DirtyTS.Core.Tree;
using System;
using System.Collections.Generic;

/// <summary>
/// Which folders in the tree are expanded. The user's own state is kept apart from the
/// view a filter opens up, so ending the filter puts everything back as the user left it.
/// </summary>
public sealed class ExpansionState
{
    private readonly HashSet<Guid> _user;
    /// <summary>The filtered view while a filter is active; null otherwise.</summary>
    private HashSet<Guid>? _visible;

    public ExpansionState(IEnumerable<Guid> saved)
    {
        _user = new HashSet<Guid>(saved);
    }

    /// <summary>Raised when the user's own state changes — never for the filtered view.</summary>
    public event Action? Changed;

    public bool IsFiltering => _visible is not null;

    public bool IsExpanded(Guid folderId) => (_visible ?? _user).Contains(folderId);

    public void SetByUser(Guid folderId, bool expanded) => SetManyByUser([folderId], expanded);

    public void SetManyByUser(IEnumerable<Guid> folderIds, bool expanded)
    {
        var set = _visible ?? _user;
        bool changed = false;
        foreach (var folderId in folderIds)
            changed |= expanded ? set.Add(folderId) : set.Remove(folderId);
        if (changed && _visible is null) Changed?.Invoke();
    }

    /// <summary>The filtered view starts from the user's state and doesn't touch it — clearing the search puts everything back exactly as the user left it.</summary>
    public void BeginFilter()
    {
        // Because of ??=, a second BeginFilter keeps the current filtered view instead of copying
        // the user's state again.
        _visible ??= new HashSet<Guid>(_user);
    }

    /// <summary>Opens or closes a folder in the filtered view only, so a match is visible.</summary>
    public void SetByFilter(Guid folderId, bool expanded)
    {
        if (_visible is null) return;
        if (expanded) _visible.Add(folderId);
        else _visible.Remove(folderId);
    }

    /// <summary>
    /// Dropping the copy discards every change made during filtering in one step.
    /// </summary>
    public void EndFilter() => _visible = null;

    /// <remarks>What gets saved — the user's state, never the filtered view's.</remarks>
    public IReadOnlyCollection<Guid> ToSave() => [.. _user];

    /// <summary>Forgets folders that no longer exist, in the user's state and the filtered view alike.</summary>
    public void Prune(IEnumerable<Guid> existingFolderIds)
    {
        // Prune never raises Changed, even when it removes ids from _user.
        var existing = new HashSet<Guid>(existingFolderIds);
        _user.IntersectWith(existing);
        _visible?.IntersectWith(existing);
    }
}
