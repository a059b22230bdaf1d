/*
 * Lists what reading a .dtsx file can end in; TryRead returns it, Message words it.
 */
namespace DirtyTS.Core.Backup
{
    /// <summary>What reading a .dtsx file came to.</summary>
    public enum DtsxReadOutcome
    {
        Ok,
        WrongPasswordOrDamaged,
        NotDtsx,
        UnsupportedVersion,
        InvalidContent
    }
}
