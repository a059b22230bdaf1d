/*
 * Lists the reasons an envelope can fail to decrypt, with None for none.
 */
namespace DirtyTS.Core.Backup
{
    /// <summary>Why an envelope could not be decrypted.</summary>
    public enum DtsxError
    {
        None,
        NotDtsx,
        UnsupportedVersion,
        WrongPasswordOrDamaged
    }
}
