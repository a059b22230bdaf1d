/*
 * Reduces a sequence to one shared value or a mixed flag, stopping at the first differing item; an
 * empty sequence yields not mixed with a default Common.
 */
namespace DirtyTS.Core.Tree;

public readonly record struct MultiValue<T>(bool IsMixed, T? Common)
{
    internal static MultiValue<T> From(IEnumerable<T> values)
    {
        bool first = true; T? common = default;
        foreach (T v in values)
        {
            if (first) { common = v; first = false; }
            else if (!EqualityComparer<T>.Default.Equals(common, v)) return new(true, default);
        }
        return new(false, common);
    }
}
