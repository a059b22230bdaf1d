/*
 * A queue of text kept as the chunks it arrived in, so appending and taking from the front cost
 * no copying of what stays queued. Taking and trimming never split a surrogate pair.
 */
namespace DirtyTS.Core.Terminal;

/// <summary>Decoded terminal output waiting to be rendered, counted in chars.</summary>
public sealed class TextChunkQueue
{
    private readonly LinkedList<string> _chunks = new();
    /// <summary>How many chars of the first chunk are already gone.</summary>
    private int _headOffset;

    /// <summary>Chars queued.</summary>
    public long Length { get; private set; }

    /// <summary>Adds text at the end.</summary>
    public void Append(string text)
    {
        if (text.Length == 0) return;
        _chunks.AddLast(text);
        Length += text.Length;
    }

    /// <summary>Drops the oldest text until at most <paramref name="max"/> chars remain; returns how
    /// many were dropped.</summary>
    public long TrimTo(int max)
    {
        var drop = Length - Math.Max(0, max);
        if (drop <= 0) return 0;
        var dropped = Skip(drop);
        // The kept text must not start with the second half of a pair whose first half went.
        if (Length > 0 && char.IsLowSurrogate(_chunks.First!.Value[_headOffset])) dropped += Skip(1);
        return dropped;
    }

    /// <summary>Removes and returns up to <paramref name="max"/> chars from the front, one fewer
    /// when the last would be the first half of a surrogate pair.</summary>
    public string Take(int max)
    {
        var count = (int)Math.Min(Math.Max(0, max), Length);
        if (count == 0) return "";
        if (count < Length && count > 1 && char.IsHighSurrogate(CharAt(count - 1))) count--;
        var builder = new System.Text.StringBuilder(count);
        var left = count;
        while (left > 0)
        {
            var first = _chunks.First!.Value;
            var n = Math.Min(left, first.Length - _headOffset);
            builder.Append(first, _headOffset, n);
            left -= n;
            Advance(n);
        }
        return builder.ToString();
    }

    /// <summary>Empties the queue.</summary>
    public void Clear()
    {
        _chunks.Clear();
        _headOffset = 0;
        Length = 0;
    }

    private long Skip(long count)
    {
        var left = count;
        while (left > 0 && _chunks.First is { } node)
        {
            var n = (int)Math.Min(left, node.Value.Length - _headOffset);
            left -= n;
            Advance(n);
        }
        return count - left;
    }

    /// <summary>Moves the front forward by <paramref name="n"/> chars within the first chunk.</summary>
    private void Advance(int n)
    {
        _headOffset += n;
        Length -= n;
        if (_headOffset == _chunks.First!.Value.Length)
        {
            _chunks.RemoveFirst();
            _headOffset = 0;
        }
    }

    private char CharAt(int index)
    {
        var i = index + _headOffset;
        foreach (var chunk in _chunks)
        {
            if (i < chunk.Length) return chunk[i];
            i -= chunk.Length;
        }
        throw new ArgumentOutOfRangeException(nameof(index));
    }
}
