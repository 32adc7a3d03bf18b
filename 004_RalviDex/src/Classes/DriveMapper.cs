using CredentialManagement;
using DorriLor.Core.Library.Classes;
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net.NetworkInformation;
using System.IO;
using System.Runtime.InteropServices;

namespace RalviDex.Classes
{
    /// <summary>
    /// Class to map drive and check for drive availability
    /// </summary>
    public class DriveMapper
    {
        #region Imports
        // to use these functions we prepare the wrapper
        [DllImport("mpr.dll")]
        private static extern int WNetAddConnection2(ref NetResource lpNetResource, string lpPassword, string lpUsername, int dwFlags);
        [DllImport("mpr.dll")]
        private static extern int WNetCancelConnection2(string lpName, uint dwFlags, int fForce);
        #endregion

        //
        //This is the structure that contains information about share drive to map
        //
        #region Structures
        private struct NetResource
        {
            /// <summary>
            /// The field order must follow the native NETRESOURCE layout, because the struct is
            /// passed by reference to mpr.dll and read by position.
            /// </summary>
            public ResourceScope Scope;
            public ResourceType ResourceType;
            public ResourceDisplayType DisplayType;
            public ResourceUsage Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }
        //
        // This enum is provided by the unmanaged library to identify the scope of the share
        //
        enum ResourceScope : int
        {
            /// <summary>
            /// The values after Connected count up implicitly from 1, so GlobalNet is 2, Remembered
            /// 3, Recent 4 and Context 5, matching the native scope codes.
            /// </summary>
            Connected = 1,
            GlobalNet,
            Remembered,
            Recent,
            Context
        };

        //
        // This enum is provided by the unmanaged library to identify the type of the share
        //
        enum ResourceType : int
        {
            Any = 0,
            Disk = 1,
            Print = 2,
            Reserved = 3,
        };

        //
        // This enum is provided by the unmanaged library to identify the displaytype of the share
        //
        enum ResourceDisplayType : int
        {
            Generic = 0x0,
            Domain = 0x01,
            Server = 0x02,
            Share = 0x03,
            File = 0x04,
            Group = 0x05,
            Network = 0x06,
            Root = 0x07,
            ShareAdmin = 0x08,
            Directory = 0x09,
            Tree = 0x0a,
            NdsContainer = 0x0b
        };

        //
        // This enum is provided by the unmanaged library to identify the usage of the share
        //
        enum ResourceUsage : int
        {
            Connectable = 0x00000001,
            Container = 0x00000002,
            NoLocalDevice = 0x00000004,
            Sibling = 0x00000008,
            Attached = 0x00000010
        }
        #endregion


