/*
 * Reads and writes program settings as values under one registry key in HKEY_LOCAL_MACHINE, and
 * applies the stored proxy settings to the machine. The typed getters and setters share two cached
 * key handles: reads open the key read-only on first use or reuse the write handle, and writes
 * create the key on first use. Booleans are stored as 0/1 integers, and secure strings as base64
 * of machine-scope DPAPI output. The proxy properties sit on top of these. RefreshWebProxySettings
 * reads those properties and either installs an HTTP proxy for WinINet and the .NET default or
 * resets both to a direct connection, with SetGlobalWebProxy filling WinINet's per-connection
 * option list.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security;
using System.Text;
using System.Security.Cryptography;

namespace DorriLor.Core.Library
{
    public static class Settings
    {
        /// <summary>
        /// The path is relative to HKEY_LOCAL_MACHINE, and both the read handle and the write
        /// handle open it.
        /// </summary>
        private static string m_keyLocation = @"Software\ZENMEZO\DorriLor Client";

        /// <summary>
        /// Handles are opened lazily and never closed here. m_readerKey stays null while the key is
        /// missing, so each read tries to open it again; once a write has created the key, reads
        /// use m_writerKey instead.
        /// </summary>
        private static RegistryKey m_readerKey = null;
        private static RegistryKey m_writerKey = null;

        private static void OpenKeyForRead()
        {
            if (m_readerKey != null) { return; }

            // OpenSubKey returns null when the key is absent, and callers then fall back to their
            // default. Reusing an existing writer handle avoids opening a second one, and
            // QueryValues asks only for the right to read values.
            m_readerKey = m_writerKey ?? Registry.LocalMachine.OpenSubKey(m_keyLocation, RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.QueryValues);
        }

        private static void OpenKeyForWrite()
        {
            if (m_writerKey != null) { return; }

            // CreateSubKey opens the key if it exists or creates it, with write access. This needs
            // write rights under HKEY_LOCAL_MACHINE, and without them the call throws.
            m_writerKey = Registry.LocalMachine.CreateSubKey(m_keyLocation, RegistryKeyPermissionCheck.ReadWriteSubTree);
        }

        public static bool GetBool(string name, bool defaultValue)
        {
            // Booleans round-trip as integers: true is written as 1, and any nonzero value reads
            // back as true, so 5 gives true and 0 gives false.
            var result = GetInt(name, defaultValue ? 1 : 0);
            return result == 0 ? false : true;
        }

        public static int GetInt(string name, int defaultValue)
        {
            OpenKeyForRead();

            if (m_readerKey == null) { return defaultValue; }

            // GetValue returns defaultValue when the name is absent. The cast throws if the stored
            // value is not a DWORD, for example a string written under the same name by SetString.
            return (int)m_readerKey.GetValue(name, defaultValue);
        }

        public static string GetString(string name, string defaultValue)
        {
            OpenKeyForRead();

            if (m_readerKey == null) { return defaultValue; }

            // A non-string value stored under this name, such as an integer from SetInt, makes the
            // cast throw.
            return (string)m_readerKey.GetValue(name, defaultValue);
        }

        /// <summary>
        /// Reverses SetSecureString: it reads the base64 text, decodes it, unprotects it with the
        /// machine-scope DPAPI key and turns the bytes back into text with Encoding.Default, the
        /// same encoding used when saving.
        /// </summary>
        public static string GetSecureString(string name, string defaultValue)
        {
            OpenKeyForRead();

            if (m_readerKey == null) { return defaultValue; }

            var base64encryptedvalue = (string)m_readerKey.GetValue(name, defaultValue);

            // This branch is taken when the value is absent, because GetValue then returns
            // defaultValue itself. The comparison is string equality, so a stored value equal to
            // the default text is also returned without decoding.
            if (base64encryptedvalue == defaultValue)
            {
                return defaultValue;
            }
            else
            {
                var encryptedBytes = Convert.FromBase64String(base64encryptedvalue);
                // Machine scope ties the data to this computer rather than to one user account.
                // Bad base64 throws FormatException, and data that cannot be unprotected throws
                // CryptographicException.
                var plainBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.LocalMachine);
                return Encoding.Default.GetString(plainBytes);
            }
        }

        /// <summary>
        /// The default is null, so an absent value reads as null, and assigning null deletes the
        /// value through SetValue.
        /// </summary>
        public static string DefaultAutoUpdateLocation
        {
            get { return GetString("defaultAutoUpdateLocation", null); }
            set { SetString("defaultAutoUpdateLocation", value); }
        }

        /// <summary>
        /// Stored as a 0/1 integer. When it is false, RefreshWebProxySettings switches to no proxy.
        /// </summary>
        public static bool UseManualWebProxy
        {
            get { return GetBool("useManualWebProxy", false); }
            set { SetBool("useManualWebProxy", value); }
        }

        public static string WebProxyHost
        {
            get { return GetString("webProxyHost", ""); }
            set { SetString("webProxyHost", value); }
        }

        /// <summary>
        /// Kept encrypted in the registry through SetSecureString and decrypted again on every
        /// read.
        /// </summary>
        public static string WebProxyPassword
        {
            get { return GetSecureString("webProxyPassword", ""); }
            set { SetSecureString("webProxyPassword", value); }
        }

        /// <summary>
        /// Defaults to 80 when unset. RefreshWebProxySettings joins it with WebProxyHost to build
        /// the proxy URL.
        /// </summary>
        public static int WebProxyPort
        {
            get { return GetInt("webProxyPort", 80); }
            set { SetInt("webProxyPort", value); }
        }

        public static string WebProxyUsername
        {
            get { return GetString("webProxyUsername", ""); }
            set { SetString("webProxyUsername", value); }
        }

        #region Native

        /// <summary>
        /// P/Invoke declaration for WinINet's InternetSetOption and the per-connection structures
        /// it takes. Within Settings only SetGlobalWebProxy uses them.
        /// </summary>
        private static class Native
        {

            #region WinInet

            [DllImport("WinInet.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "InternetSetOption")]
            public static extern bool InternetSetOption(IntPtr hInternet, InternetOption dwOption, IntPtr lpBuffer, int dwBufferLength);

            public enum InternetOption : uint
            {
                INTERNET_OPTION_USERNAME = 28,
                INTERNET_OPTION_PASSWORD = 29,
                INTERNET_OPTION_PROXY_USERNAME = 43,
                INTERNET_OPTION_PROXY_PASSWORD = 44,
                INTERNET_OPTION_PER_CONNECTION_OPTION = 75,
            }

            public enum PerConnOption
            {
                INTERNET_PER_CONN_FLAGS = 1,
                INTERNET_PER_CONN_PROXY_SERVER = 2,
                INTERNET_PER_CONN_PROXY_BYPASS = 3,
                INTERNET_PER_CONN_AUTOCONFIG_URL = 4,
                //others: http://msdn.microsoft.com/en-us/library/aa385145(VS.85).aspx
            }

            /// <summary>
            /// A flags enum, so proxy types can be combined with OR; SetGlobalWebProxy sets exactly
            /// one, DIRECT or PROXY.
            /// </summary>
            [Flags]
            public enum PerConnFlags
            {
                PROXY_TYPE_DIRECT = 0x00000001,   // direct to net
                PROXY_TYPE_PROXY = 0x00000002,   // via named proxy
                PROXY_TYPE_AUTO_PROXY_URL = 0x00000004,   // autoproxy URL
                PROXY_TYPE_AUTO_DETECT = 0x00000008,   // use autoproxy detection
            }

            /// <summary>
            /// Mirrors INTERNET_PER_CONN_OPTION_LIST. options points at an unmanaged array of
            /// dwOptionCount InternetConnectionOption entries.
            /// </summary>
            public struct InternetPerConnOptionList
            {
                public int dwSize;                  // size of the INTERNET_PER_CONN_OPTION_LIST struct
                public IntPtr szConnection;         // connection name to set/query options
                public int dwOptionCount;           // number of options to query/set
                public int dwOptionError;           // on error, which option failed
                public IntPtr options;
            }

            public struct InternetConnectionOption
            {
                private static readonly int Size;

                public PerConnOption m_Option;
                public InternetConnectionOptionValue m_Value;

                /// <summary>
                /// All three fields overlap at offset 0, modelling the native union: m_Int holds
                /// flags and m_StringPtr holds string options such as the server and bypass list.
                /// </summary>
                [StructLayout(LayoutKind.Explicit)]
                public struct InternetConnectionOptionValue
                {
                    [FieldOffset(0)]
                    public System.Runtime.InteropServices.ComTypes.FILETIME m_FileTime;

                    [FieldOffset(0)]
                    public int m_Int;

                    [FieldOffset(0)]
                    public IntPtr m_StringPtr;
                }

                static InternetConnectionOption()
                {
                    Size = Marshal.SizeOf(typeof(InternetConnectionOption));
                }
            }

            #endregion
        }

        #endregion

        /// <summary>
        /// Goes through SetInt, so a bool is stored as DWORD 1 or 0, which matches GetBool.
        /// </summary>
        public static void SetBool(string name, bool value)
        {
            SetInt(name, value ? 1 : 0);
        }

        public static void SetInt(string name, int value)
        {
            OpenKeyForWrite();
            if (m_writerKey != null)
            {
                m_writerKey.SetValue(name, value);
            }
            else
            {
                return;
            }
        }

        public static void SetString(string name, string value)
        {
            SetValue(name, value);
        }

        private static void SetValue(string name, object value)
        {
            OpenKeyForWrite();

            if (m_writerKey == null) { return; }

            // Null deletes the value instead of writing it. throwOnMissingValue is false, so
            // nothing fails when no value exists, and a later read returns its default.
            if (value == null)
            {
                m_writerKey.DeleteValue(name, false);
                return;
            }

            m_writerKey.SetValue(name, value);
        }

        /// <summary>
        /// Stores the value as base64 of DPAPI machine-scope ciphertext over its Encoding.Default
        /// bytes, which GetSecureString reverses. Encryption runs before the key is opened, and a
        /// null value throws in GetBytes.
        /// </summary>
        public static void SetSecureString(string name, string value)
        {
            var plainBytes = Encoding.Default.GetBytes(value);
            var encryptedBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.LocalMachine);
            var base64cypher = Convert.ToBase64String(encryptedBytes);

            OpenKeyForWrite();

            if (m_writerKey != null)
            {
                m_writerKey.SetValue(name, base64cypher);
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Each callback can be supplied by the caller. When one is omitted, a default is used: the
        /// proxy action sets WinINet and/or the .NET default proxy according to two registry
        /// switches, the no-proxy action resets both to direct, and the error action does nothing.
        /// </summary>
        public static void RefreshWebProxySettings(Action<string, string, string> setProxyUriAction = null,
            Action setNoProxyAction = null, 
            Action errorHandleAction = null)
        {
            if (setProxyUriAction == null)
            {
                setProxyUriAction = (uri, username, password) =>
                {
                    // Both switches default to true when absent, so by default both WinINet and
                    // WebRequest.DefaultWebProxy are updated.
                    if (GetBool("WebProxy.SetViaIE", true))
                    {
                        SetGlobalWebProxy(uri);
                    }

                    if (GetBool("WebProxy.SetSystemDotNet", true))
                    {
                        var proxy = new System.Net.WebProxy(uri);
                        // With an empty username the proxy authenticates as the current user;
                        // otherwise the stored username and the decrypted password are supplied.
                        proxy.UseDefaultCredentials = string.IsNullOrEmpty(username);

                        if (!proxy.UseDefaultCredentials)
                        {
                            proxy.Credentials = new System.Net.NetworkCredential(username, password);
                        }

                        System.Net.WebRequest.DefaultWebProxy = proxy;
                    }
                };
            }

            if (setNoProxyAction == null)
            {
                setNoProxyAction = () =>
                {
                    SetGlobalWebProxy(null);
                    // A WebProxy with no address sends requests directly, so this replaces any
                    // earlier proxy with none.
                    System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy
                    {
                        UseDefaultCredentials = true
                    };
                };
            }

            if (errorHandleAction == null)
            {
                errorHandleAction = () => { };
            }

            // With the manual proxy turned off the connection is direct, and the error callback is
            // not called.
            if (!UseManualWebProxy)
            {
                setNoProxyAction();
                return;
            }

            var urlString = string.Format("{0}://{1}:{2}", Uri.UriSchemeHttp, WebProxyHost, WebProxyPort);

            try
            {
                // not throw exceptions
                if (!Uri.IsWellFormedUriString(urlString, UriKind.Absolute))
                {
                    // The error callback runs first, then the fallback to a direct connection.
                    errorHandleAction();
                    setNoProxyAction();
                    return;
                }

                setProxyUriAction(urlString, WebProxyUsername, WebProxyPassword);
            }
            catch (Exception)
            {
                // Any exception inside the try also reports and then falls back to no proxy. This
                // includes a Win32Exception from SetGlobalWebProxy and a decryption failure while
                // reading WebProxyPassword.
                errorHandleAction();
                setNoProxyAction();
            }
        }

        /// <summary>
        /// Builds an unmanaged INTERNET_PER_CONN_OPTION_LIST for the LAN connection and passes it
        /// to InternetSetOption. With proxyUrl null only the flags option (DIRECT) is sent. With a
        /// URL, the flags become PROXY and a server option is added, and a bypass list adds a third
        /// option. Throws Win32Exception when the call fails.
        /// </summary>
        private static bool SetGlobalWebProxy(string proxyUrl = null, string exceptions = null)
        {
            Native.InternetConnectionOption[] items = new Native.InternetConnectionOption[3];

            // Counts the entries to marshal: with proxyUrl set and exceptions null this becomes 2,
            // so items[2] is not copied.
            var numItems = 1;

            items[0].m_Option = Native.PerConnOption.INTERNET_PER_CONN_FLAGS;
            items[0].m_Value.m_Int = (int)Native.PerConnFlags.PROXY_TYPE_DIRECT;

            if (proxyUrl != null)
            {
                numItems++;

                items[0].m_Value.m_Int = (int)Native.PerConnFlags.PROXY_TYPE_PROXY;

                items[1].m_Option = Native.PerConnOption.INTERNET_PER_CONN_PROXY_SERVER;
                // StringToHGlobalAuto allocates with the HGlobal allocator, which is why
                // FreeHGlobal releases these strings below.
                items[1].m_Value.m_StringPtr = Marshal.StringToHGlobalAuto(proxyUrl);

                if (exceptions != null)
                {
                    numItems++;

                    items[2].m_Option = Native.PerConnOption.INTERNET_PER_CONN_PROXY_BYPASS;
                    items[2].m_Value.m_StringPtr = Marshal.StringToHGlobalAuto(exceptions);
                }
            }

            IntPtr itemsPtr;
            int size;

            // Each option is copied into one contiguous CoTaskMem block at offset i times the
            // entry size, forming the native array that list.options points to. If an entry is 16
            // bytes, item 1 goes at itemsPtr + 16.
            int internetOptionSize = Marshal.SizeOf(typeof(Native.InternetConnectionOption));

            size = internetOptionSize * numItems;
            itemsPtr = Marshal.AllocCoTaskMem(size);

            for (int i = 0; i < numItems; ++i)
            {
                long addr = itemsPtr.ToInt64() + (i * internetOptionSize);
                Marshal.StructureToPtr(items[i], new IntPtr(addr), false);
            }

            // global options
            Native.InternetPerConnOptionList list = new Native.InternetPerConnOptionList();

            list.dwSize = Marshal.SizeOf(typeof(Native.InternetPerConnOptionList));  // size of the INTERNET_PER_CONN_OPTION_LIST struct
            list.szConnection = IntPtr.Zero;                                        // NULL == LAN, otherwise connectoid name
            list.dwOptionCount = numItems;
            list.dwOptionError = 0;
            list.options = itemsPtr;

            IntPtr ptrTop;

            size = list.dwSize;

            ptrTop = Marshal.AllocCoTaskMem(size);

            Marshal.StructureToPtr(list, ptrTop, false);

            // A null internet handle applies the option globally rather than to one session.
            bool set = Native.InternetSetOption(IntPtr.Zero, Native.InternetOption.INTERNET_OPTION_PER_CONNECTION_OPTION, ptrTop, size);

            // Unused slots still hold IntPtr.Zero from the array's default initialisation, and
            // FreeHGlobal does nothing for IntPtr.Zero.
            Marshal.FreeHGlobal(items[1].m_Value.m_StringPtr);
            Marshal.FreeHGlobal(items[2].m_Value.m_StringPtr);

            if (!set)
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            // Frees the option array and the list header, both allocated with AllocCoTaskMem, with
            // the matching CoTaskMem call.
            Marshal.FreeCoTaskMem(itemsPtr);
            Marshal.FreeCoTaskMem(ptrTop);

            return set;
        }
    }
}
