/*
 * Declarations of the Windows functions the program calls: memory status; opening, timing,
 * terminating and trimming processes; ntdll queries; window enumeration and focus; region and icon
 * handles; and the recycle bin. Sequential layout keeps each managed structure in the field order
 * the native one expects. Nothing here keeps state. Each handle a caller gets must be released
 * with CloseHandle, DeleteObject or DestroyIcon as its kind requires.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RamGuard {

    // واجهة ويندوز التي يستدعيها البرنامج.
    internal static class Native {
        /// <summary>
        /// As a class this structure is passed by reference, and [In, Out] on the parameter copies
        /// the filled fields back. dwLength is preset because GlobalMemoryStatusEx requires the
        /// structure size in it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class MEMORYSTATUSEX {
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
            public ulong ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        /// <summary>
        /// The caller sets cbSize to the structure size before SHQueryRecycleBin fills in the total
        /// size and the item count.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SHQUERYRBINFO {
            public int cbSize;
            public long i64Size;
            public long i64NumItems;
        }

        public delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);

        // kernel32
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX m);
        /// <summary>
        /// Returns IntPtr.Zero on failure, and SetLastError lets Marshal.GetLastWin32Error report
        /// why. A non-zero handle must be closed with CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr h);
        /// <summary>
        /// Times come back as FILETIME values in 100-nanosecond units; creation is readable with
        /// DateTime.FromFileTime, while kernel and user are durations.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetProcessTimes(IntPtr h, out long creation, out long exit, out long kernel, out long user);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool TerminateProcess(IntPtr h, int exitCode);
        /// <summary>
        /// Returns a pseudo-handle for the calling process that needs no CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();
        /// <summary>
        /// Passing -1 for both min and max asks Windows to trim the process's working set.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetProcessWorkingSetSize(IntPtr h, IntPtr min, IntPtr max);

        // ntdll
        [DllImport("ntdll.dll")]
        public static extern int NtQuerySystemInformation(int infoClass, IntPtr buf, int len, out int retLen);
        [DllImport("ntdll.dll")]
        public static extern int NtQueryInformationProcess(IntPtr h, int infoClass, IntPtr buf, int len, out int retLen);

        // user32
        [DllImport("user32.dll")]
        public static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")]
        public static extern bool AllowSetForegroundWindow(int pid);
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();
        /// <summary>
        /// Returns the thread id and puts the owning process id in pid.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, out int pid);
        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumProc cb, IntPtr lParam);
        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);
        /// <summary>
        /// Fills sb with up to max characters including the terminator, so sb needs at least that
        /// capacity; returns the length copied.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder sb, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder sb, int max);
        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool DestroyIcon(IntPtr hIcon);

        // gdi32
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int w, int h);
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr h);

        // shell32
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHQueryRecycleBin(string rootPath, ref SHQUERYRBINFO info);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHEmptyRecycleBin(IntPtr hWnd, string rootPath, uint flags);
    }
}
