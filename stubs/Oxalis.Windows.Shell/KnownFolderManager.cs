// Stand-in for the Oxalis.Windows.Shell package (the Windows shell's known-folder manager), which no
// registry here serves. Only the members KnownFolderRedirect calls. A known folder's path is kept where
// the shell keeps it, in the user's registry under Explorer\User Shell Folders, so a redirect can be
// seen afterwards; a folder never redirected lies in its default place under the user's profile.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Oxalis.Windows.Shell
{
    public class KnownFolderManager
    {
        private const string UserShellFolders = @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";

        // Definition name -> the folder's KNOWNFOLDERID and its default place under the profile.
        private static readonly Dictionary<string, Tuple<Guid, string>> s_folders = new Dictionary<string, Tuple<Guid, string>>
        {
            { "Personal", Tuple.Create(new Guid("FDD39AD0-238F-46AF-ADB4-6C85480369C7"), "Documents") },
            { "My Pictures", Tuple.Create(new Guid("33E28130-4E1E-4676-835A-98395C3BC3BB"), "Pictures") },
            { "Desktop", Tuple.Create(new Guid("B4BFCC3A-DB2C-424C-B029-7FE99A87C641"), "Desktop") },
            { "My Music", Tuple.Create(new Guid("4BD8D571-6D19-48D3-BE97-422220080E43"), "Music") },
            { "Favorites", Tuple.Create(new Guid("1777F761-68AD-4D8A-87BD-30B759FA33DD"), "Favorites") },
            { "Downloads", Tuple.Create(new Guid("374DE290-123F-4565-9164-39C4925E467B"), "Downloads") },
            { "Links", Tuple.Create(new Guid("BFB9D5E0-C6A9-404C-B2B2-AE6DB6AF4968"), "Links") },
            { "My Video", Tuple.Create(new Guid("18989B1D-99B5-455B-841C-AB7C74E4DDFC"), "Videos") },
        };

        [Flags]
        public enum RedirectFlags
        {
            Unpin = 0x40,
            Pin = 0x80,
        }

        public class FolderDefinition
        {
            public string Name { get; internal set; }
        }

        public class KnownFolder
        {
            public Guid Id { get; internal set; }
            public string Path { get; internal set; }
            public FolderDefinition Definition { get; internal set; }
        }

        /// <summary>
        /// Throws KeyNotFoundException for a name that is not a known folder.
        /// </summary>
        public KnownFolder GetFolderByName(string name)
        {
            Tuple<Guid, string> folder = s_folders[name];
            string path;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UserShellFolders, false))
            {
                path = key?.GetValue(name) as string;
            }
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), folder.Item2);
            }
            return new KnownFolder { Id = folder.Item1, Path = path, Definition = new FolderDefinition { Name = name } };
        }

        /// <summary>
        /// Points the folder with the given id at targetPath; an id that is no known folder throws.
        /// </summary>
        public void Redirect(Guid id, IntPtr hwnd, RedirectFlags flags, string targetPath, Guid[] exclusion)
        {
            foreach (KeyValuePair<string, Tuple<Guid, string>> folder in s_folders)
            {
                if (folder.Value.Item1 != id)
                {
                    continue;
                }
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UserShellFolders))
                {
                    key.SetValue(folder.Key, targetPath, RegistryValueKind.ExpandString);
                }
                return;
            }
            throw new ArgumentException("Unknown known folder id: " + id, nameof(id));
        }
    }
}
