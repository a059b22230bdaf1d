/*
 * Names three states of a terminal settings file: missing, failed, read.
 */
namespace DirtyTS.Core.Wt
{
    public enum WtFileState
    {
        Missing,
        Failed,
        Read
    }
}
