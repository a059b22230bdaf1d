/*
 * A serializable layout model, plus a store that loads and saves it at one path through
 * AtomicJsonFile, with a new empty state as the load default.
 */
namespace DirtyTS.Core.Workspace;

public sealed class WindowState
{
    public bool IsMain { get; set; }
    public ScreenRect Bounds { get; set; }
    public bool Maximized { get; set; }
    public List<Guid> Tabs { get; set; } = new();
    /// <summary>
    /// This is an index into Tabs, and -1 means none. Capture and Plan produce -1 only when Tabs is
    /// empty.
    /// </summary>
    public int ActiveTab { get; set; } = -1;
}

public sealed class WorkspaceState
{
    public List<WindowState> Windows { get; set; } = new();
}

public sealed class WorkspaceStore
{
    private string _path;
    public WorkspaceStore(string path) => _path = path;

    public Storage.LoadResult<WorkspaceState> Load() =>
        Storage.AtomicJsonFile.Load(_path, () => new WorkspaceState());

    public void Save(WorkspaceState s) => Storage.AtomicJsonFile.Save(_path, s);
}
