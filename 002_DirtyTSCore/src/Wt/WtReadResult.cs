/*
 * Forms a closed union: the private constructor lets only the nested Ok and Unreadable records
 * derive.
 */
namespace DirtyTS.Core.Wt;

public abstract record WtReadResult
{
    private WtReadResult() { }

    public sealed record Ok(IReadOnlyList<WtProfile> Profiles, IReadOnlyList<string> Incomplete)
        : WtReadResult
    {
        public bool Complete => Incomplete.Count == 0;

        /// <summary>
        /// Empty unless set by an initializer.
        /// </summary>
        public IReadOnlySet<Guid> Kept { get; init; } = new HashSet<Guid>();
    }

    public sealed record Unreadable(string Reason) : WtReadResult;
}
