/*
 * Tells a full terminal settings file apart from a fragment.
 */
namespace DirtyTS.Core.Wt
{
    public enum WtSettingsKind
    {
        Settings,
        Fragment
    }
}
