/*
 * Starts a console program attached to a pseudo console and exposes its process handle, its id and
 * the two pipe streams that carry its output and input. Start creates an input pipe and an output
 * pipe, gives the console the ends that face the child, closes the parent's copies of those ends,
 * and launches the process with the console attached through a process-thread attribute list.
 * Callers read the console's output from Output and write input to Input, and can resize, wait and
 * query the exit code. Dispose closes the streams, console and process handle exactly once,
 * whichever thread gets there first.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DirtyTS.Sessions;

internal sealed class ConPtyProcess : IDisposable
{
    private readonly PseudoConsoleHandle _console;
    /// <summary>
    /// Zero while live, one once Dispose has begun. It is an int so Interlocked and Volatile can
    /// act on it.
    /// </summary>
    private int _disposed;

    private ConPtyProcess(
        PseudoConsoleHandle console,
        SafeWaitHandle process,
        int processId,
        FileStream output,
        FileStream input)
    {
        _console = console;
        Process = process;
        ProcessId = processId;
        Output = output;
        Input = input;
    }

    public SafeWaitHandle Process { get; }

    public int ProcessId { get; }

    public FileStream Output { get; }

    public FileStream Input { get; }

    /// <summary>
    /// Up to the point of return, every handle created is tracked in a nullable local, so the catch
    /// block can close whatever exists at the moment of failure. On success, the streams and the
    /// returned object take ownership of them.
    /// </summary>
    public static ConPtyProcess Start(string commandLine, string directory, int cols, int rows)
    {
        SafeFileHandle? inputRead = null;
        SafeFileHandle? inputWrite = null;
        SafeFileHandle? outputRead = null;
        SafeFileHandle? outputWrite = null;
        PseudoConsoleHandle? console = null;
        SafeWaitHandle? process = null;

        try
        {
            CreatePipeOrThrow(out inputRead, out inputWrite);
            CreatePipeOrThrow(out outputRead, out outputWrite);

            // The console reads what is written to the input pipe and writes its rendering to the
            // output pipe. A size of zero or less is clamped to 1 by Coord.
            int hr = Native.CreatePseudoConsole(Coord(cols, rows), inputRead, outputWrite, 0, out nint hpc);
            if (hr < 0)
            {
                // This call returns an HRESULT, not a last error. An HRESULT that wraps a Win32
                // error has 0x8007 in its upper word, so the low 16 bits are unwrapped; for
                // example, 0x80070005 becomes code 5. Any other failing HRESULT is passed through
                // whole.
                int code = (hr & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)
                    ? hr & 0xFFFF
                    : hr;
                throw new Win32Exception(code);
            }

            console = new PseudoConsoleHandle(hpc);

            // The pseudo console holds its own references to these ends, so the parent's copies
            // are closed here. The parent keeps only outputRead and inputWrite.
            inputRead.Dispose();
            outputWrite.Dispose();

            (process, int processId) = CreateProcessOn(console, commandLine, directory);
            // A buffer size of 0 makes these streams unbuffered, so each write reaches the pipe at
            // once. isAsync false matches the synchronous pipes.
            var output = new FileStream(outputRead, FileAccess.Read, 0, false);
            var input = new FileStream(inputWrite, FileAccess.Write, 0, false);

            return new ConPtyProcess(console, process, processId, output, input);
        }
        catch
        {
            // Disposing an already disposed SafeHandle does nothing, so the ends closed before the
            // failure can be disposed again here.
            outputRead?.Dispose();
            inputWrite?.Dispose();
            inputRead?.Dispose();
            outputWrite?.Dispose();
            console?.Dispose();
            process?.Dispose();
            throw;
        }
    }

    public void Resize(int cols, int rows)
    {
        // Zero or negative sizes and calls after Dispose are ignored rather than passed to the
        // console.
        if (cols <= 0 || rows <= 0 || Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        try
        {
            Native.ResizePseudoConsole(_console, Coord(cols, rows));
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Closes only the console. The streams and process handle stay open until Dispose, and later
    /// Resize calls turn into no-ops.
    /// </summary>
    public void ClosePseudoConsole() => _console.Dispose();

    public bool WaitForExit(TimeSpan timeout)
    {
        try
        {
            // Clamped so that no value reaches the API's all-ones infinite timeout. A negative
            // span becomes 0, which only polls, and TimeSpan.MaxValue becomes int.MaxValue
            // milliseconds.
            uint timeoutMs = (uint)Math.Clamp(timeout.TotalMilliseconds, 0, int.MaxValue);
            return Native.WaitForSingleObject(Process, timeoutMs) == Native.WAIT_OBJECT_0;
        }
        catch (ObjectDisposedException)
        {
            // A disposed process handle is treated as already exited.
            return true;
        }
    }

    /// <summary>
    /// Returns null while the process runs, when the query fails, or after disposal.
    /// </summary>
    public uint? ExitCode()
    {
        try
        {
            if (!Native.GetExitCodeProcess(Process, out uint code))
            {
                return null;
            }

            // The API reports STILL_ACTIVE both for a running process and for one that exited with
            // that code. A zero-timeout wait tells the two apart, so a finished process can still
            // return 259.
            return code == Native.STILL_ACTIVE && !WaitForExit(TimeSpan.Zero)
                ? null
                : code;
        }
        catch (ObjectDisposedException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        // Only the first caller gets past this exchange. Later or concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            // Each handle is closed in its own try, so a failure on one does not leave the rest
            // open.
            Output.Dispose();
        }
        catch
        {
        }

        try
        {
            Input.Dispose();
        }
        catch
        {
        }

        try
        {
            _console.Dispose();
        }
        catch
        {
        }

        try
        {
            Process.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each dimension is clamped to 1..32767 to fit the short fields. For example, 0 becomes 1 and
    /// 100000 becomes 32767.
    /// </summary>
    private static Native.COORD Coord(int cols, int rows) => new()
    {
        X = (short)Math.Clamp(cols, 1, short.MaxValue),
        Y = (short)Math.Clamp(rows, 1, short.MaxValue),
    };

    private static void CreatePipeOrThrow(out SafeFileHandle read, out SafeFileHandle write)
    {
        if (!Native.CreatePipe(out read, out write, nint.Zero, 0))
        {
            // The error is read before the Dispose calls so that nothing in between can overwrite
            // the last error.
            int code = Marshal.GetLastPInvokeError();
            read.Dispose();
            write.Dispose();
            throw new Win32Exception(code);
        }
    }

    private static (SafeWaitHandle Process, int ProcessId) CreateProcessOn(
        PseudoConsoleHandle console,
        string commandLine,
        string directory)
    {
        // The attribute list is sized in two calls. This first call passes no buffer and fails on
        // purpose, but writes the size it needs. A size still at zero afterwards means a real
        // failure.
        nint attrSize = nint.Zero;
        Native.InitializeProcThreadAttributeList(nint.Zero, 1, 0, ref attrSize);
        if (attrSize == nint.Zero)
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        nint attrList = Marshal.AllocHGlobal(attrSize);
        // Both flags let the finally block undo only the steps that actually happened.
        bool listAllocated = false;
        bool consoleReferenced = false;

        try
        {
            if (!Native.InitializeProcThreadAttributeList(attrList, 1, 0, ref attrSize))
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }

            listAllocated = true;
            // Keeps the console handle from being released while its raw value sits in the
            // attribute list during process creation.
            console.DangerousAddRef(ref consoleReferenced);

            // For this attribute the console handle value itself is passed as lpValue, with a
            // pointer-sized cbSize.
            if (!Native.UpdateProcThreadAttribute(
                    attrList,
                    0,
                    Native.PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE,
                    console.DangerousGetHandle(),
                    nint.Size,
                    nint.Zero,
                    nint.Zero))
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }

            var startupInfo = new Native.STARTUPINFOEXW();
            // cb has to cover the extended structure, because the creation flags include
            // EXTENDED_STARTUPINFO_PRESENT.
            startupInfo.StartupInfo.cb = Marshal.SizeOf<Native.STARTUPINFOEXW>();
            // Set while the standard handle fields stay zero. Handle inheritance is also off, so
            // the child gets no parent pipes through inheritance.
            startupInfo.StartupInfo.dwFlags = Native.STARTF_USESTDHANDLES;
            startupInfo.lpAttributeList = attrList;

            // Passed as a StringBuilder because CreateProcessW may write into the command-line
            // buffer.
            var commandLineBuffer = new StringBuilder(commandLine);
            if (!Native.CreateProcessW(
                    null,
                    commandLineBuffer,
                    nint.Zero,
                    nint.Zero,
                    false,
                    Native.EXTENDED_STARTUPINFO_PRESENT | Native.CREATE_UNICODE_ENVIRONMENT,
                    nint.Zero,
                    directory,
                    ref startupInfo,
                    out Native.PROCESS_INFORMATION processInfo))
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }

            // Only the process handle is kept. The thread handle is closed at once, and the
            // SafeWaitHandle owns the process handle.
            Native.CloseHandle(processInfo.hThread);
            return (new SafeWaitHandle(processInfo.hProcess, ownsHandle: true), processInfo.dwProcessId);
        }
        finally
        {
            if (consoleReferenced)
            {
                console.DangerousRelease();
            }

            if (listAllocated)
            {
                Native.DeleteProcThreadAttributeList(attrList);
            }

            // Runs in every case, because the buffer was allocated before the try.
            Marshal.FreeHGlobal(attrList);
        }
    }

    /// <summary>
    /// Owns a pseudo console handle. Zero and -1 count as invalid, and release closes the console.
    /// </summary>
    private sealed class PseudoConsoleHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public PseudoConsoleHandle(nint handle) : base(ownsHandle: true)
        {
            SetHandle(handle);
        }

        protected override bool ReleaseHandle()
        {
            Native.ClosePseudoConsole(handle);
            return true;
        }
    }

    private static class Native
    {
        public static readonly nint PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE =
            0x00020016;

        public const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
        public const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        public const int STARTF_USESTDHANDLES = 0x00000100;
        public const uint WAIT_OBJECT_0 = 0;
        /// <summary>
        /// The value GetExitCodeProcess reports while a process is still running.
        /// </summary>
        public const uint STILL_ACTIVE = 259;

        [StructLayout(LayoutKind.Sequential)]
        public struct COORD
        {
            public short X;
            public short Y;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct STARTUPINFOW
        {
            public int cb;
            public nint lpReserved;
            public nint lpDesktop;
            public nint lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public nint lpReserved2;
            public nint hStdInput;
            public nint hStdOutput;
            public nint hStdError;
        }

        public struct STARTUPINFOEXW
        {
            public STARTUPINFOW StartupInfo;
            public nint lpAttributeList;
        }

        public struct PROCESS_INFORMATION
        {
            public nint hProcess;
            public nint hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CreatePipe(
            out SafeFileHandle hReadPipe,
            out SafeFileHandle hWritePipe,
            nint lpPipeAttributes,
            int nSize);

        /// <summary>
        /// Returns an HRESULT and sets no last error, which is why Start decodes its return value
        /// directly.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int CreatePseudoConsole(
            COORD size,
            SafeFileHandle hInput,
            SafeFileHandle hOutput,
            uint dwFlags,
            out nint phPC);

        [DllImport("kernel32.dll")]
        public static extern int ResizePseudoConsole(PseudoConsoleHandle hPC, COORD size);

        [DllImport("kernel32.dll")]
        public static extern void ClosePseudoConsole(nint hPC);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool InitializeProcThreadAttributeList(
            nint lpAttributeList,
            int dwAttributeCount,
            int dwFlags,
            ref nint lpSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool UpdateProcThreadAttribute(
            nint lpAttributeList,
            uint dwFlags,
            nint attribute,
            nint lpValue,
            nint cbSize,
            nint lpPreviousValue,
            nint lpReturnSize);

        [DllImport("kernel32.dll")]
        public static extern void DeleteProcThreadAttributeList(nint lpAttributeList);

        /// <summary>
        /// When lpApplicationName is null, the program to run is taken from the command line.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CreateProcessW(
            string? lpApplicationName,
            StringBuilder lpCommandLine,
            nint lpProcessAttributes,
            nint lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            nint lpEnvironment,
            string? lpCurrentDirectory,
            ref STARTUPINFOEXW lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(SafeWaitHandle hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetExitCodeProcess(SafeWaitHandle hProcess, out uint lpExitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(nint hObject);
    }
}
