/*
 * Names the kinds of tree row: a folder, or one connection type.
 */
using DirtyTS.Core.Model;

namespace DirtyTS.Core.Tree
{
    public enum FolderRowKind { Folder, Ssh, Rdp, Serial, Local }
}