        /// <summary>
        /// Method that maps the drive in the current user session
        /// </summary>
        /// <param name="sDriveLetter">the drive letter on the client</param>
        /// <param name="sNetworkPath">the network path to be map</param>
        /// <returns>the native result code, 0 when the drive was mapped</returns>
        public static int MapNetworkDrive(string sDriveLetter, string sNetworkPath)
        {
            // A trailing backslash is dropped from the share path. An empty path throws here,
            // because Substring gets a start index of -1.
            if (sNetworkPath.Substring(sNetworkPath.Length - 1, 1) == @"\")
                sNetworkPath = sNetworkPath.Substring(0, sNetworkPath.Length - 1);

            // Initialize and populate Network Resource struct
            //class to modify the structure with proper data for mapping
            NetResource nr = new NetResource();
            // type of share you are mapping disk in this case
            nr.ResourceType = ResourceType.Disk;
            // share path
            nr.LocalName = sDriveLetter + @":";
            // An existing mapping on the letter is removed first so that the add call does not
            // fail because the local device is already in use.
            nr.RemoteName = sNetworkPath;
            // Disconnect drive if already mapped. Skips if not mapped.
            if (IsDriveMapped(sDriveLetter))
                DisconnectNetworkDrive(sDriveLetter, true);

            // argument class for getting credentials 
            CredentialClass.UserPass credential = CredentialClass.GetCredentials();
            if (credential != null)
            {
                // The password is handed to the native call as a plain string. When no stored
                // credential exists, null user and password make Windows use the current logon
                // credentials.
                return WNetAddConnection2(ref nr, CredentialClass.ConvertToUnsecureString(credential.Password), credential.Username, 0);
            }
            else
            {
                return WNetAddConnection2(ref nr, null, null, 0);
            }
        }

        /// <summary>
        /// Method that maps the drive in the current user session
        /// No disconecting with WINAPI. Uses Powershell
        /// </summary>
/// <param name="sDriveLetter">the drive letter on the client</param>
/// <param name="sNetworkPath">the network path to be map</param>
/// <param name="sName">the name shown for the mapped drive</param>
        public static bool MapDrivePowerShell(string sDriveLetter, string sNetworkPath, string sName)
        {
            try
            {
                // The colon is appended here, so callers pass the bare letter, for example "Z".
                sDriveLetter += @":";
                CredentialClass.UserPass credentials = CredentialClass.GetCredentials();
                if (sNetworkPath.EndsWith(@"/"))
                    sNetworkPath = sNetworkPath.Substring(0, sNetworkPath.Length - 1);

                // Builds the WebDAV-style path that WScript.Network accepts. An https host gets an
                // @SSL marker after its name, any other scheme a plain backslash, and every
                // forward slash becomes a backslash. The path must be an absolute URI or the Uri
                // constructor throws, which lands in the catch and returns false.
                string uncPath = sNetworkPath.Replace("%3A", ":").Replace("%20", " ").Replace(new Uri(sNetworkPath).Host, new Uri(sNetworkPath).Host+ (new Uri(sNetworkPath).Scheme == Uri.UriSchemeHttps? "@SSL\\":"\\")).Replace("/", @"\");
                string script =
                    @"$DriveLetter = '" + sDriveLetter + @"'
                    $UncPath = '" + EscapeForPowerShell(uncPath) + @"'
                    (New-Object -ComObject WScript.Network).MapNetworkDrive($DriveLetter, $UncPath, $false, '" + (credentials == null ? string.Empty : EscapeForPowerShell(credentials.Username)) + @"', '" + (credentials == null ? string.Empty : EscapeForPowerShell(CredentialClass.ConvertToUnsecureString(credentials.Password))) + @"')
                    $shell = New-Object -ComObject Shell.Application
                    $shell.NameSpace('" + sDriveLetter + @"').Self.Name = '" + EscapeForPowerShell(sName) + @"'";

                // This is the same script with the password slot left empty. It is the text
                // written to the debug log, while the full script is what actually runs.
                string scriptCommand = string.Concat(
                    @"$DriveLetter = '" + sDriveLetter + @"'
                    $UncPath = '" + EscapeForPowerShell(uncPath) + @"'
                    (New-Object -ComObject WScript.Network).MapNetworkDrive($DriveLetter, $UncPath, $false, '" + (credentials == null ? string.Empty : EscapeForPowerShell(credentials.Username)) + @"', '",
                    string.Empty,
                    @"')
                    $shell = New-Object -ComObject Shell.Application
                    $shell.NameSpace('" + sDriveLetter + @"').Self.Name = '" + EscapeForPowerShell(sName) + @"'");


                RunspaceConfiguration runspaceConfiguration = RunspaceConfiguration.Create();
                // Only the password-free text is logged.
                LogWriter.writeDebugMessageToLog(RalviDexHelpers.MessageConstants.LIC_RUNNING_COMMAND + scriptCommand, RalviDexHelpers.MessageConstants.COMMON_ERROR);
                using (Runspace runspace = RunspaceFactory.CreateRunspace(runspaceConfiguration))
                {
                    runspace.Open();

                    RunspaceInvoke scriptInvoker = new RunspaceInvoke(runspace);
                    // Non-terminating PowerShell errors do not raise an exception here, so true
                    // means the script ran, not that the drive was mapped.
                    scriptInvoker.Invoke(script);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a bad URI or a runspace error, is logged and reported as
                // false instead of thrown.
                LogWriter.writemessageToLog(ex.Message, RalviDexHelpers.MessageConstants.COMMON_ERROR);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Method that disconnect the share in the current user session
        /// No disconecting with WINAPI. Uses Powershell
        /// </summary>
/// <param name="sDriveLetter">the drive letter on the client</param>
/// <param name="sNetworkPath">the network path to be map</param>
        public static bool DisconnectMapDrivePowerShell(string sDriveLetter, string sNetworkPath)
        {
            try
            {
                // The letter is not used by the script below, which selects drives by their remote
                // path only.
                sDriveLetter += @":";
                if (sNetworkPath.EndsWith(@"/"))
                    sNetworkPath = sNetworkPath.Substring(0, sNetworkPath.Length - 1);
                string uncPath = sNetworkPath.Replace("%3A", ":").Replace("%20", " ").Replace(new Uri(sNetworkPath).Host, new Uri(sNetworkPath).Host + (new Uri(sNetworkPath).Scheme == Uri.UriSchemeHttps ? "@SSL\\" : "\\")).Replace("/", @"\");
                
                // Each subkey of HKCU\Network is named after a remembered drive letter. Its
                // RemotePath is normalised the same way as the target path before comparing, so
                // every letter mapped to this path is deleted, not only sDriveLetter.
                string script = @"$ls = Get-ChildItem -Path 'HKCU:\Network'
                                if($ls.Length -gt 0)
                                {
                                    $ls.ForEach({
                                        $val = $_.GetValue('RemotePath')
                                        $val = $val.Replace('%3A', ':')
                                        $val2 = '" + EscapeForPowerShell(uncPath) + @"'
                                        if($val.EndsWith('/')){ $val = $val.Substring(0, $val.Length - 1)}
                                        $val = $val.Replace('/','\')
                                        if($val -eq $val2)
                                        {
                                            net use $_.PSChildName /Delete
                                        }
                                    })
                                }";

                using (Runspace runspace = RunspaceFactory.CreateRunspace(RunspaceConfiguration.Create()))
                {
                    runspace.Open();

                    RunspaceInvoke scriptInvoker = new RunspaceInvoke(runspace);

                    scriptInvoker.Invoke(script);
                }
            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog(ex.Message, RalviDexHelpers.MessageConstants.COMMON_ERROR);
                return false;
            }
            return true;
        }

        // doubles single quotes so a value stays inside a single-quoted PowerShell string
        private static string EscapeForPowerShell(string value)
        {
            // Doubling single quotes keeps the value inside its quoted PowerShell literal, so
            // O'Brien becomes O''Brien. Null stays null and concatenates as empty.
            return value == null ? null : value.Replace("'", "''");
        }

        //
        // this method disconnects the current network share drive in order to do the mapping
        //
        // parameter value true is to force disconnection
        //
/// <param name="sDriveLetter">the drive letter on the client</param>
/// <param name="bForceDisconnect">indicates whether to force the disconnection ---> https://docs.microsoft.com/en-us/windows/win32/api/winnetwk/nf-winnetwk-wnetcancelconnection2a </param>
        public static int DisconnectNetworkDrive(string sDriveLetter, bool bForceDisconnect)
        {
            // dwFlags 0 leaves the user profile's remembered connections unchanged.
            if (bForceDisconnect)
                return WNetCancelConnection2(sDriveLetter + @":", 0, 1);
            else
                return WNetCancelConnection2(sDriveLetter + @":", 0, 0);
        }

        /// <summary>
        /// Checks whether the drive letter is among the logical drives of the computer
        /// </summary>
/// <param name="sDriveLetter">the drive letter on the client</param>
        public static Boolean IsDriveMapped(string sDriveLetter)
        {
            string[] allDrives = Environment.GetLogicalDrives();
            for (int i = 0; i < allDrives.Length; i++)
            {
                // Environment.GetLogicalDrives returns names like "C:\" in upper case and the
                // comparison is case-sensitive, so only an upper-case letter can match.
                if (sDriveLetter + @":\" == allDrives[i])
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Definition of method that returns alphabet of drives not available
        /// </summary>
        /// <returns>the charater of the drive that is not availabled</returns>
        public static char[] DriveChecker()
        {
            // Every letter reported by DriveInfo is removed, whether it is local, network or
            // removable. The result is the free letters in alphabetical order and lower case, and
            // it is empty when all 26 are used.
            string driveAlphabets = "abcdefghijklmnopqrstuvwxyz";
            //Tell the system what drives are in use.
            // DriveInfo is From .Net 2.0
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo drive in drives)
            {
                // A drive name such as "D:\" is reduced to "d" before being removed from the list.
                var letter = drive.Name.Replace(@":\", "");
                driveAlphabets = driveAlphabets.Replace(letter.ToLower(), "");
            }
            return driveAlphabets.ToCharArray();
        }
        //Class to ping services
 /// <param name="nameOrAddress">IP address of service client is asking for network conection</param>
        public static bool PingHost(string nameOrAddress)
        {
            bool pingable = false;
            Ping pinger = new Ping();
            try
            {
                // The call blocks with the default timeout. Any status other than Success, such as
                // TimedOut, counts as unreachable.
                PingReply reply = pinger.Send(nameOrAddress);
                pingable = reply.Status == IPStatus.Success;
            }
            catch (PingException)
            {
                // Discard PingExceptions and return false;
            }
            pinger.Dispose();
            return pingable;
        }
    }
}
