/*
 * Lists how a Royal export can end: ok or three kinds of failure.
 */
namespace DirtyTS.Core.Import
{
    public enum RoyalExportOutcome
    {
        Ok,
        ModuleMissing,
        OpenFailed,
        Failed
    }
}
