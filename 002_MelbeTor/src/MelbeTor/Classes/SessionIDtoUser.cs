using System;
using System.Runtime.InteropServices;

namespace MelbeTor.Classes
{
    /// <summary>
    /// The user name of a session from the Windows session API (wtsapi32), "DOMAIN\user" when
    /// withDomain is set, and an empty part when the session has none. Outside Windows the call
    /// throws DllNotFoundException to the caller.
    /// </summary>
    public static class SessionIDtoUser
    {
        private const int WTSUserName = 5;
        private const int WTSDomainName = 7;

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW")]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int infoClass, out IntPtr buffer, out int bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        public static string GetUsername(int sessionId, bool withDomain)
        {
            string user = Query(sessionId, WTSUserName);
            if (withDomain)
            {
                user = Query(sessionId, WTSDomainName) + "\\" + user;
            }
            return user;
        }

        private static string Query(int sessionId, int infoClass)
        {
            IntPtr buffer;
            int bytes;
            // IntPtr.Zero is WTS_CURRENT_SERVER_HANDLE, this machine.
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out buffer, out bytes))
            {
                return "";
            }
            string value = Marshal.PtrToStringUni(buffer);
            WTSFreeMemory(buffer);
            return value;
        }
    }
}
