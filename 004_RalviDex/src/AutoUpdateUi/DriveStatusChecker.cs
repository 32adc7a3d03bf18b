/*
 * Manages drive-letter device mappings through kernel32. DefineLink maps a device name to a target
 * path, RemoveLink drops a definition, and GetLinkTarget reads the current target back. Each
 * method passes the name through FormatDriveName first, so lowercase letters reach Windows as
 * uppercase.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace AutoUpdateUi
{
    static class DriveStatusChecker
    {
        [DllImport("kernel32.dll", EntryPoint = "DefineDosDevice", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool DefineDosDevice(int flags, string deviceName, string targetPath);

        [DllImport("kernel32.dll", EntryPoint = "QueryDosDevice", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int QueryDosDevice(string deviceName, StringBuilder targetPath, int maxLength);

        public static bool DefineLink(string driveName, string targetPath)
        {
            return DefineDosDevice(DefaultFlags, FormatDriveName(driveName), targetPath);
        }

        public static bool RemoveLink(string driveName)
        {
            return DefineDosDevice(RemoveDefinitionFlag, FormatDriveName(driveName), null);
        }

        public static string GetLinkTarget(string driveName)
        {
            // The capacity also serves as the maximum length, so a longer target makes
            // QueryDosDevice fail and a Win32Exception is thrown.
            var targetPath = new StringBuilder(259);
            if (QueryDosDevice(FormatDriveName(driveName), targetPath, targetPath.Capacity) == 0)
            {
                // An undefined device name yields an empty string rather than an exception.
                if (Marshal.GetLastWin32Error() == 0x02 /*ERROR_FILE_NOT_FOUND*/)
                    return "";
                throw new System.ComponentModel.Win32Exception();
            }
            // Drops the first four characters of the reported target, so "\??\C:\Data" becomes
            // "C:\Data".
            return targetPath.ToString().Substring(4);
        }

        static string FormatDriveName(string driveName)
        {
            // Always uppercase and without a trailing backslash: the device name is the drive
            // letter and colon, such as "Z:"
            return driveName.ToUpper();
        }
        static readonly int DefaultFlags = 0x0;
        static readonly int RemoveDefinitionFlag = 0x2;
    }
}
