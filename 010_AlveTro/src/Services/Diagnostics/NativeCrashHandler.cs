using System.Runtime.InteropServices;
using Serilog;

namespace AlveTro.Services.Diagnostics;

/// <summary>
/// Catches NATIVE (non-managed) process crashes and writes a minidump.
///
/// Serilog still records the breadcrumb for MANAGED exceptions. But certain
/// failures — notably a P/Invoke call into a native library (DevExpress Spreadsheet,
/// WebView2, DirectX) that ACCESS-VIOLATES rather than throwing a managed exception
/// — never reach Serilog or <see cref="GlobalExceptionHandler"/>. The process just
/// dies, leaving zero error log entries behind.
///
/// This registers a kernel32 <c>SetUnhandledExceptionFilter</c> callback and uses
/// <c>MiniDumpWriteDump</c> to write a .dmp next to the Serilog rolling files so
/// admins can open it in WinDbg / Visual Studio to see which native frame is faulting.
/// </summary>
public static class NativeCrashHandler {
    private const int EXCEPTION_CONTINUE_SEARCH = 0;

    /// <summary>
    /// Holding the delegate in a static field keeps it from being garbage-collected while kernel32
    /// still holds its native thunk. A collected delegate would turn the crash callback into a call
    /// into freed code.
    /// </summary>
    private static TopLevelExceptionFilter? _filter;
    private static int _registered;
    private static string _dumpDirectory = string.Empty;
    /// <summary>
    /// This flag is never reset, so only the first native fault in a process gets logged and
    /// dumped. Later or nested faults fall straight through.
    /// </summary>
    private static int _handling;

