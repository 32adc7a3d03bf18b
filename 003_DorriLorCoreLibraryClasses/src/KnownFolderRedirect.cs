/*
 * Redirects eight Windows known folders into a tree under one chosen path (Documents, plus
 * Pictures, Desktop, Music, Favorites, Downloads, Links and Videos inside it) and can later point
 * them back. GetOriginalPaths records each folder's current path in
 * CoreGlobalVari.MyKnownFolderOriginals. RedirectKnownFolders creates the target directories and
 * then redirects. ResetRedirects reads the recorded paths back, so GetOriginalPaths must run
 * first, before any redirect. After redirecting or resetting, RefreshWindows sends shell change
 * notifications and refreshes open File Explorer windows; the three public folder operations catch
 * their own exceptions and only log them through LogWriter.
 */
namespace DorriLor.Core.Library.Classes
{
    using Newtonsoft.Json;
    using Oxalis.Windows.Shell;
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;

    public class KnownFolderRedirect
    {
        /// <summary>
        /// Shell change-notification event IDs and flags, passed to SHChangeNotify in
        /// RefreshWindows.
        /// </summary>
        private const int SHCNE_ALLEVENTS = 0x7fffffff;
        private const int SHCNE_ASSOCCHANGED = 0x8000000;
        private const int SHCNE_UPDATEDIR = 0x1000;
        private const uint SHCNF_DWORD = 3;
        private const uint SHCNF_IDLIST = 0;

        /// <summary>
        /// Appends one OriginalFolderDetails per folder, with the folder's path as it is right now.
        /// All eight lookups finish before any Add, so a failed lookup adds nothing, while a
        /// failure during the adds keeps the entries added before it. Each call appends again
        /// without clearing, and ResetRedirects takes the first match, so the earliest capture
        /// wins. Calling this after a redirect captures the redirected paths, not the original
        /// ones.
        /// </summary>
        public static void GetOriginalPaths()
        {
            try
            {
                KnownFolderManager m = new KnownFolderManager();

                var documentsFolder = m.GetFolderByName("Personal");

                var picturesFolder = m.GetFolderByName("My Pictures");
                var desktopFolder = m.GetFolderByName("Desktop");
                var musicFolder = m.GetFolderByName("My Music");
                var favouritesFolder = m.GetFolderByName("Favorites");
                var downloadsFolder = m.GetFolderByName("Downloads");
                var linksFolder = m.GetFolderByName("Links");
                var videosFolder = m.GetFolderByName("My Video");

                // ResetRedirects finds these entries by the lookup names used above ("Personal",
                // "My Pictures" and so on), so a reset only works when Definition.Name equals
                // those names.
                CoreGlobalVari.MyKnownFolderOriginals.Add(new OriginalFolderDetails { KnownName = documentsFolder.Definition.Name, KnownOrigialPath = documentsFolder.Path });
                CoreGlobalVari.MyKnownFolderOriginals.Add(new OriginalFolderDetails { KnownName = picturesFolder.Definition.Name, KnownOrigialPath = picturesFolder.Path });
                CoreGlobalVari.MyKnownFolderOriginals.Add(new OriginalFolderDetails { KnownName = desktopFolder.Definition.Name, KnownOrigialPath = desktopFolder.Path });
                CoreGlobalVari.MyKnownFolderOriginals.Add(new OriginalFolderDetails { KnownName = musicFolder.Definition.Name, KnownOrigialPath = musicFolder.Path });
                CoreGlobalVari.MyKnownFolderOriginals.Add(new OriginalFolderDetails { KnownName = favouritesFolder.Definition.Name, KnownOrigialPath = favouritesFolder.Path });
                CoreGlobalVari.MyKnownFolderOriginals.Add(new OriginalFolderDetails { KnownName = downloadsFolder.Definition.Name, KnownOrigialPath = downloadsFolder.Path });
                CoreGlobalVari.MyKnownFolderOriginals.Add(new OriginalFolderDetails { KnownName = linksFolder.Definition.Name, KnownOrigialPath = linksFolder.Path });
                CoreGlobalVari.MyKnownFolderOriginals.Add(new OriginalFolderDetails { KnownName = videosFolder.Definition.Name, KnownOrigialPath = videosFolder.Path });
            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Error Getting Current Paths: " + ex.Message, nameof(KnownFolderRedirect));
            }
        }

