using System.Collections;

namespace DirtyTS.Views;

/// <summary>A list of exactly one item, for handing a single node to an action that takes a selection.</summary>
public sealed class Batch<T>(T item) : IReadOnlyList<T>
{
    /// <summary>The one item, at index 0.</summary>
    public T this[int index] => index == 0 ? item : throw new ArgumentOutOfRangeException(nameof(index));

    public int Count => 1;

    public IEnumerator<T> GetEnumerator()
    {
        yield return item;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