    /// <summary>
    /// Register the native crash handler. Safe to call multiple times — subsequent
    /// calls are no-ops. Must be called on the main thread before any native code
    /// (WebView2, DevExpress Spreadsheet, DirectX) has a chance to run so that our
    /// filter is the last one installed and can observe the fault.
    /// </summary>
    public static void Register() {
        // Set atomically, so concurrent callers register at most once. The flag stays set even if
        // registration below throws, so a later call does not retry.
        if (Interlocked.Exchange(ref _registered, 1) == 1) {
            return;
        }

        try {
            // Dump output goes next to the Serilog rolling files so admins always
            // know where to look. Resolved once at registration time.
            _dumpDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "LorraBex",
                "AlveTro",
                "Logs",
                "Crashdumps");
            Directory.CreateDirectory(_dumpDirectory);

            _filter = OnUnhandledNativeException;
            NativeMethods.SetUnhandledExceptionFilter(_filter);

            Log.Information("Native crash handler registered — dumps go to {DumpDirectory}", _dumpDirectory);
        } catch (Exception ex) {
            // Never fatal — the app still runs without it, just without native crash dumps.
            Log.Warning(ex, "Failed to register native crash handler");
        }
    }

    /// <summary>
    /// Runs on the faulting thread while the process is already in a broken state. Every step is
    /// wrapped so that the handler itself cannot raise a second fault.
    /// </summary>
    private static int OnUnhandledNativeException(nint exceptionInfo) {
        // Guard against re-entrancy if the dump write itself AVs.
        if (Interlocked.Exchange(ref _handling, 1) == 1) {
            return EXCEPTION_CONTINUE_SEARCH;
        }

        try {
            // The name is built from the process id and the UTC time to the second, such as
            // MM-4242-yyyyMMdd-HHmmss.dmp. A second crash in the same process within that second
            // would reuse the name.
            var dumpPath = Path.Combine(
                _dumpDirectory,
                $"MM-{Environment.ProcessId}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.dmp");

            // Serilog is the one last thing to fire. If it's already torn down the
            // Log.Fatal call becomes a no-op and the .dmp file alone is the breadcrumb.
            try {
                Log.Fatal("NATIVE unhandled exception — process terminating. Writing minidump to {DumpPath}", dumpPath);
            } catch {
                // Ignore — the fatal log may fail on a corrupted process.
            }

            var dumped = TryWriteMiniDump(dumpPath, exceptionInfo);

            try {
                if (dumped) {
                    Log.Fatal("Minidump written: {DumpPath}", dumpPath);
                } else {
                    // SetLastError on MiniDumpWriteDump makes this return the error from that
                    // call. This holds only if no other interop call resets the error first.
                    Log.Fatal("Minidump write FAILED (Win32 error {Error})", Marshal.GetLastWin32Error());
                }
            } catch {
                // Ignore — logger may already be gone.
            }

            // Flush Serilog's sinks before the OS tears us down. Without this, the
            // last few lines of the log can be missing from disk.
            try {
                Log.CloseAndFlush();
            } catch {
                // Ignore.
            }
        } catch {
            // Never let our own handler throw — returning normally is safer than
            // introducing a second fault path.
        }

        // Continue-search hands the fault back to the OS default handling. The process still
        // terminates; this handler only observes.
        return EXCEPTION_CONTINUE_SEARCH;
    }

    private static bool TryWriteMiniDump(string dumpPath, nint exceptionInfo) {
        nint exceptionParamPtr = nint.Zero;
        try {
            // FileMode.Create overwrites any existing file with the same name.
            using var fileStream = new FileStream(
                dumpPath,
                FileMode.Create,
                FileAccess.ReadWrite,
                FileShare.None);

            // A zero pointer still produces a dump, but it has no exception record attached.
            if (exceptionInfo != nint.Zero) {
                var exInfo = new MINIDUMP_EXCEPTION_INFORMATION {
                    ThreadId = NativeMethods.GetCurrentThreadId(),
                    ExceptionPointers = exceptionInfo,
                    ClientPointers = 0,
                };
                exceptionParamPtr = Marshal.AllocHGlobal(Marshal.SizeOf<MINIDUMP_EXCEPTION_INFORMATION>());
                Marshal.StructureToPtr(exInfo, exceptionParamPtr, false);
            }

            return NativeMethods.MiniDumpWriteDump(
                NativeMethods.GetCurrentProcess(),
                NativeMethods.GetCurrentProcessId(),
                fileStream.SafeFileHandle,
                (int)MINIDUMP_TYPE.MiniDumpWithThreadInfo,
                exceptionParamPtr,
                userStreamParam:nint.Zero,
                callbackParam:nint.Zero);
        } catch {
            return false;
        } finally {
            if (exceptionParamPtr != nint.Zero) {
                // Runs after the using block has closed the file, so the dump is complete before
                // the buffer is released.
                Marshal.FreeHGlobal(exceptionParamPtr);
            }
        }
    }

    // ---------------------------------------------------------------------
    // P/Invoke surface — kept internal-private so the public crash-handler
    // API stays minimal.
    // ---------------------------------------------------------------------

    private delegate int TopLevelExceptionFilter(nint exceptionInfo);

    /// <summary>
    /// The dbghelp MINIDUMP_TYPE flag the dump is written with (minidumpapiset.h).
    /// </summary>
    private enum MINIDUMP_TYPE {
        MiniDumpWithThreadInfo = 0x00001000,
    }

    /// <summary>
    /// Pack = 4 keeps this layout matched to the native MINIDUMP_EXCEPTION_INFORMATION that dbghelp
    /// reads through the pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct MINIDUMP_EXCEPTION_INFORMATION {
        public uint ThreadId;
        public nint ExceptionPointers;
        /// <summary>
        /// Zero tells dbghelp that ExceptionPointers is an address in this process, not in another
        /// process being dumped.
        /// </summary>
        public int ClientPointers;
    }

    private static class NativeMethods {
        [DllImport("kernel32.dll", SetLastError = false)]
        public static extern nint SetUnhandledExceptionFilter(TopLevelExceptionFilter lpTopLevelExceptionFilter);

        [DllImport("kernel32.dll")]
        public static extern nint GetCurrentProcess();

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentProcessId();

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        [DllImport("dbghelp.dll", SetLastError = true)]
        public static extern bool MiniDumpWriteDump(
            nint hProcess,
            uint processId,
            SafeHandle hFile,
            int dumpType,
            nint exceptionParam,
            nint userStreamParam,
            nint callbackParam);
    }
}
