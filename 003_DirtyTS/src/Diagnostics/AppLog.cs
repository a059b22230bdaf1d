/*
 * The program's run log: one text file in this machine's logs folder (LocalPaths.Logs), one line
 * per Write, each stamped with the local time and the managed thread id. Writes from any thread
 * are serialized under one lock, and a file past MaxBytes is moved aside to DirtyTS.old.log before
 * the next line, so the log never grows without bound. Nothing here throws: a line that cannot be
 * written is dropped. Describe and DescribeWithStack turn an exception into log text made of type
 * names, HRESULTs and stack frames only, never the exception's message, which can carry host
 * names, user names and paths.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using DirtyTS.Core.Storage;

namespace DirtyTS.Diagnostics;

/// <summary>The run log. Thread-safe, and no member ever throws.</summary>
public static class AppLog
{
    /// <summary>Size at which the current log is moved aside and a fresh one started.</summary>
    private const long MaxBytes = 2 * 1024 * 1024;

    private const string FileName = "DirtyTS.log";
    private const string OldFileName = "DirtyTS.old.log";

    /// <summary>How many inner exceptions Describe follows before it stops.</summary>
    private const int MaxDepth = 4;

    private static readonly object Gate = new();

    /// <summary>The folder holding the log: this machine's logs folder.</summary>
    public static string Directory => LocalPaths.Logs;

    /// <summary>The log file lines are written to.</summary>
    public static string FilePath => Path.Combine(Directory, FileName);

    /// <summary>Appends one line to the log. The line carries no secrets: callers pass type
    /// names, counts and states.</summary>
    public static void Write(string message)
    {
        try
        {
            var line = string.Create(CultureInfo.InvariantCulture,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] {message}{Environment.NewLine}");
            lock (Gate)
            {
                var folder = Directory;
                System.IO.Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, FileName);
                var current = new FileInfo(path);
                if (current.Exists && current.Length > MaxBytes)
                    File.Move(path, Path.Combine(folder, OldFileName), overwrite: true);
                File.AppendAllText(path, line, Encoding.UTF8);
            }
        }
        catch (Exception ex)
        {
            // The log is the last place a failure can go; the debugger output is all that is left.
            try { Debug.WriteLine("AppLog: " + ex.GetType().Name + ": " + message); }
            catch { }
        }
    }

    /// <summary>
    /// One line for an exception: its type and HRESULT (plus the socket or Win32 error code where
    /// there is one), then each inner exception's type. Example:
    /// "IOException 0x80070020 &lt;- Win32Exception 0x80004005 (32)".
    /// </summary>
    public static string Describe(Exception ex)
    {
        try
        {
            var text = new StringBuilder(One(ex));
            if (ex is AggregateException agg && agg.InnerExceptions.Count > 1)
            {
                // Several inner exceptions are listed by type, each type once.
                text.Append(" <- ").Append(string.Join(", ", agg.InnerExceptions.Select(e => e.GetType().Name).Distinct()));
                return text.ToString();
            }
            var inner = ex.InnerException;
            for (var depth = 0; inner is not null && depth < MaxDepth; depth++, inner = inner.InnerException)
                text.Append(" <- ").Append(One(inner));
            return text.ToString();
        }
        catch
        {
            return ex?.GetType().Name ?? "null";
        }
    }

    /// <summary>
    /// <see cref="Describe"/> followed by the stack trace of the exception and of each inner one,
    /// for failures nobody expected. Still no messages.
    /// </summary>
    public static string DescribeWithStack(Exception ex)
    {
        try
        {
            var text = new StringBuilder(Describe(ex));
            var chain = ex is AggregateException agg ? agg.InnerExceptions.Prepend(ex) : Chain(ex);
            foreach (var e in chain)
            {
                if (string.IsNullOrEmpty(e.StackTrace)) continue;
                text.AppendLine().Append("--- ").Append(e.GetType().Name).AppendLine().Append(e.StackTrace);
            }
            return text.ToString();
        }
        catch
        {
            return ex?.GetType().Name ?? "null";
        }
    }

    private static IEnumerable<Exception> Chain(Exception ex)
    {
        var e = ex;
        for (var depth = 0; e is not null && depth <= MaxDepth; depth++, e = e.InnerException)
            yield return e;
    }

    private static string One(Exception ex) => ex switch
    {
        SocketException s => $"{ex.GetType().Name} 0x{ex.HResult:X8} ({s.SocketErrorCode})",
        System.ComponentModel.Win32Exception w => $"{ex.GetType().Name} 0x{ex.HResult:X8} ({w.NativeErrorCode})",
        _ => $"{ex.GetType().Name} 0x{ex.HResult:X8}",
    };
}
