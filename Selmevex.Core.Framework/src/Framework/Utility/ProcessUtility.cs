/*
 * Starts, finds and kills helper processes. It uses Win32 calls on Windows and the /proc file
 * system where that exists. CreateProcessUsingInteractiveUserLogin borrows the console session's
 * user token, builds that user's environment and launches the program on the interactive desktop;
 * it throws when no token can be had, so a caller can check IsInteractiveUserLoggedIn first.
 * KillChildProcessesIfRunning walks the parent-child tree that ChildProcessIds reads from /proc
 * stat files or a process snapshot. GetProcessesByName adds to the runtime's name lookup the
 * processes whose command line shows Mono running the named program.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Starting and stopping the daemon's helper processes. On Windows a daemon running as a
    /// service starts them in the session of the user logged on at the console; elsewhere the
    /// daemon runs in its user's own session and starts them itself.
    /// </summary>
    public static class ProcessUtility
    {
        /// <summary>
        /// The value the console-session query returns when no session is attached to the console.
        /// </summary>
        private const uint NoSession = 0xFFFFFFFF;
        /// <summary>
        /// Creation flags for CreateProcessAsUser: the block from CreateEnvironmentBlock is
        /// Unicode, so the launch must say so, and the helper gets no console window.
        /// </summary>
        private const uint CreateUnicodeEnvironment = 0x00000400;
        private const uint CreateNoWindow = 0x08000000;

        /// <summary>
        /// Guards the Windows-only paths of IsInteractiveUserLoggedIn and ChildProcessIds; Win32NT
        /// covers the Windows NT family.
        /// </summary>
        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// Whether a user is logged on at the console in another session than this process's (a
        /// service's); never elsewhere than on Windows.
        /// </summary>
        public static bool IsInteractiveUserLoggedIn()
        {
            if (!IsWindows)
            {
                return false;
            }
            uint console = WTSGetActiveConsoleSessionId();
            // With no console session, or when the console session is this process's own, the
            // answer is false; only a user in a separate session counts.
            if (console == NoSession || console == (uint)Process.GetCurrentProcess().SessionId)
            {
                return false;
            }
            // Getting the token is what shows a user is logged on there; it is only probed, so it
            // is closed at once.
            if (!WTSQueryUserToken(console, out IntPtr token))
            {
                return false;
            }
            CloseHandle(token);
            return true;
        }

        /// <summary>
        /// Starts the program as the console user, without a window; the new process's id.
        /// </summary>
        public static int CreateProcessUsingInteractiveUserLogin(string path, string arguments)
        {
            // A failed token query becomes a Win32Exception carrying the last Win32 error.
            if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out IntPtr token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "The console user's token could not be had.");
            }
            IntPtr environment = IntPtr.Zero;
            try
            {
                // Builds the console user's own environment variables, inheriting none of this
                // process's because inherit is false; IntPtr.Zero in finally means no block was
                // made.
                CreateEnvironmentBlock(out environment, token, false);
                // cb must hold the struct size; the desktop name puts the process on the
                // interactive window station's default desktop, where the console user sees it.
                var startup = new StartupInfo { cb = Marshal.SizeOf(typeof(StartupInfo)), lpDesktop = @"winsta0\default" };
                string commandLine = "\"" + path + "\"" + arguments;
                if (!CreateProcessAsUser(token, null, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                        CreateUnicodeEnvironment | CreateNoWindow, environment, Path.GetDirectoryName(path), ref startup, out ProcessInformation info))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "The process could not be started as the console user.");
                }
                // Only the id is handed back, so both returned handles are closed at once; closing
                // them does not stop the process.
                CloseHandle(info.hThread);
                CloseHandle(info.hProcess);
                return info.dwProcessId;
            }
            finally
            {
                // Runs on success and on either throw, so the environment block and the token are
                // released before the call returns.
                if (environment != IntPtr.Zero)
                {
                    DestroyEnvironmentBlock(environment);
                }
                CloseHandle(token);
            }
        }

        /// <summary>
        /// Kills the processes the process started (and theirs), leaving the process itself.
        /// </summary>
        public static void KillChildProcessesIfRunning(uint parentProcessId)
        {
            // Depth first: each child's own children are killed before the child itself, while
            // their parent id still leads to them. The process passed in is left running.
            foreach (int child in ChildProcessIds((int)parentProcessId))
            {
                KillChildProcessesIfRunning((uint)child);
                try
                {
                    // ArgumentException means the id is no longer running and
                    // InvalidOperationException that the process exited before Kill; both are
                    // ignored so the walk goes on.
                    Process.GetProcessById(child).Kill();
                }
                catch (ArgumentException)
                {
                    // Already gone.
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        /// <summary>
        /// The running processes of the program: those named so, and where programs run under Mono
        /// (whose processes are all named after the runtime), those of Mono running "name.exe".
        /// </summary>
        public static Process[] GetProcessesByName(string name)
        {
            // On systems without /proc the result is just the processes the runtime finds by name.
            var processes = new List<Process>(Process.GetProcessesByName(name));
            if (!Directory.Exists("/proc"))
            {
                return processes.ToArray();
            }
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out int pid))
                {
                    continue;
                }
                try
                {
                    // cmdline holds the arguments separated by NUL characters. Example:
                    // "/usr/bin/mono /opt/app/Helper.exe" splits into "/usr/bin/mono",
                    // "/opt/app/Helper.exe" and "", and name "helper" matches the second entry
                    // case-insensitively.
                    string[] commandLine = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0');
                    if (commandLine.Length > 1 && Path.GetFileName(commandLine[0]).StartsWith("mono", StringComparison.Ordinal)
                        && Array.Exists(commandLine, a => string.Equals(Path.GetFileName(a), name + ".exe", StringComparison.OrdinalIgnoreCase)))
                    {
                        processes.Add(Process.GetProcessById(pid));
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
                {
                    // The process ended meanwhile.
                }
            }
            return processes.ToArray();
        }

        /// <summary>
        /// Lists direct children only; where neither /proc nor Windows is present the list is
        /// empty.
        /// </summary>
        private static IEnumerable<int> ChildProcessIds(int parentId)
        {
            var children = new List<int>();
            if (Directory.Exists("/proc"))
            {
                // /proc/<pid>/stat: "pid (name) state ppid ..."; the name may hold spaces.
                foreach (string dir in Directory.GetDirectories("/proc"))
                {
                    if (!int.TryParse(Path.GetFileName(dir), out int pid))
                    {
                        continue;
                    }
                    try
                    {
                        string stat = File.ReadAllText(Path.Combine(dir, "stat"));
                        // Cutting after the last ')' steps over a process name that holds spaces
                        // or parentheses. For "1234 (my app) S 1 ..." rest begins "S", "1", so
                        // rest[1] is the parent id 1.
                        string[] rest = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                        if (int.Parse(rest[1]) == parentId)
                        {
                            children.Add(pid);
                        }
                    }
                    catch (IOException)
                    {
                        // The process ended meanwhile.
                    }
                }
            }
            else if (IsWindows)
            {
                // The snapshot fixes the process list at one moment; it is closed in finally
                // however the walk ends.
                IntPtr snapshot = CreateToolhelp32Snapshot(2, 0);
                try
                {
                    // dwSize must hold the managed struct's size before Process32First fills the
                    // entry.
                    var entry = new ProcessEntry32 { dwSize = (uint)Marshal.SizeOf(typeof(ProcessEntry32)) };
                    for (bool more = Process32First(snapshot, ref entry); more; more = Process32Next(snapshot, ref entry))
                    {
                        if (entry.th32ParentProcessID == parentId)
                        {
                            children.Add((int)entry.th32ProcessID);
                        }
                    }
                }
                finally
                {
                    CloseHandle(snapshot);
                }
            }
            return children;
        }

        /// <summary>
        /// Field order and types follow the native startup record so that marshalling lays it out
        /// the way CreateProcessAsUser reads it; only cb and lpDesktop are filled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// szExeFile is a fixed inline buffer, so its length is part of the size given in dwSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ProcessEntry32
        {
            public uint dwSize, cntUsage, th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID, cntThreads, th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes,
            IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory,
            ref StartupInfo startupInfo, out ProcessInformation processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Process32First(IntPtr snapshot, ref ProcessEntry32 entry);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Process32Next(IntPtr snapshot, ref ProcessEntry32 entry);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
