namespace DirtyTS.Views;

/// <summary>Where a drop lands relative to the tree row under the pointer.</summary>
public enum DropZone
{
    /// <summary>No drop here; the marker is erased.</summary>
    None,
    /// <summary>Above the row, as its previous sibling.</summary>
    Before,
    /// <summary>Into the row, a folder, as its child.</summary>
    Into,
    /// <summary>Below the row, as its next sibling.</summary>
    After,
}
