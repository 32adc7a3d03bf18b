using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorriLor.Core.Library;
using DorriLor.Core.Library.Classes;
using Microsoft.Win32;
using Oxalis.Windows.Shell;

namespace CoreExample
{
    /// <summary>
    /// Calls the core library the way the desktop app and the service do; the first argument names
    /// the call, and what it did is printed.
    /// </summary>
    public static class Program
    {
        private static readonly string[] s_knownFolders = { "Personal", "My Pictures", "Desktop", "My Music", "Favorites", "Downloads", "Links", "My Video" };

        public static int Main(string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "startup":
                    RegistryWorker.DoRegistryWork();
                    Console.WriteLine("Debug: " + CoreGlobalVari.IsDebug);
                    Console.WriteLine("IDP: " + CoreGlobalVari.MagellanIDP);
                    Console.WriteLine("Chrome native messaging: " + Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Google\Chrome\NativeMessagingHosts\com.google.chrome.magellan")?.GetValue(""));
                    Console.WriteLine("Firefox native messaging: " + Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Mozilla\NativeMessagingHosts\mozilla.firefox.magellan")?.GetValue(""));
                    CoreGlobalVari.MyKnownFolderOriginals.ForEach(f => Console.WriteLine("Original " + f.KnownName + ": " + f.KnownOrigialPath));
                    CoreGlobalVari.OneDriveSynced.ForEach(o => Console.WriteLine("OneDrive " + o.Identifier + ": " + o.MountPoint + " = " + o.UrlNamespace));
                    CoreGlobalVari.InstalledBrowers.ForEach(b => Console.WriteLine("Browser " + b.Name + ": " + b.Path));
                    CoreGlobalVari.MySharesLeftOver.ForEach(PrintShare);
                    return 0;
                case "shares":
                    return Shares(args);
                case "redirect":
                    if (args.Length < 2)
                    {
                        break;
                    }
                    RegistryWorker.GetCurrentUserRedirectOriPaths();
                    KnownFolderRedirect.RedirectKnownFolders(args[1]);
                    PrintKnownFolders();
                    return 0;
                case "reset":
                    RegistryWorker.GetCurrentUserRedirectOriPaths();
                    KnownFolderRedirect.ResetRedirects();
                    PrintKnownFolders();
                    return 0;
                case "extensions":
                    RegistryWorker.GetInstalledBrowsers();
                    ExtensionInstaller.InstallChromeExtension();
                    ExtensionInstaller.InstallFireExtension();
                    RegistryKey chrome = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Google\Chrome\Extensions\dhpakmahcjnimdcdkohedncjcngofbni\");
                    Console.WriteLine("Chrome extension: " + chrome?.GetValue("path") + " version " + chrome?.GetValue("version"));
                    Console.WriteLine("Firefox extension: " + Registry.LocalMachine.OpenSubKey(@"Software\Mozilla\Firefox\Extensions\")?.GetValue("BrowserExtension@portal.example"));
                    return 0;
                case "encrypt":
                    if (args.Length < 2)
                    {
                        break;
                    }
                    Console.WriteLine(DesktopEncryption.Encrypt(args[1]));
                    return 0;
                case "decrypt":
                    if (args.Length < 2)
                    {
                        break;
                    }
                    Console.WriteLine(DesktopEncryption.Decrypt(args[1]));
                    return 0;
                case "update":
                    return args.Length > 1 && args[1] == "ui" ? UpdateForUI() : UpdateForService();
                case "log":
                    if (args.Length < 2)
                    {
                        break;
                    }
                    LogWriter.writemessageToLog(args[1], "CoreExample");
                    return 0;
            }
            Console.Error.WriteLine("usage: CoreExample startup | shares add <id> <letter> <path> [name] | shares remove <id> | shares list");
            Console.Error.WriteLine("       | redirect <root> | reset | extensions | encrypt <text> | decrypt <base64> | log <message> | update [ui]");
            return 2;
        }

        private static int Shares(string[] args)
        {
            string command = args.Length > 1 ? args[1] : "list";
            if (command == "add" && args.Length > 4)
            {
                RegistryWorker.SetLeftOverShare(new ShareMapped { ShareID = int.Parse(args[2]), Letter = args[3], Path = args[4], Name = args.Length > 5 ? args[5] : args[4] });
            }
            else if (command == "remove" && args.Length > 2)
            {
                RegistryWorker.RemoveLeftOverShare(new ShareMapped { ShareID = int.Parse(args[2]) });
            }
            else if (command != "list")
            {
                Console.Error.WriteLine("usage: CoreExample shares add <id> <letter> <path> [name] | shares remove <id> | shares list");
                return 2;
            }
            RegistryWorker.GetLeftOverShares();
            CoreGlobalVari.MySharesLeftOver.ForEach(PrintShare);
            return 0;
        }

        /// <summary>
        /// Runs what the service's update task runs, AutoUpdater.Create(token) then Update(), and
        /// returns once Update() has finished or the update has started. Ctrl+C cancels the token.
        /// </summary>
        private static int UpdateForService()
        {
            CancellationTokenSource cancel = new CancellationTokenSource();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; cancel.Cancel(); };
            AutoUpdater updater = AutoUpdater.Create(cancel.Token);
            ManualResetEventSlim started = PrintUpdateEvents(updater);
            Task update = Task.Run(() => updater.Update());
            WaitHandle.WaitAny(new[] { ((IAsyncResult)update).AsyncWaitHandle, started.WaitHandle });
            Console.WriteLine("Current version: " + updater.CurrentVersion + ", latest found: " + updater.LatestVersion);
            return 0;
        }

        /// <summary>
        /// The desktop app's strategy: check and download asynchronously, then apply.
        /// </summary>
        private static int UpdateForUI()
        {
            AutoUpdater updater = AutoUpdater.GetForProxyUI();
            ManualResetEventSlim started = PrintUpdateEvents(updater);
            updater.CheckForUpdateAsync().Wait();
            Task<bool> download = (Task<bool>)updater.DownloadUpdateAsync();
            Console.WriteLine("Downloaded: " + download.Result);
            try
            {
                if (download.Result)
                {
                    updater.ApplyUpdate();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Apply failed: " + ex.Message);
            }
            Console.WriteLine("Current version: " + updater.CurrentVersion + ", latest found: " + updater.LatestVersion + ", started: " + started.IsSet);
            return 0;
        }

        private static ManualResetEventSlim PrintUpdateEvents(AutoUpdater updater)
        {
            ManualResetEventSlim started = new ManualResetEventSlim();
            updater.UpdateFound += (sender, e) => Console.WriteLine("Update found: " + e.Version + ", posted " + e.PostedDate.ToString("yyyy-MM-dd") + ", " + e.FileSize + " bytes");
            updater.CheckForUpdateCompleted += (sender, e) => Console.WriteLine("Check completed" + (e.Error == null ? "" : ": " + e.Error.Message));
            updater.DownloadUpdateProgressChanged += (sender, e) => Console.WriteLine("Downloading: " + e.ProgressPercentage + "%");
            updater.DownloadUpdateCompleted += (sender, e) => Console.WriteLine("Download completed" + (e.Cancelled ? " (cancelled or already there)" : "") + (e.Error == null ? "" : ": " + e.Error.Message));
            updater.UpdateStarting += (sender, e) => Console.WriteLine("Update starting");
            updater.UpdateStarted += (sender, e) => { Console.WriteLine("Update started"); started.Set(); };
            return started;
        }

        private static void PrintShare(ShareMapped share)
        {
            Console.WriteLine("Left-over share " + share.ShareID + ": " + share.Letter + " = " + share.Path + " (" + share.Name + ")");
        }

        private static void PrintKnownFolders()
        {
            KnownFolderManager manager = new KnownFolderManager();
            foreach (string name in s_knownFolders)
            {
                Console.WriteLine(name + ": " + manager.GetFolderByName(name).Path);
            }
        }
    }
}
