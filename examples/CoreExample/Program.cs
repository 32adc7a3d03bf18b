/*
 * Main picks a routine by its first argument, runs core library calls and prints what they leave
 * behind. It returns 0 when the routine ran and 2 after printing usage; only the portal password
 * call returns 1. Much of it works through the static CoreGlobalVari: the startup and shares
 * routines print lists from it after registry calls, and Portal writes the customer's address, ID,
 * name, identity provider and cookies into it before it creates the ValnotixWebRequest. The two
 * update routines share PrintUpdateEvents, which prints every updater event and hands back an
 * event that is set once the update has started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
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
        /// <summary>
        /// Names handed one by one to KnownFolderManager.GetFolderByName by PrintKnownFolders,
        /// which prints them in this order.
        /// </summary>
        private static readonly string[] s_knownFolders = { "Personal", "My Pictures", "Desktop", "My Music", "Favorites", "Downloads", "Links", "My Video" };

        public static int Main(string[] args)
        {
            // With no arguments FirstOrDefault gives null, which matches no case. That, an unknown
            // name, or a case that breaks for a missing argument all fall through to the usage
            // text and exit code 2.
            switch (args.FirstOrDefault())
            {
                case "startup":
                    RegistryWorker.DoRegistryWork();
                    Console.WriteLine("Debug: " + CoreGlobalVari.IsDebug);
                    Console.WriteLine("IDP: " + CoreGlobalVari.MagellanIDP);
                    // GetValue("") reads the key's default value. When the key is missing, ?.
                    // yields null, and concatenating null adds nothing, so the line ends after the
                    // colon.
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
                    // GetCurrentUserRedirectOriPaths runs before the folders are changed, here and
                    // in the reset case; both then print where each name in s_knownFolders points.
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
                    // chrome is null when the key is missing, and both ?. reads then print empty
                    // text instead of throwing.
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
                    // Only the exact second argument "ui" picks the desktop strategy; "update"
                    // alone or "update x" runs the service strategy.
                    return args.Length > 1 && args[1] == "ui" ? UpdateForUI() : UpdateForService();
                case "log":
                    if (args.Length < 2)
                    {
                        break;
                    }
                    LogWriter.writemessageToLog(args[1], "CoreExample");
                    return 0;
                case "portal":
                    return Portal(args);
            }
            Console.Error.WriteLine("usage: CoreExample startup | shares add <id> <letter> <path> [name] | shares remove <id> | shares list");
            Console.Error.WriteLine("       | redirect <root> | reset | extensions | encrypt <text> | decrypt <base64> | log <message> | update [ui]");
            Console.Error.WriteLine("       | " + PortalUsage);
            return 2;
        }

        /// <summary>
        /// Shown by both Main's and Portal's usage text, so the two stay the same.
        /// </summary>
        private const string PortalUsage = "portal update | settings | sageid <user> | customer <sageID> | password|upn|portalupn|tiles|apps|shares|authorised <name=value>"
            + " | sharepoint <site url/> <FedAuth> <rtFa>";

        /// <summary>
        /// The portal requests, pointed where the product points them: the customer's address, SageID
        /// and name from HKLM (as the service stores them), the identity provider from HKLM
        /// MagellanIDP. The session cookie, which the desktop app takes from its login browser, is
        /// given as name=value and sent to the customer's and the identity provider's host.
        /// </summary>
        private static int Portal(string[] args)
        {
            // The globals are filled first, because the cookie hosts below are built from them and
            // the calls are made after ValnotixWebRequest is created.
            RegistryWorker.MyRegReturn site = RegistryWorker.GetLocalMachineMagellanAddressReg();
            CoreGlobalVari.CustomerURL = site.address;
            CoreGlobalVari.CustomerID = site.sageID;
            CoreGlobalVari.CustomerName = site.custName;
            CoreGlobalVari.MagellanIDP = RegistryWorker.GetLocalMachineTrinidadAddress();
            // A missing call name becomes "", which matches no case below and ends in the usage
            // text. arg stays null when there is no third argument.
            string call = args.Length > 1 ? args[1] : "";
            string arg = args.Length > 2 ? args[2] : null;
            // Any third argument with an '=' becomes a cookie, except for sharepoint, whose third
            // argument is a site address. Split with a count of 2 cuts at the first '=' only:
            // "sid=a=b" gives the name "sid" and the value "a=b".
            if (arg != null && arg.Contains("=") && call != "sharepoint")
            {
                string[] cookie = arg.Split(new[] { '=' }, 2);
                foreach (string host in new[] { new Uri("https://" + CoreGlobalVari.CustomerURL).Host, new Uri(CoreGlobalVari.MagellanIDP).Host }.Distinct())
                {
                    CoreGlobalVari.MagellanCookies.Add(new Cookie(cookie[0], cookie[1], "/", host));
                }
            }
            ValnotixWebRequest portal = new ValnotixWebRequest(true);
            switch (call)
            {
                case "update":
                    // The parameters the auto updater sends.
                    Dictionary<string, string> parameters = new Dictionary<string, string>();
                    // IntPtr.Size is 8 only in a 64-bit process, so a 32-bit run sends no x64
                    // entry at all rather than false.
                    if (IntPtr.Size == 8)
                    {
                        parameters.Add("x64", "true");
                    }
                    parameters.Add("Brand", "RalviDex");
                    Console.WriteLine("Update location: " + portal.GetSoftwareUpdateLocation(parameters));
                    return 0;
                case "settings":
                    Console.WriteLine("Site settings of " + CoreGlobalVari.CustomerID + ": " + portal.GetApplicationSettings());
                    return 0;
                // The when clauses make sageid and customer without a third argument skip their
                // case and reach the usage text.
                case "sageid" when arg != null:
                    Console.WriteLine("SageID of " + arg + ": " + portal.GetSageIDwithUserName(arg));
                    return 0;
                case "customer" when arg != null:
                    MagellanCustomer customer = portal.GetCustomerCentral(arg);
                    // When SoftwareExpires is true but SoftwareExpiresOn is null, ?. gives null
                    // and the date prints as empty text.
                    Console.WriteLine(customer == null ? "Customer " + arg + ": none" : "Customer " + customer.SageID + ": " + customer.CustomerName + " at " + customer.CustomerURL + ", enabled " + customer.CustomerEnabled
                        + ", premium " + customer.IsMagPremium + ", expires " + (customer.SoftwareExpires ? customer.SoftwareExpiresOn?.ToString("yyyy-MM-dd") : "never") + ", licence " + customer.LicenseKey);
                    return 0;
                case "password":
                    // This is the only call here whose exception is caught, and its failure is the
                    // one path in the program that returns 1.
                    try
                    {
                        Console.WriteLine("Password: " + portal.GetUserPassword());
                        return 0;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Password: failed: " + ex.Message);
                        return 1;
                    }
                case "upn":
                    Console.WriteLine("UPN: " + portal.GetUserUPN());
                    return 0;
                case "portalupn":
                    Console.WriteLine("Portal UPN: " + (portal.requestValnotixUPN(CoreGlobalVari.CustomerURL) ?? "none"));
                    return 0;
                case "tiles":
                    List<TileBuildClass> tiles = portal.requestValnotixTiles(CoreGlobalVari.CustomerURL);
                    // A null list prints none and ?. skips the loop; an empty list prints 0.
                    Console.WriteLine("Tiles: " + (tiles == null ? "none" : tiles.Count.ToString()));
                    tiles?.ForEach(t => Console.WriteLine("Tile " + t.index + " " + t.uniqueId + ": " + t.appTitle + " = " + t.appUrl + " (" + t.size + ", " + t.color + ")"));
                    return 0;
                case "apps":
                    List<RemoteApplication> apps = portal.requestTSApps(CoreGlobalVari.CustomerURL);
                    Console.WriteLine("Remote apps: " + (apps == null ? "none" : apps.Count.ToString()));
                    apps?.ForEach(a => Console.WriteLine("Remote app " + a.ID + " " + a.Name + ": " + a.Path + " on " + a.ServerAddress + " (" + a.VPath + ")"));
                    return 0;
                case "shares":
                    // A path that is not valid Base64 makes Convert.FromBase64String throw
                    // FormatException in the loop below. That ends the program after the shares
                    // before it were printed.
                    List<ShareContent> shares = portal.requestValnotixShares(CoreGlobalVari.CustomerURL);
                    Console.WriteLine("Shares: " + (shares == null ? "none" : shares.Count.ToString()));
                    // The paths come as Base64 of UTF-16, as the desktop app decodes them.
                    shares?.ForEach(s => Console.WriteLine("Share " + s.ID + " " + s.Name + ": " + Encoding.Unicode.GetString(Convert.FromBase64String(s.Path)) + " (" + s.VisableName + ", read-only " + s.ReadOnly + ")"));
                    return 0;
                case "authorised":
                    // GetAwaiter().GetResult() blocks until the task ends and rethrows its
                    // exception as it is, not wrapped in an AggregateException. A console app has
                    // no synchronization context by default, so the wait does not deadlock.
                    Console.WriteLine("Still authorised: " + portal.IsStillAuthorisedAsync().GetAwaiter().GetResult());
                    return 0;
                // Needs the site address, FedAuth and rtFa as the third to fifth arguments. The
                // call takes rtFa before FedAuth, the reverse of the command line.
                case "sharepoint" when args.Length > 4:
                    Cookie context = portal.getSharepointContextCookie(args[2], new Cookie("rtFa", args[4]), new Cookie("FedAuth", args[3]));
                    // Domain and Path are joined with nothing between them: a domain "host" and a
                    // path "/" print as "host/".
                    Console.WriteLine("SharePoint FedAuth: " + (context == null ? "none" : context.Value + " (" + context.Domain + context.Path + ")"));
                    return 0;
            }
            Console.Error.WriteLine("usage: CoreExample " + PortalUsage);
            return 2;
        }

        private static int Shares(string[] args)
        {
            // No subcommand lists the shares.
            string command = args.Length > 1 ? args[1] : "list";
            if (command == "add" && args.Length > 4)
            {
                // int.Parse throws FormatException for a non-numeric ID. The name defaults to the
                // path: shares add 3 H: \\srv\data stores the name \\srv\data.
                RegistryWorker.SetLeftOverShare(new ShareMapped { ShareID = int.Parse(args[2]), Letter = args[3], Path = args[4], Name = args.Length > 5 ? args[5] : args[4] });
            }
            else if (command == "remove" && args.Length > 2)
            {
                // Only ShareID is set, so removal is by ID alone; the other fields keep their
                // defaults.
                RegistryWorker.RemoveLeftOverShare(new ShareMapped { ShareID = int.Parse(args[2]) });
            }
            else if (command != "list")
            {
                Console.Error.WriteLine("usage: CoreExample shares add <id> <letter> <path> [name] | shares remove <id> | shares list");
                return 2;
            }
            // Every add, remove or list ends here: the left-over shares are read back and printed,
            // so the output shows the effect of the change.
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
            // Setting e.Cancel keeps the process alive on Ctrl+C, so the token is cancelled and
            // Update can stop, instead of the process ending.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; cancel.Cancel(); };
            AutoUpdater updater = AutoUpdater.Create(cancel.Token);
            // Handlers are attached before Update runs, so no event fired by it is missed.
            ManualResetEventSlim started = PrintUpdateEvents(updater);
            Task update = Task.Run(() => updater.Update());
            // Task implements IAsyncResult explicitly, hence the cast to reach its wait handle.
            // WaitAny returns at whichever comes first: Update ending, also by an exception, or
            // UpdateStarted setting the event. The versions are printed and 0 is returned in every
            // case.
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
            // Wait blocks until the check ends and wraps any exception from it in an
            // AggregateException, which this method does not catch.
            updater.CheckForUpdateAsync().Wait();
            // The cast needs the returned task to be a Task<bool>, else it throws
            // InvalidCastException. Result then blocks until the download has finished.
            Task<bool> download = (Task<bool>)updater.DownloadUpdateAsync();
            Console.WriteLine("Downloaded: " + download.Result);
            try
            {
                // ApplyUpdate runs only for a download reported true, and only its exceptions are
                // caught here.
                if (download.Result)
                {
                    updater.ApplyUpdate();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Apply failed: " + ex.Message);
            }
            // started.IsSet tells whether UpdateStarted has fired by now.
            Console.WriteLine("Current version: " + updater.CurrentVersion + ", latest found: " + updater.LatestVersion + ", started: " + started.IsSet);
            return 0;
        }

        private static ManualResetEventSlim PrintUpdateEvents(AutoUpdater updater)
        {
            // Set by the UpdateStarted handler. UpdateForService waits on it; UpdateForUI only
            // reads it.
            ManualResetEventSlim started = new ManualResetEventSlim();
            // Every handler only prints, so the updater's work is unchanged; the posted date is
            // printed as year-month-day.
            updater.UpdateFound += (sender, e) => Console.WriteLine("Update found: " + e.Version + ", posted " + e.PostedDate.ToString("yyyy-MM-dd") + ", " + e.FileSize + " bytes");
            updater.CheckForUpdateCompleted += (sender, e) => Console.WriteLine("Check completed" + (e.Error == null ? "" : ": " + e.Error.Message));
            updater.DownloadUpdateProgressChanged += (sender, e) => Console.WriteLine("Downloading: " + e.ProgressPercentage + "%");
            updater.DownloadUpdateCompleted += (sender, e) => Console.WriteLine("Download completed" + (e.Cancelled ? " (cancelled)" : "") + (e.Error == null ? "" : ": " + e.Error.Message));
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