        /// <summary>
        /// Example: path "D:\Data" sends the "Personal" folder to "D:\Data\Documents" and "My
        /// Pictures" to "D:\Data\Documents\Pictures"; every other folder likewise lands inside the
        /// new Documents folder. The path is joined with a literal backslash, so a trailing
        /// separator in path gives a doubled one.
        /// </summary>
        public static void RedirectKnownFolders(string path)
        {
            try
            {
                KnownFolderManager m = new KnownFolderManager();

                var documentsFolder = m.GetFolderByName("Personal");

                var picturesFolder = m.GetFolderByName("My Pictures");
                var desktopFolder = m.GetFolderByName("Desktop");
                var musicFolder = m.GetFolderByName("My Music");
                var favouritesFolder = m.GetFolderByName("Favorites");
                var downloadsFolder = m.GetFolderByName("Downloads");
                var linksFolder = m.GetFolderByName("Links");
                var videosFolder = m.GetFolderByName("My Video");


                KnownFolderManager.RedirectFlags redirectFlags = KnownFolderManager.RedirectFlags.Unpin | KnownFolderManager.RedirectFlags.Pin;

                // Directories are created before any Redirect call so each target exists; if
                // creation throws, nothing is redirected and the error is only logged.
                doDirectoryCheckandCreate(path);

                // Redirects run one by one with no rollback: if one throws, those before it stay
                // redirected, the rest keep their old paths, and RefreshWindows is skipped.
                m.Redirect(documentsFolder.Id, new IntPtr(0), redirectFlags, path + @"\Documents", null);
                m.Redirect(picturesFolder.Id, new IntPtr(0), redirectFlags, path + @"\Documents\Pictures", null);
                m.Redirect(desktopFolder.Id, new IntPtr(0), redirectFlags, path + @"\Documents\Desktop", null);
                m.Redirect(musicFolder.Id, new IntPtr(0), redirectFlags, path + @"\Documents\Music", null);
                m.Redirect(favouritesFolder.Id, new IntPtr(0), redirectFlags, path + @"\Documents\Favorites", null);
                m.Redirect(downloadsFolder.Id, new IntPtr(0), redirectFlags, path + @"\Documents\Downloads", null);
                m.Redirect(linksFolder.Id, new IntPtr(0), redirectFlags, path + @"\Documents\Links", null);
                m.Redirect(videosFolder.Id, new IntPtr(0), redirectFlags, path + @"\Documents\Videos", null);

                RefreshWindows();

            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Error: " + ex.Message, nameof(KnownFolderRedirect));
            }
        }

        /// <summary>
        /// Creates the Documents folder and its seven subfolders under path.
        /// Directory.CreateDirectory also creates any missing parents, so path itself need not
        /// exist beforehand. Exceptions are not caught here and reach the catch in
        /// RedirectKnownFolders.
        /// </summary>
        private static void doDirectoryCheckandCreate(string path)
        {
            if (!Directory.Exists(path + @"\Documents"))
            {
                Directory.CreateDirectory(path + @"\Documents");
            }

            if (!Directory.Exists(path + @"\Documents\Pictures"))
            {
                Directory.CreateDirectory(path + @"\Documents\Pictures");
            }

            if (!Directory.Exists(path + @"\Documents\Desktop"))
            {
                Directory.CreateDirectory(path + @"\Documents\Desktop");
            }

            if (!Directory.Exists(path + @"\Documents\Music"))
            {
                Directory.CreateDirectory(path + @"\Documents\Music");
            }

            if (!Directory.Exists(path + @"\Documents\Favorites"))
            {
                Directory.CreateDirectory(path + @"\Documents\Favorites");
            }

            if (!Directory.Exists(path + @"\Documents\Downloads"))
            {
                Directory.CreateDirectory(path + @"\Documents\Downloads");
            }

            if (!Directory.Exists(path + @"\Documents\Links"))
            {
                Directory.CreateDirectory(path + @"\Documents\Links");
            }

            if (!Directory.Exists(path + @"\Documents\Videos"))
            {
                Directory.CreateDirectory(path + @"\Documents\Videos");
            }
        }

