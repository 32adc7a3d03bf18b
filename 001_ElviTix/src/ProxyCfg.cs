/*
 * Reads, edits and writes a proxy configuration kept as named values under one HKLM registry key.
 * GetProxyConfig copies those values into this instance's properties and, when the proxy is
 * enabled, builds a WebProxy with network credentials. GetProxySettings pushes the same values
 * into a form's controls, which it finds by member name through reflection. SaveProxySettings
 * writes the properties back. The server is stored as one "host:port" string that reads split on
 * ':' and saves rebuild, and the password goes through ZENMEZOEncryption.ClsEncryption with a
 * fixed key.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Net;

namespace ElviTix
{
    /// <summary>
    /// Being Serializable, every field below goes into runtime serialization as it stands,
    /// including the password text and PasswordEncrptedTemp.
    /// </summary>
    [Serializable]
    public class ProxyCfg
    {
        bool _ProxyEnabled;
        string _ProxyServer;
        /// <summary>
        /// The constructor never sets this, so it stays 0 until a registry read or a caller assigns
        /// it; a save then writes "host:0".
        /// </summary>
        int _ProxyServerPort;
        bool _ProxyByPassEnabled;
        string _ProxyByPassAddress;
        string _ProxyUsername;
        string _ProxyPassword;
        string _ProxyDomain;

        public ProxyCfg()
        {
            _ProxyEnabled = false;
            _ProxyServer = "";
            _ProxyByPassEnabled = false;
            _ProxyByPassAddress = "";
            _ProxyUsername = "";
            _ProxyPassword = "";
            _ProxyDomain = "";
            // Defaults to true, so the parameterless GetProxyConfig decrypts the stored password
            // unless the overload has been called with false.
            PasswordEncrptedTemp = true;
        }

        public bool ProxyEnabled
        {
            get { return _ProxyEnabled; }
            set { _ProxyEnabled = value; }
        }

        public string ProxyServer
        {
            get { return _ProxyServer; }
            set { _ProxyServer = value; }
        }

        public int ProxyServerPort
        {
            get { return _ProxyServerPort; }
            set { _ProxyServerPort = value; }
        }

        public bool ProxyByPassEnabled
        {
            get { return _ProxyByPassEnabled; }
            set { _ProxyByPassEnabled = value; }
        }

        public string ProxyByPassAddress
        {
            get { return _ProxyByPassAddress; }
            set { _ProxyByPassAddress = value; }
        }

        public string ProxyUsername
        {
            get { return _ProxyUsername; }
            set { _ProxyUsername = value; }
        }

        public string ProxyPassword
        {
            get { return _ProxyPassword; }
            set { _ProxyPassword = value; }
        }

        public string ProxyDomain
        {
            get { return _ProxyDomain; }
            set { _ProxyDomain = value; }
        }

        public static Boolean Is64bitOS
        {
            get
            {
                // The ProgramFiles(x86) environment variable is defined on 64-bit Windows, so a
                // non-null value picks the 64-bit branch in each method below.
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)") != null;
            }
        }

        /// <summary>
        /// Stores the flag in a field instead of passing it along, so the choice also holds for
        /// later parameterless GetProxyConfig calls on this instance.
        /// </summary>
        public IWebProxy GetProxyConfig(Boolean PasswordEncrpted)
        {
            PasswordEncrptedTemp = PasswordEncrpted;
            return GetProxyConfig();
        }

        Boolean PasswordEncrptedTemp;

        /// <summary>
        /// Fills this instance from the registry key and returns a WebProxy only when ProxyEnabled
        /// is 1. The key is opened read-only, so reading needs no write access to HKLM; a missing
        /// key gives no proxy.
        /// </summary>
        public IWebProxy GetProxyConfig()
        {
            int i;
            string[] strNames;
            string[] strBypass;

            RegistryKey HKLM;
            // The two paths differ only in letter case, and Windows registry key names ignore
            // case, so both branches name the same key.
            if (Is64bitOS == true)
            {
                HKLM = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Citrix\GenericHDX");
            }
            else
            {
                HKLM = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CITRIX\GenericHDX");
            }
            if (HKLM == null)
            {
                return null;
            }
            strNames = HKLM.GetValueNames();
            // The bypass list handed to WebProxy is local to this call. It stays empty unless this
            // read finds a non-empty bypass value, whatever ProxyByPassAddress held before.
            strBypass = new string[] { };

            // Values are applied only when their names exist under the key. A missing name leaves
            // the matching property untouched, so a reused instance keeps the values it already
            // had. ProxyEnabled follows the stored value; ProxyByPassEnabled is only ever set to
            // true here, never reset to false.
            for (i = 0; i <= strNames.Length - 1; i++)
            {
                switch (strNames[i])
                {
                    case "ProxyEnabled":
                        if (Convert.ToInt32(HKLM.GetValue("ProxyEnabled", 0)) == 1)
                        {
                            ProxyEnabled = true;
                        }
                        else
                        {
                            ProxyEnabled = false;
                        }
                        break;
                    case "ProxyServer":
                        if (HKLM.GetValue("ProxyServer") != null)
                        {
                            // Splits the stored "host:port" text on ':'; for "host:8080" this
                            // gives ProxyServer "host" and, on the next step, port 8080.
                            ProxyServer = HKLM.GetValue("ProxyServer").ToString().Split(':')[0];
                            try
                            {
                                // With no ':' in the value, index [1] throws
                                // IndexOutOfRangeException, and non-numeric text throws
                                // FormatException; the catch then leaves ProxyServerPort as it
                                // was.
                                ProxyServerPort = Convert.ToInt32(HKLM.GetValue("ProxyServer").ToString().Split(':')[1]);
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                        else
                        {
                            ProxyServer = "";
                        }
                        break;
                    case "ProxyByPassAddress":
                        if (HKLM.GetValue("ProxyByPassAddress") != null)
                        {
                            string strBPAddr;
                            strBPAddr = (HKLM.GetValue("ProxyByPassAddress").ToString());
                            if (strBPAddr.Contains("<local>"))
                            {
                                ProxyByPassEnabled = true;
                                strBPAddr = strBPAddr.Replace("<local>", "");
                            }
                            // For "intra;<local>" the marker is removed to give "intra;", the trim
                            // gives "intra", and the split yields the single entry "intra".
                            strBPAddr = strBPAddr.Trim(';');
                            // If the value was only "<local>", nothing is left after trimming, so
                            // ProxyByPassAddress keeps its earlier value and the bypass array
                            // stays empty.
                            if (strBPAddr != "")
                            {
                                strBypass = strBPAddr.Split(';');
                                ProxyByPassAddress = strBPAddr;
                            }
                        }
                        else
                        {
                            ProxyByPassAddress = "";
                        }
                        break;
                    case "ProxyUsername":
                        ProxyUsername = HKLM.GetValue("ProxyUsername").ToString();
                        break;
                    case "ProxyPassword":
                        ZENMEZOEncryption.ClsEncryption clsEnc;
                        clsEnc = new ZENMEZOEncryption.ClsEncryption();
                        if (!(HKLM.GetValue("ProxyPassword") == null) && HKLM.GetValue("ProxyPassword").ToString() != "")
                        {
                            try
                            {
                                if (PasswordEncrptedTemp)
                                {
                                    // Decryption uses the same fixed key that SaveProxySettings
                                    // encrypts with. If it throws, the catch leaves ProxyPassword
                                    // holding whatever it had before.
                                    ProxyPassword = clsEnc.DecryptStringValue(HKLM.GetValue("ProxyPassword").ToString(), "PASSWORD_ENCRYPTION_KEY_PLACEHOLDER");
                                }
                                else
                                {
                                    ProxyPassword = HKLM.GetValue("ProxyPassword").ToString();
                                }
                            }
                            catch (Exception ex)
                            { }
                        }
                        else
                        {
                            ProxyPassword = "";
                        }
                        break;
                    case "ProxyDomain":
                        ProxyDomain = HKLM.GetValue("ProxyDomain").ToString();
                        break;
                }
            }
            HKLM.Close();
            if (ProxyEnabled)
            {
                ICredentials credentials = new NetworkCredential(ProxyUsername, ProxyPassword, ProxyDomain);
                // The second argument makes WebProxy skip the proxy for local addresses, and the
                // array lists the other hosts to bypass. The address is rebuilt from the split
                // parts, so a port that never parsed shows up here as its earlier value or 0.
                return new WebProxy(ProxyServer + ":" + ProxyServerPort.ToString(), ProxyByPassEnabled, strBypass, credentials);
            }
            return null;
        }

        /// <summary>
        /// Fills a form from the same registry values. Reflection looks up each control as a field
        /// or property by exact name, so frm must expose chkNoProxy, txtProxyAddr, txtProxyPort,
        /// chkBypass, txtBypass, txtUser, txtPassword and txtDomain for the values present. A
        /// missing member throws, except inside the port and password try blocks. This method only
        /// reads the key and never changes this instance's properties.
        /// </summary>
        public void GetProxySettings(Object frm)
        {
            int i;
            string[] strNames;
            RegistryKey HKLM;
            object ctl;

            if (Is64bitOS == true)
            {
                HKLM = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Citrix\GenericHDX");
            }
            else
            {
                HKLM = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CITRIX\GenericHDX");
            }
            if (HKLM == null)
            {
                return;
            }
            
            strNames = HKLM.GetValueNames();
            for (i = 0; i <= strNames.Length - 1; i++)
            {
                switch (strNames[i])
                {
                    case "ProxyEnabled":
                        if (Convert.ToInt32(HKLM.GetValue("ProxyEnabled", 0)) == 1)
                        {
                            // A stored 1 sets the control named chkNoProxy to checked. Any other
                            // value leaves it as it is, since this method never unchecks a box.
                            ctl = frm.GetType().InvokeMember("chkNoProxy", System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.GetProperty, null, frm, null);
                            ctl.GetType().InvokeMember("Checked", System.Reflection.BindingFlags.SetProperty, null, ctl, new object[] { true });
                        }
                        break;
                    case "ProxyServer":
                        if (HKLM.GetValue("ProxyServer") != null)
                        {
                            ctl = frm.GetType().InvokeMember("txtProxyAddr", System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.GetProperty, null, frm, null);
                            ctl.GetType().InvokeMember("Text", System.Reflection.BindingFlags.SetProperty, null, ctl, new object[] { HKLM.GetValue("ProxyServer").ToString().Split(':')[0] });
                            try
                            {
                                ctl = frm.GetType().InvokeMember("txtProxyPort", System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.GetProperty, null, frm, null);
                                ctl.GetType().InvokeMember("Text", System.Reflection.BindingFlags.SetProperty, null, ctl, new object[] { HKLM.GetValue("ProxyServer").ToString().Split(':')[1] });
                            }
                            catch (Exception ex)
                            { }
                        }
                        break;
                    case "ProxyByPassAddress":
                        if (HKLM.GetValue("ProxyByPassAddress") != null)
                        {
                            string strBPAddr;
                            // The direct string cast throws if the value is not a string. Unlike
                            // GetProxyConfig, semicolons are not trimmed here, so "intra;<local>"
                            // checks chkBypass and shows "intra;".
                            strBPAddr = ((string)HKLM.GetValue("ProxyByPassAddress"));
                            if (strBPAddr.Contains("<local>"))
                            {
                                ctl = frm.GetType().InvokeMember("chkBypass", System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.GetProperty, null, frm, null);
                                ctl.GetType().InvokeMember("Checked", System.Reflection.BindingFlags.SetProperty, null, ctl, new object[] { true });
                                strBPAddr = strBPAddr.Replace("<local>", "");
                            }
                            ctl = frm.GetType().InvokeMember("txtBypass", System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.GetProperty, null, frm, null);
                            ctl.GetType().InvokeMember("Text", System.Reflection.BindingFlags.SetProperty, null, ctl, new object[] { strBPAddr });
                        }
                        break;
                    case "ProxyUsername":
                        ctl = frm.GetType().InvokeMember("txtUser", System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.GetProperty, null, frm, null);
                        ctl.GetType().InvokeMember("Text", System.Reflection.BindingFlags.SetProperty, null, ctl, new object[] { HKLM.GetValue("ProxyUsername") });
                        break;
                    case "ProxyPassword":
                        ZENMEZOEncryption.ClsEncryption clsEnc;
                        clsEnc = new ZENMEZOEncryption.ClsEncryption();
                        if (HKLM.GetValue("ProxyPassword") != null)
                        {
                            try
                            {
                                ctl = frm.GetType().InvokeMember("txtPassword", System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.GetProperty, null, frm, null);
                                // The form path always decrypts, whatever PasswordEncrptedTemp
                                // holds. If decryption fails, the catch leaves txtPassword
                                // unchanged.
                                ctl.GetType().InvokeMember("Text", System.Reflection.BindingFlags.SetProperty, null, ctl, new object[] { clsEnc.DecryptStringValue(HKLM.GetValue("ProxyPassword").ToString(), "PASSWORD_ENCRYPTION_KEY_PLACEHOLDER") });
                            }
                            catch (Exception ex)
                            { }
                        }
                        break;
                    case "ProxyDomain":
                        ctl = frm.GetType().InvokeMember("txtDomain", System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.GetProperty, null, frm, null);
                        ctl.GetType().InvokeMember("Text", System.Reflection.BindingFlags.SetProperty, null, ctl, new object[] { HKLM.GetValue("ProxyDomain") });
                        break;
                }
            }
            HKLM.Close();
        }

        /// <summary>
        /// Writes all six values on every call, overwriting what is there. PasswordEncrpted tells
        /// whether ProxyPassword already holds encrypted text, as it does after a GetProxyConfig
        /// read with the flag false.
        /// </summary>
        public void SaveProxySettings(Boolean PasswordEncrpted)
        {
            ZENMEZOEncryption.ClsEncryption clsEnc;
            string strBypass;
            
            RegistryKey HKLM;

            if (Is64bitOS == true)
            {
                // CreateSubKey opens the key for writing, or creates it if absent, so unlike the
                // read methods this needs write rights under HKLM.
                HKLM = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Citrix\GenericHDX");
            }
            else
            {
                HKLM = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CITRIX\GenericHDX");
            }

            HKLM.SetValue("ProxyEnabled", ProxyEnabled ? 1 : 0, RegistryValueKind.DWord);
            string strProxy;
            strProxy = ProxyServer + ":" + ProxyServerPort.ToString();
            // A blank server stores "" instead of ":0". Otherwise host "host" with port 8080
            // stores "host:8080", and Trim(':') strips only colons at either end.
            if (ProxyServer.Trim() == "")
            {
                strProxy = "";
            }
            HKLM.SetValue("ProxyServer", strProxy.Trim(':'), RegistryValueKind.String);
            strBypass = ProxyByPassAddress;
            if (ProxyByPassEnabled)
            {
                // Rebuilds the form GetProxyConfig parses. "intra;" becomes "intra;<local>", while
                // an empty address becomes ";<local>", which the TrimStart below turns into
                // "<local>".
                strBypass = strBypass.TrimEnd(';');
                strBypass += ";<local>";
            }
            HKLM.SetValue("ProxyByPassAddress", strBypass.TrimStart(';'), RegistryValueKind.String);
            HKLM.SetValue("ProxyUsername", ProxyUsername, RegistryValueKind.String);
            clsEnc = new ZENMEZOEncryption.ClsEncryption();
            if (ProxyPassword.Trim() == "")
            {
                HKLM.SetValue("ProxyPassword", "", RegistryValueKind.String);
            }
            else if (!PasswordEncrpted)
            {
                // After this branch the property holds the encrypted text, so a later call with
                // false on the same instance encrypts that text again.
                ProxyPassword = clsEnc.EncryptStringValue(ProxyPassword, "PASSWORD_ENCRYPTION_KEY_PLACEHOLDER");
                HKLM.SetValue("ProxyPassword", ProxyPassword, RegistryValueKind.String);
            }
            else
            {
                HKLM.SetValue("ProxyPassword", ProxyPassword, RegistryValueKind.String);
            }
            HKLM.SetValue("ProxyDomain", ProxyDomain, RegistryValueKind.String);
            HKLM.Close();
        }
    }
}
