using DorriLor.Core.Library.Classes;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace MelbeTor.Classes
{
    /// <summary>
    /// Watches the desktop app (RalviDex.exe beside the service) in one session: every few seconds,
    /// when no RalviDex process runs in that session, it is started there as the session's user.
    /// MonitorDesktopApp is the watch's timer, null while not watching. A failed start is logged
    /// and the watch goes on, until the session has no user any more: then the watch stops.
    /// </summary>
    public class Worker
    {
        private const string DesktopAppName = "RalviDex";
        private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(5);
        private readonly object _lock = new object();

        public Worker(int sessionId)
        {
            SessionID = sessionId;
            StartDesktopAppFunc();
        }

        public int SessionID { get; private set; }

        public Timer MonitorDesktopApp { get; private set; }

        public void StartDesktopAppFunc()
        {
            lock (_lock)
            {
                if (MonitorDesktopApp != null)
                    return;
                LogWriter.writeDebugMessageToLog("Watching " + DesktopAppName + " in session " + SessionID, "Worker");
                // A timer made without a state gets itself as the state. It fires once, and each
                // check sets the next, so two checks never overlap.
                MonitorDesktopApp = new Timer(CheckDesktopApp);
                MonitorDesktopApp.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            }
        }

        public void StopWork()
        {
            lock (_lock)
            {
                if (MonitorDesktopApp == null)
                    return;
                MonitorDesktopApp.Dispose();
                MonitorDesktopApp = null;
                LogWriter.writeDebugMessageToLog("Stopped watching " + DesktopAppName + " in session " + SessionID, "Worker");
            }
        }

        private void CheckDesktopApp(object timer)
        {
            try
            {
                if (!Process.GetProcessesByName(DesktopAppName).Any(p => p.SessionId == SessionID))
                {
                    string path = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), DesktopAppName + ".exe");
                    LogWriter.writemessageToLog("Starting " + path + " in session " + SessionID, "Worker");
                    StartInSession(path);
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ERROR_NO_TOKEN || ex.NativeErrorCode == ERROR_CTX_WINSTATION_NOT_FOUND)
            {
                // The user has logged off, or the session is gone: nothing is re-armed after this.
                StopWork();
            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Error starting " + DesktopAppName + " in session " + SessionID + ": " + ex.Message, "Worker");
            }
            lock (_lock)
            {
                if (MonitorDesktopApp == timer)
                    MonitorDesktopApp.Change(CheckInterval, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Starts the program on the session's desktop with the session user's token and
        /// environment.
        /// </summary>
        private void StartInSession(string path)
        {
            IntPtr token, environment = IntPtr.Zero;
            if (!WTSQueryUserToken(SessionID, out token))
                throw new Win32Exception();
            try
            {
                CreateEnvironmentBlock(out environment, token, false);
                STARTUPINFO si = new STARTUPINFO { lpDesktop = @"winsta0\default" };
                si.cb = Marshal.SizeOf(si);
                PROCESS_INFORMATION pi;
                if (!CreateProcessAsUser(token, path, "\"" + path + "\"", IntPtr.Zero, IntPtr.Zero, false, CREATE_UNICODE_ENVIRONMENT,
                    environment, Path.GetDirectoryName(path), ref si, out pi))
                    throw new Win32Exception();
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
            }
            finally
            {
                if (environment != IntPtr.Zero)
                    DestroyEnvironmentBlock(environment);
                CloseHandle(token);
            }
        }

        private const int CREATE_UNICODE_ENVIRONMENT = 0x400;
        private const int ERROR_NO_TOKEN = 1008;
        private const int ERROR_CTX_WINSTATION_NOT_FOUND = 7022;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll")]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes,
            IntPtr threadAttributes, bool inheritHandles, int creationFlags, IntPtr environment, string currentDirectory,
            ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
