/*
 * Stores and reads one user name and password pair in the Windows credential store through the
 * CredentialManagement package, and turns SecureString values into plain strings for it. The two
 * own targets hold the password as passed through DesktopEncryption.Encrypt and are read back
 * through DesktopEncryption.Decrypt, so a pair written by a Set method can only be read by the
 * matching Get method. The Office targets are written with the password as is.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using CredentialManagement;
using DorriLor.Core.Library.Classes;

/*
 * Using credential management package from nuget
 *  .NET Credential Management. Manipulate the credential store in control panel.
 */

namespace RalviDex.Classes
{
    public static class CredentialClass
    {
        /// <summary>
        /// Mutable holder passed into the Set methods and returned by the Get methods; it performs
        /// no copying or validation of its own.
        /// </summary>
        public class UserPass
        {

            private string _username;
            private SecureString _password;

            public UserPass()
            {
            }

            public string Username { get => _username; set => _username = value; }
            public SecureString Password { get => _password; set => _password = value; }
        }

        /// <summary>
        /// Writes the persistent entry that GetCredentials reads and DeleteCredentials removes; a
        /// null Username or Password on _cred ends in an exception, because ConvertToUnsecureString
        /// throws on null.
        /// </summary>
        public static bool SetCredentials(UserPass _cred)
        {
            var cred = new Credential
            {
                Target = "DorriLorOpret2",
                PersistanceType = PersistanceType.Enterprise,
                Username = _cred.Username,
                Password = DesktopEncryption.Encrypt(_cred.Password.ConvertToUnsecureString())
            };
            return cred.Save();
        }
        /// <summary>
        /// Same as SetCredentials but under its own target with Session persistence, which the
        /// Windows credential store keeps only for the current logon session; read back by
        /// GetSessionCredentials.
        /// </summary>
        public static bool SetSessionCredentials(UserPass _cred)
        {
            var cred = new Credential
            {
                Target = "DorriLorOpretSession",
                PersistanceType = PersistanceType.Session,
                Username = _cred.Username,
                Password = DesktopEncryption.Encrypt(_cred.Password.ConvertToUnsecureString())
            };
            return cred.Save();
        }

        /// <summary>
        /// Writes two entries keyed by the lower-cased user name, for example "User" gives targets
        /// ending in "user", with no Username set and with no DesktopEncryption step on the
        /// password.
        /// </summary>
        public static bool SetOfficeCredentials(UserPass _cred)
        {
            var cred = new Credential
            {
                Target = "Office365Credentials_" + _cred.Username.ToLower(),
                PersistanceType = PersistanceType.LocalComputer,
                Password = _cred.Password.ConvertToUnsecureString()
            };
            // Prepared for an SSO on MS Office also
            var cred2 = new Credential();
            cred2.Target = "MicrosoftOffice16_Data:SSPI:" + _cred.Username.ToLower();
            cred2.PersistanceType = PersistanceType.LocalComputer;
            cred2.Password = _cred.Password.ConvertToUnsecureString();

            cred.Save();
            // The result of the first Save is not checked; the return value reflects only the
            // second entry.
            return cred2.Save();
        }

        /// <summary>
        /// Returns null when no entry exists under the target; otherwise loads it and rebuilds the
        /// pair, decrypting the stored password.
        /// </summary>
        public static UserPass GetCredentials()
        {
            var cred = new Credential
            {
                Target = "DorriLorOpret2",
            };
            if (!cred.Exists())
            {

                return null;
            }

            cred.Load();

            var _cred = new UserPass()
            {
                Username = cred.Username
            };
            var secureString = new SecureString();
            // Appends the decrypted text to the SecureString one character at a time, since
            // SecureString has no constructor taking a managed string.
            Array.ForEach(DesktopEncryption.Decrypt(cred.Password).ToCharArray(), secureString.AppendChar);
            _cred.Password = secureString;

            return _cred;
        }
        public static UserPass GetSessionCredentials()
        {
            var cred = new Credential
            {
                Target = "DorriLorOpretSession",
            };
            if (!cred.Exists())
            {

                return null;
            }

            cred.Load();

            var _cred = new UserPass()
            {
                Username = cred.Username
            };
            var secureString = new SecureString();
            Array.ForEach(DesktopEncryption.Decrypt(cred.Password).ToCharArray(), secureString.AppendChar);
            _cred.Password = secureString;

            return _cred;
        }
        /// <summary>
        /// Removes only the persistent target; the session and Office entries are left in place.
        /// </summary>
        public static void DeleteCredentials()
        {
            var cred = new Credential
            {
                Target = "DorriLorOpret2",
            };
            cred.Delete();
        }

        /// <summary>
        /// Copies the secret into an unmanaged Unicode buffer, builds a managed string from it, and
        /// zeroes and frees the buffer in finally, even if building the string throws.
        /// </summary>
        public static string ConvertToUnsecureString(this SecureString securePassword)
        {
            if (securePassword == null)
                throw new ArgumentNullException(nameof(securePassword));

            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }

    }
}
