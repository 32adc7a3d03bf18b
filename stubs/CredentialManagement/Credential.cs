// Stand-in for the CredentialManagement package (a wrapper of the Windows credential store), which no
// registry here serves. Only the members CredentialClass calls. A Session credential is kept in memory for
// as long as the process lives; an Enterprise or LocalComputer credential is kept in the user's registry
// (Software\CredentialManagement\<target>), so it outlives the process. The password is kept as it is
// given. Exists, Load and Delete find a credential by its target, in memory first.
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace CredentialManagement
{
    public enum PersistanceType
    {
        Session = 1,
        LocalComputer = 2,
        Enterprise = 3,
    }

    public class Credential
    {
        private const string StoreKey = @"Software\CredentialManagement";

        private static readonly Dictionary<string, Credential> s_session = new Dictionary<string, Credential>(StringComparer.OrdinalIgnoreCase);

        public string Target { get; set; }

        public PersistanceType PersistanceType { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public bool Save()
        {
            if (string.IsNullOrEmpty(Target))
            {
                return false;
            }
            Delete();
            // A Session credential lives only in this process's dictionary, so other processes
            // never see it; the Windows credential store that the real package wraps keeps a
            // Session credential for the whole logon session. The other types go to the registry
            // in plain text instead of that store.
            if (PersistanceType == PersistanceType.Session)
            {
                lock (s_session)
                {
                    s_session[Target] = new Credential { Target = Target, PersistanceType = PersistanceType, Username = Username, Password = Password };
                }
                return true;
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(StoreKey + "\\" + Target))
            {
                key.SetValue("PersistanceType", (int)PersistanceType);
                key.SetValue("Username", Username ?? "");
                key.SetValue("Password", Password ?? "");
            }
            return true;
        }

        public bool Exists()
        {
            if (string.IsNullOrEmpty(Target))
            {
                return false;
            }
            lock (s_session)
            {
                if (s_session.ContainsKey(Target))
                {
                    return true;
                }
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StoreKey + "\\" + Target))
            {
                return key != null;
            }
        }

        public bool Load()
        {
            if (string.IsNullOrEmpty(Target))
            {
                return false;
            }
            lock (s_session)
            {
                Credential stored;
                if (s_session.TryGetValue(Target, out stored))
                {
                    PersistanceType = stored.PersistanceType;
                    Username = stored.Username;
                    Password = stored.Password;
                    return true;
                }
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StoreKey + "\\" + Target))
            {
                if (key == null)
                {
                    return false;
                }
                PersistanceType = (PersistanceType)(int)key.GetValue("PersistanceType", (int)PersistanceType.LocalComputer);
                Username = (string)key.GetValue("Username", "");
                Password = (string)key.GetValue("Password", "");
                return true;
            }
        }

        public bool Delete()
        {
            if (string.IsNullOrEmpty(Target))
            {
                return false;
            }
            bool found;
            lock (s_session)
            {
                found = s_session.Remove(Target);
            }
            using (RegistryKey store = Registry.CurrentUser.OpenSubKey(StoreKey, true))
            {
                if (store != null && Array.Exists(store.GetSubKeyNames(), name => string.Equals(name, Target, StringComparison.OrdinalIgnoreCase)))
                {
                    store.DeleteSubKeyTree(Target);
                    found = true;
                }
            }
            return found;
        }
    }
}
