/*
 * Asks netapi32 for this computer's join state and reports true only when it equals
 * NetSetupDomainName (3), the domain-joined state. A failed call or any exception gives false, and
 * an exception is also logged under DomainStatus.
 */
using DorriLor.Core.Library.Classes;
using System;
using System.Runtime.InteropServices;

namespace RalviDex.Classes
{
    /// <summary>
    /// Tells whether this computer is joined to a Windows domain.
    /// </summary>
    public static class DomainStatus
    {
        private const int NetSetupDomainName = 3;

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetGetJoinInformation(string server, out IntPtr domainName, out int joinStatus);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        public static bool checkStationDomain()
        {
            try
            {
                IntPtr domainName;
                int joinStatus;
                // 0 is NERR_Success; any failure counts as not on a domain.
                if (NetGetJoinInformation(null, out domainName, out joinStatus) != 0)
                {
                    return false;
                }
                // The call allocates the name buffer, so it is freed here; the name itself is not
                // used.
                NetApiBufferFree(domainName);
                return joinStatus == NetSetupDomainName;
            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Domain check failed: " + ex.Message, "DomainStatus");
                return false;
            }
        }
    }
}
