/*
 * Joins a duplex byte stream (a serial port's BaseStream, a console's pipes) to a terminal. A
 * dedicated background thread reads and hands each chunk to onData; Send queues bytes for one
 * writer task, so the caller (the UI thread) never blocks on a slow port. The pump ends when the
 * stream ends, when a read or write fails, or on Dispose; whichever comes first closes the stream
 * and calls onEnded, exactly once, with the failure or null.
 */
using System.Threading.Channels;

namespace DirtyTS.Core.Serial;

/// <summary>Moves bytes both ways between a stream and its owner, off the UI thread.</summary>
public sealed class StreamPump : IDisposable
{
    private const int ReadSize = 16 * 1024;

    private readonly Stream _stream;
    private readonly Action<ReadOnlyMemory<byte>> _onData;
    private readonly Action<Exception?> _onEnded;
    private readonly Channel<byte[]> _outbox =
        Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>0 while running; the first path to set it to 1 ends the pump.</summary>
    private int _ended;
    private int _started;

    /// <param name="stream">Read for output and written with <see cref="Send"/>; the pump closes it.</param>
    /// <param name="onData">Each chunk read, on the reader thread; the memory is reused after the call.</param>
    /// <param name="onEnded">Called once when the pump ends: the failure, or null for the end of the
    /// stream or a Dispose.</param>
    public StreamPump(Stream stream, Action<ReadOnlyMemory<byte>> onData, Action<Exception?> onEnded)
    {
        _stream = stream;
        _onData = onData;
        _onEnded = onEnded;
    }

    /// <summary>Starts the reader thread and the writer; a second call does nothing.</summary>
    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) != 0 || Volatile.Read(ref _ended) != 0) return;
        new Thread(ReadLoop) { IsBackground = true, Name = "StreamPump reader" }.Start();
        _ = Task.Run(WriteLoopAsync);
    }

    /// <summary>Queues bytes for the stream; dropped once the pump has ended.</summary>
    public void Send(byte[] data)
    {
        if (data.Length > 0) _outbox.Writer.TryWrite(data);
    }

    /// <summary>Ends the pump: closes the stream (which releases a blocked read) and reports the
    /// end, if nothing did before.</summary>
    public void Dispose() => End(null);

    private void ReadLoop()
    {
        var buffer = new byte[ReadSize];
        try
        {
            while (Volatile.Read(ref _ended) == 0)
            {
                var read = _stream.Read(buffer, 0, buffer.Length);
                if (read <= 0) break;
                _onData(buffer.AsMemory(0, read));
            }
            End(null);
        }
        catch (Exception ex)
        {
            // A read failing because Dispose closed the stream is Dispose's end, already reported.
            End(ex);
        }
    }

    private async Task WriteLoopAsync()
    {
        try
        {
            await foreach (var data in _outbox.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                if (Volatile.Read(ref _ended) != 0) return;
                _stream.Write(data, 0, data.Length);
                _stream.Flush();
            }
        }
        catch (Exception ex)
        {
            End(ex);
        }
    }

    private void End(Exception? error)
    {
        if (Interlocked.Exchange(ref _ended, 1) != 0) return;
        _outbox.Writer.TryComplete();
        try { _stream.Dispose(); } catch { /* closing is best effort; the end is still reported */ }
        _onEnded(error);
    }
}