        /// <summary>
        /// Points each folder back at the path recorded by GetOriginalPaths, using the same flags
        /// as RedirectKnownFolders. First throws when no entry has the given name, for example when
        /// GetOriginalPaths never ran. That lands in the catch: folders handled earlier are already
        /// reset, while the rest stay redirected.
        /// </summary>
        public static void ResetRedirects()
        {
            try
            {
                KnownFolderManager m = new KnownFolderManager();

                var documentsFolder = m.GetFolderByName("Personal");

                var picturesFolder = m.GetFolderByName("My Pictures");
                var desktopFolder = m.GetFolderByName("Desktop");
                var musicFolder = m.GetFolderByName("My Music");
                var favouritesFolder = m.GetFolderByName("Favorites");
                var downloadsFolder = m.GetFolderByName("Downloads");
                var linksFolder = m.GetFolderByName("Links");
                var videosFolder = m.GetFolderByName("My Video");

                KnownFolderManager.RedirectFlags redirectFlags = KnownFolderManager.RedirectFlags.Unpin | KnownFolderManager.RedirectFlags.Pin;

                m.Redirect(documentsFolder.Id, new IntPtr(0), redirectFlags,
                    CoreGlobalVari.MyKnownFolderOriginals.First(p => p.KnownName == "Personal").KnownOrigialPath, null);

                m.Redirect(picturesFolder.Id, new IntPtr(0), redirectFlags,
                    CoreGlobalVari.MyKnownFolderOriginals.First(p => p.KnownName == "My Pictures").KnownOrigialPath, null);

                m.Redirect(desktopFolder.Id, new IntPtr(0), redirectFlags,
                    CoreGlobalVari.MyKnownFolderOriginals.First(p => p.KnownName == "Desktop").KnownOrigialPath, null);

                m.Redirect(musicFolder.Id, new IntPtr(0), redirectFlags,
                    CoreGlobalVari.MyKnownFolderOriginals.First(p => p.KnownName == "My Music").KnownOrigialPath, null);

                m.Redirect(favouritesFolder.Id, new IntPtr(0), redirectFlags,
                    CoreGlobalVari.MyKnownFolderOriginals.First(p => p.KnownName == "Favorites").KnownOrigialPath, null);

                m.Redirect(downloadsFolder.Id, new IntPtr(0), redirectFlags,
                    CoreGlobalVari.MyKnownFolderOriginals.First(p => p.KnownName == "Downloads").KnownOrigialPath, null);

                m.Redirect(linksFolder.Id, new IntPtr(0), redirectFlags,
                    CoreGlobalVari.MyKnownFolderOriginals.First(p => p.KnownName == "Links").KnownOrigialPath, null);

                m.Redirect(videosFolder.Id, new IntPtr(0), redirectFlags,
                    CoreGlobalVari.MyKnownFolderOriginals.First(p => p.KnownName == "My Video").KnownOrigialPath, null);

                RefreshWindows();
            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Error Resetting Redirects: " + ex.Message, nameof(KnownFolderRedirect));
            }
        }

        /// <summary>
        /// Pairs a known folder's definition name with the path captured for it by
        /// GetOriginalPaths.
        /// </summary>
        public class OriginalFolderDetails
        {
            public string KnownName { get; set; }
            public string KnownOrigialPath { get; set; }
        }

        /// <summary>
        /// Win32 shell32 function that tells the shell something has changed; within this class it
        /// is called only by RefreshWindows.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHChangeNotify", CharSet = CharSet.Auto)]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// Sends three change notifications with no item pointers, then refreshes open Explorer
        /// windows. Nothing here catches exceptions, so a failure reaches the caller. The redirect
        /// and reset methods call it inside their try blocks, so there a failure is only logged.
        /// </summary>
        public static void RefreshWindows()
        {
            SHChangeNotify(SHCNE_ALLEVENTS, SHCNF_DWORD, IntPtr.Zero, IntPtr.Zero);
            SHChangeNotify(SHCNE_UPDATEDIR, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
            RefreshWindowsExplorer();
        }

        public static void RefreshWindowsExplorer()
        {
            // Late-binds to the COM class with this CLSID; passing true for throwOnError makes an
            // unregistered class throw instead of returning null.
            Type shellType = Type.GetTypeFromCLSID(new Guid("13709620-C279-11CE-A49E-444553540000"), true);
            object shell = Activator.CreateInstance(shellType);
            // Windows, Count, Item, Name and Refresh are all reached by name through reflection,
            // so a missing member fails only at run time.
            object windows = shellType.InvokeMember("Windows", BindingFlags.InvokeMethod, null, shell, new object[0]);
            Type windowsType = windows.GetType();
            object windowCount = windowsType.InvokeMember("Count", BindingFlags.GetProperty, null, windows, null);
            // Items are fetched by index from 0 to Count minus 1, with Count unboxed to int on
            // each pass.
            for (int i = 0; i < ((int) windowCount); i++)
            {
                object window = windowsType.InvokeMember("Item", BindingFlags.InvokeMethod, null, windows, new object[] { i });
                Type windowType = window.GetType();
                string windowName = (string) windowType.InvokeMember("Name", BindingFlags.GetProperty, null, window, null);
                // Only windows whose Name is exactly "File Explorer" are refreshed; the string
                // comparison is ordinal and case-sensitive, so any other name is skipped.
                if (windowName == "File Explorer")
                {
                    windowType.InvokeMember("Refresh", BindingFlags.InvokeMethod, null, window, null);
                }
            }
        }
    }
}
