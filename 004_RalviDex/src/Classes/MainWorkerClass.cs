/*
 * Starts the desktop client, signs the user in and maps the user's web shares to drive letters,
 * then undoes those mappings on exit. The constructor first clears drive mappings and folder
 * redirects left in the registry, hooks application exit, tells the service the app has started
 * and starts the pipe listener. MyWorkerStart waits for the network, detects the site and loads
 * settings, then opens a login window. The login windows and IsStillAuthWindow call back in, and
 * IsStillAuthenticatedReturn routes each result by its calledFrom tag. On success it either
 * refreshes browser cookies or runs CheckMyConnect, which rewrites the https share paths, signs
 * into SharePoint and calls SetShares to map drives, redirect known folders, record mappings and
 * start the periodic check. State is shared through the static CoreGlobalVari and
 * ApplicationGlobalVari, and every window or UI update goes through MyWin's Dispatcher.
 */
using DorriLor.Core.Library.Classes;
using RalviDex.Windows;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

namespace RalviDex.Classes
{
    public class MainWorkerClass
    {
        /// <summary>
        /// The wininet call returns true when the system reports a connection; the out flags
        /// receive the connection type, which checkInternet discards.
        /// </summary>
        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int Description, int ReservedValue);

        /// <summary>
        /// Web request helper that supplies both the settings JSON and the share list used in this
        /// class.
        /// </summary>
        ValnotixWebRequest MyWebRequests = new ValnotixWebRequest(true);

        /// <summary>
        /// Created in setupApplicationEvents, but its timer starts only at the end of SetShares, so
        /// periodic checks begin after the first mapping pass.
        /// </summary>
        private PeriodicCheck periodicCheck;

        /// <summary>
        /// Started at the end of setupGlobalVari, only after the service has been told the
        /// application started.
        /// </summary>
        PipeListener pipeListener = new PipeListener();

        /// <summary>
        /// Besides being the splash window, its Dispatcher is how worker-thread code here creates
        /// windows and touches controls.
        /// </summary>
        MainWindow MyWin;

        /// <summary>
        /// This starts off the we flow instigated when the Windows Application Loads
        /// </summary>
        /// <param name="MyWin"></param>
        public MainWorkerClass(MainWindow MyWin)
        {
            // Stored first because every later step of the flow marshals UI work through this
            // window's Dispatcher.
            this.MyWin = MyWin;

            // Runs before setupGlobalVari, so ApplicationGlobalVari.NetworkChecker and the exit
            // handler exist before any leftover cleanup or pipe traffic.
            setupApplicationEvents();

            setupGlobalVari();
           
        }

        public void setupApplicationEvents()
        {
            ApplicationGlobalVari.NetworkChecker = new NetworkChecker();

            // The instance is not kept; it is constructed only for whatever its constructor sets
            // up.
            new PowerEvents();

            // The exit handler resets folder redirects and removes every mapping made in this
            // session.
            System.Windows.Application.Current.Exit += MyApplication_Exit;

            // The timer is not started here; SetShares starts it once drives are mapped.
            periodicCheck = new PeriodicCheck();

        }

        public void setupGlobalVari()
        {
            // Runs before the cleanup below, which reads CoreGlobalVari.MySharesLeftOver.
            RegistryWorker.DoRegistryWork();

            // Known-folder redirects are reset before any leftover drive is removed, the same
            // order MyApplication_Exit uses, so no redirect is left pointing at a drive about to
            // disappear.
            if (CoreGlobalVari.MySharesLeftOver.Where(rd => rd.redirectDocuments == true).Count() > 0)
            {
                KnownFolderRedirect.ResetRedirects();
            }

            // removeDriveMapping also drops each share's registry record through
            // RegistryWorker.RemoveLeftOverShare.
            foreach (var leftOverShare in CoreGlobalVari.MySharesLeftOver)
            {
                removeDriveMapping(leftOverShare);
            }

            CoreGlobalVari.IsPCOnADomain = DomainStatus.checkStationDomain();

            LogWriter.writeDebugMessageToLog("PC is on a domain = " + CoreGlobalVari.IsPCOnADomain.ToString(), "MyMain");

            // Published globally before the service is told the app started and before the pipe
            // listener runs.
            ApplicationGlobalVari.MyMain = this;

            LogWriter.writeDebugMessageToLog("Telling the service the application has started", "MyMain");

            PipeClient.SendApplicationStartedPleaseWatchMe();

            pipeListener.StartListeningPipes();
        }

        /// <summary>
        /// Resumes on the caller's context after the wait, so CheckSiteAndGetSettings runs there,
        /// not on the pool thread.
        /// </summary>
        public async Task MyWorkerStart()
        {
            // The online wait sleeps in a loop with no time limit, so it runs on a pool thread
            // rather than blocking the caller's thread.
            await Task.Run(() => { CheckOnlineStatusThenDoWorkWhenOnline(); });

            CheckSiteAndGetSettings();
        }

        private void CheckSiteAndGetSettings()
        {
            // The status is set to Starting before detection; StartLoginProcess later moves it to
            // RequiresLogin.
            ApplicationGlobalVari.SetStatusTo(AppStatus.Starting);

            LogWriter.writeDebugMessageToLog("Checking We Domain Status", "MyMain");

            try
            {
               
                // Written inside the dispatcher lambda; Invoke is synchronous, so the value is
                // final when the if below reads it.
                bool cookiesSet = false;

                MyWin.Dispatcher.Invoke(() =>
                {
                    // The detector is a window, so it is built on the UI thread; it receives this
                    // instance.
                    ValnotixSiteDetector MySiteDetector = new ValnotixSiteDetector(this);

                    cookiesSet = MySiteDetector.DetectSiteFromRegOrDom();

                });

                // When cookiesSet is false nothing more happens here;
                // CarryOnSetupProcessAfterDetect is the route that reaches GetValnotixSettings
                // after the detector window closes.
                if (cookiesSet)
                {
                    //Cookies are now set go grab the settings

                    GetValnotixSettings();
                }
            }
                
            catch (Exception ex)
            {
                // GetValnotixSettings and StartLoginProcess run inside this try too, so an
                // exception from detection, settings or opening the login window is only logged
                // and the flow stops.
                LogWriter.writeDebugMessageToLog("MyWorkerStart died " + ex.Message, "MyMain");
            }

        }


        /// <summary>
        /// Runs on a pool thread; StartLoginProcess still creates the login window through the
        /// Dispatcher.
        /// </summary>
        public async Task StartLoginWorkFromTimer()
        {
            await Task.Run(() =>
            {
                ApplicationGlobalVari.SetStatusTo(AppStatus.Starting);
                StartLoginProcess();
            });
        }

        /// <summary>
        /// Blocks the calling thread until online, polling every 3 seconds without limit; the
        /// notification is switched offline and back online only when the first check fails.
        /// </summary>
        public void CheckOnlineStatusThenDoWorkWhenOnline()
        {
            //Do a quick Online Check, so we dont wait 30 seconds for the web request to timeout

            if (NetworkChecker.checkInternet())
            {


                CoreGlobalVari.networkIsAvailable = true;

            }
            else
            {
                CoreGlobalVari.networkIsAvailable = false;

                ApplicationGlobalVari.Notification.SetNotificationOffline();

                while (NetworkChecker.checkInternet() == false)
                {
                    Thread.Sleep(3000);
                }

                CoreGlobalVari.networkIsAvailable = true;
                ApplicationGlobalVari.Notification.SetNotificationOnline();

            }
        }

        /// <summary>
        /// After the detection of a domain it closes the site detector and then gathers the settings
        /// </summary>
        /// <param name="MySiteDetector"></param>

        public void CarryOnSetupProcessAfterDetect(ValnotixSiteDetector MySiteDetector)
        {
            // Closed is raised while Close runs, so the handler is attached first;
            // GetValnotixSettings then runs on the UI thread.
            MySiteDetector.Closed += MySiteDetector_Closed;
            MySiteDetector.Close();

         
        }
        
        private void MySiteDetector_Closed(object sender, EventArgs e)
        {
            GetValnotixSettings();
        }
         


        public void GetValnotixSettings()
        {
            // If the response is empty, the existing CoreGlobalVari.desktopSettings is kept and
            // read below, so it must already hold an object.
            string settingsJson = MyWebRequests.GetApplicationSettings();

            if (!string.IsNullOrEmpty(settingsJson))
            {
                CoreGlobalVari.desktopSettings = JsonConvert.DeserializeObject<DorriLorSettings>(settingsJson);
            }

            // Defaulting to "disabled" makes the auto-start switch in SetShares take its
            // do-nothing case.
            if (string.IsNullOrEmpty(CoreGlobalVari.desktopSettings.autoStart))
            {
                CoreGlobalVari.desktopSettings.autoStart = "disabled";
            }

            // Controls belong to the UI thread, and this method can run on a pool thread, so all
            // updates go through Invoke.
            MyWin.Dispatcher.Invoke(() =>
            {
               
                ApplicationGlobalVari.Notification.myExit.Visible = CoreGlobalVari.desktopSettings.displayExitButton;

                MyWin.statusText.Text = CoreGlobalVari.CustomerName;
                MyWin.footerText.Text = "v" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

                // When the setting is false the window stays hidden, but its Dispatcher is still
                // used.
                if (CoreGlobalVari.desktopSettings.displaySplashScreen == true)
                {
                    MyWin.Show();
                }
                                

            });


            // Called after Invoke returns, so the window text is set before login starts.
            StartLoginProcess();
        }

        public void StartLoginProcess()
        {
            // The login result comes back through LoggedInDoneDoSetup or LoginFailedTryAgain, the
            // methods that take a LoginWindow.
            ApplicationGlobalVari.SetStatusTo(AppStatus.RequiresLogin);

            LogWriter.writeDebugMessageToLog("Opening login window", "MyMain");

            // The window is only constructed here; no reference to it is kept.
            MyWin.Dispatcher.Invoke(() => { new LoginWindow(); });

        }

        public void LoggedInDoneDoSetup(LoginWindow myWinToClose)
        {

            // Attached before Close for the same reason as in CarryOnSetupProcessAfterDetect.
            myWinToClose.Closed += LoggedInDoneDoSetupCleanUp;
            myWinToClose.Close();
            


        }

        private void LoggedInDoneDoSetupCleanUp(object sender, EventArgs e)
        {
                  // The tag is the calledFrom value that IsStillAuthenticatedReturn matches;
                  // success with it runs CheckMyConnect, while failure can show a balloon.
                  MyWin.Dispatcher.Invoke(() => { new IsStillAuthWindow("DorriLorCheckSiteFlow"); });

        }


        public void LoginFailedTryAgain(LoginWindow myWinToClose)
        {
            // Same close-then-continue pattern; the retry window is built once this one has
            // closed.
            myWinToClose.Closed += LoginFailedTryAgainCleanUp;
            myWinToClose.Close();
        }

        private void LoginFailedTryAgainCleanUp(object sender, EventArgs e)
        {

            LogWriter.writeDebugMessageToLog("Showing Retry Login", "MyMain");
            MyWin.Dispatcher.Invoke(() =>
            {
             
                    // Passes true, where StartLoginProcess passes no argument.
                    new LoginWindow(true);
            }
                );

        }

        /// <summary>
        /// Routes an authentication result by tag. On success, "myDomainDetectionDone_Closed" and
        /// any unknown tag only refresh browser cookies; the four other listed tags run
        /// CheckMyConnect. On failure it retries after an "Unauthorized" error, restarts login on
        /// other errors, or hands off to the offline timer.
        /// </summary>
        public void IsStillAuthenticatedReturn(bool result, string calledFrom, string error)
        {
            if (result == true)
            {
                bool openWindow = false;

                switch (calledFrom)
                {

                    case "DorriLorCheckSiteFlow":
                        openWindow = true;
                        break;
                    case "myDomainDetectionDone_Closed":
                        // This tag also marks the flow Finished without remapping drives.
                        MyWin.Dispatcher.Invoke(() => { ApplicationGlobalVari.Notification.OpenBalloonTip("check and setup", "check and setup", ToolTipIcon.Info); });

                        ApplicationGlobalVari.SetStatusTo(AppStatus.Finished);
                        openWindow = false;
                        break;
                    case "login_Closed":
                        openWindow = true;
                        break;
                    case "SettingsWorker":
                        openWindow = true;
                        break;
                    case "SaveSetting_Closed":
                        openWindow = true;
                        break;
                    default:
                        break;
                }

                if (openWindow == true)
                {
                    // Fire-and-forget: the task is not awaited or kept, so exceptions from
                    // CheckMyConnect or SetShares are not observed here.
                    Task.Run( async () => await CheckMyConnect().ConfigureAwait(false));
                }
                else
                {
                    // Reached for "myDomainDetectionDone_Closed" and any unknown tag.
                    CookieHelper.SetBrowserCookies();
                }
            }
            else
            {
                // Only "myDomainDetectionDone_Closed" does anything in this switch; every other
                // case just breaks.
                switch (calledFrom)
                {
                    case "DorriLorCheckSiteFlow":
                        break;
                    case "myDomainDetectionDone_Closed":
                        ApplicationGlobalVari.SetStatusTo(AppStatus.Finished);

                        break;
                    case "login_Closed":
                        break;
                    case "SettingsWorker":
                        break;
                    case "SaveSetting_Closed":
                        break;
                    default:
                        break;
                }

                // Uses the wininet state from this class, not NetworkChecker.
                if (checkInternet())
                {
                    // Exact, case-sensitive match on the error text.
                    if (error == "Unauthorized")
                    {
                        //If we are unauth no point trying, username or password is wrong

                        LogWriter.writeDebugMessageToLog("Unauthorised", "MyMain");
                        // Sleeps 30 seconds on the calling thread, then rechecks with
                        // "myDomainDetectionDone_Closed". If that result is also a failure with
                        // "Unauthorized" and comes back here, this repeats every 30 seconds;
                        // success only refreshes cookies.
                        Thread.Sleep(30000);
                        MyWin.Dispatcher.Invoke(() => { new IsStillAuthWindow("myDomainDetectionDone_Closed"); });
                        return;
                    }
                    else
                    {
                        if (calledFrom == "DorriLorCheckSiteFlow")
                        {
                            // The balloon is shown only for the site-flow tag; other tags retry
                            // silently.
                            MyWin.Dispatcher.Invoke(() => { ApplicationGlobalVari.Notification.OpenBalloonTip("Login failed", "Unable to log in, trying again shortly", ToolTipIcon.Warning); });
                            
                        }

                        // Login restarts through the main window's timer method rather than
                        // directly.
                        ApplicationGlobalVari.MyMainWindow.StartLoginProcessFromTimer();

                        return;
                    }
                }
                else
                {
                    if (calledFrom == "DorriLorCheckSiteFlow")
                    {
                        // As above, only the site-flow tag shows a balloon.
                        MyWin.Dispatcher.Invoke(() => { ApplicationGlobalVari.Notification.OpenBalloonTip("Offline", "No internet connection, waiting for the network", ToolTipIcon.Warning); });

                    }

                    LogWriter.writeDebugMessageToLog("Lost Internet", "MyMain");
                    // From here NetworkChecker's offline timer takes over, and this method returns
                    // without retrying login.
                    CoreGlobalVari.networkIsAvailable = false;

                    ApplicationGlobalVari.Notification.SetNotificationOffline();

                    ApplicationGlobalVari.NetworkChecker.StartOfflineTimerCheck();


                    return;
                }
            }
        }

        
        #region Internet Checking

        /// <summary>
        /// Static so it can be called without an instance; the connection-type flags are discarded.
        /// </summary>
        public static bool checkInternet()
        {

            return InternetGetConnectedState(out int Desc, 0);
        }
        #endregion

        /// <summary>
        /// Contains no await, so it runs to completion synchronously on the pool thread that
        /// IsStillAuthenticatedReturn starts.
        /// </summary>
        async private Task CheckMyConnect()
        {
            CoreGlobalVari.LastLoggedIn = DateTime.Now;
            ApplicationGlobalVari.SetStatusTo(AppStatus.LoadingDrives);

            LogWriter.writeDebugMessageToLog("Checking ValnotixShares", "MyMain");

            CoreGlobalVari.MyShares.Clear();
            // Rebuilt from scratch on every pass from the https shares below.
            CoreGlobalVari.Office365toMap.Clear();
                        
            // MyShares is replaced with the fresh list from the customer URL.
            CoreGlobalVari.MyShares = MyWebRequests.requestValnotixShares(CoreGlobalVari.CustomerURL);

            LogWriter.writeDebugMessageToLog("ValnotixShares Count = " + CoreGlobalVari.MyShares.Count() + " checking O365", "MyMain");

            LogWriter.writeDebugMessageToLog("Running SharePointAccessChecker or not ", "MyMain");

            //Do O365 Cookie work

            bool o365GotFirstEntry = false;


            List<string> officeDomains = new List<string>();

            
            foreach (ShareContent share in CoreGlobalVari.MyShares)
            {
                
                // The decoded, lowercased path is written back into the share, so MyShares holds
                // decoded paths afterward, and the preset letter and any later compare are
                // lowercase.
                share.Path = Base64Enc.DecrytedString(share.Path).ToLower();
                

                // Only https paths become Office365toMap entries; other shares are not mapped by
                // this method.
                if (share.Path.ToLower().StartsWith("https://"))
                {
                    //office Share
                    ShareMapped shareMapped = new ShareMapped();
                    o365GotFirstEntry = true;
                    shareMapped.Name = share.Name;

                    string tempPath = share.Path.Replace("https://", "");

                    // Example: "site.sharepoint.com/sites/team#x%/" splits on "#" into "x%/", the
                    // letter is "x", and removing "#x%/" leaves "site.sharepoint.com/sites/team".
                    // The letter must be a single character, since SetShares converts it with
                    // Convert.ToChar.
                    if (tempPath.Contains("#"))
                    {
                        var hashParts = tempPath.Split(new string[] { "#" }, StringSplitOptions.None);
                        shareMapped.Letter = hashParts[1].Split('%')[0];
                        tempPath = tempPath.Replace("#" + shareMapped.Letter + "%/", "");

                    }

                    // The "d$" marker anywhere in the path flags Documents redirection; it is not
                    // stripped from the path.
                    if (tempPath.Contains("d$"))
                    {
                        shareMapped.redirectDocuments = true;
                    }
                    else
                    {
                        shareMapped.redirectDocuments = false;

                    }

                    // A "~" keeps only the text before the first "~" and replaces the rest with
                    // the user's personal OneDrive page.
                    if (tempPath.Contains("~"))
                    {
                        //Personal Set

                        string upnEncoded = CoreGlobalVari.UsersUPN.Replace("@", "_").Replace(".", "_");



                        // Needs CoreGlobalVari.UsersUPN to contain "@"; otherwise index 1 is out
                        // of range and the method throws.
                        string tenant = CoreGlobalVari.UsersUPN.Split('@')[1];

                        string beginningOfShareUrl = tempPath.Split(new string[] { "~" }, StringSplitOptions.None)[0];

                        if (beginningOfShareUrl[beginningOfShareUrl.Length - 1] != '/')
                        {
                            beginningOfShareUrl = beginningOfShareUrl + "/";

                        }

                        tempPath = beginningOfShareUrl + "personal/" + upnEncoded + "/_layouts/15/onedrive.aspx";

                    }
                    else
                    {
                        // Other paths get a trailing slash, so "host/sites/team" becomes
                        // "host/sites/team/".
                        if (tempPath[tempPath.Length - 1] != '/')
                        {
                            tempPath = tempPath + "/";
                        }
                    }

                    // The scheme stripped above is put back, so the path is an absolute address
                    // again for Uri, the SharePoint sign-in and the mapping.
                    shareMapped.Path = "https://" + tempPath;

                    // new Uri throws for a malformed path, and nothing in this loop catches it, so
                    // one bad share ends CheckMyConnect before SetShares runs.
                    string officeDomain = new Uri(shareMapped.Path).Authority.ToLower();
                    
                    if(!officeDomains.Contains(officeDomain))
                    {
                        officeDomains.Add(officeDomain);
                    }


                    // ShareID is what SetShares uses to skip shares that are already mapped.
                    shareMapped.ShareID = share.ID;

                    CoreGlobalVari.Office365toMap.Add(shareMapped);

                }
            }
                       

            // Both conditions become true together whenever an https share is added, so the else
            // branch covers the case with no https shares; both branches end with cookies and
            // SetShares.
            if (o365GotFirstEntry == true)
            {
                if (CoreGlobalVari.Office365toMap.Count > 0)
                {

                    CredentialClass.UserPass MyUserPass;
                    // Picks stored or session credentials according to IsUsingStoredCred.
                    if (CoreGlobalVari.IsUsingStoredCred == true)
                    {
                        MyUserPass = CredentialClass.GetCredentials();
                    }
                    else
                    {
                        MyUserPass = CredentialClass.GetSessionCredentials();
                    }

                    try
                    {
                      
                        Uri MyUri = new Uri(CoreGlobalVari.Office365toMap[0].Path);
                        LogWriter.writeDebugMessageToLog("Access Sharepoint using 365 base URL of Valnotix Retrieved Shares " + MyUri.Scheme + "://" + MyUri.Authority + "/", "MyMain");
                        LogWriter.writeDebugMessageToLog("Sharepoint credential in use is " + MyUserPass.Username, "MyMain");
                        SharePointAuth MyOfficeAuth = new SharePointAuth();

                        
                        MyOfficeAuth.AccessSharePoint(MyUserPass.Username, MyUserPass.Password, $"{MyUri.Scheme}://{MyUri.Authority}/");

                        // Sign-in counts as successful only if Office365SPOIDCRLValue is non-empty
                        // afterward; otherwise Office365LoggedIn and LastSharePointLogin keep
                        // their old values.
                        if (!string.IsNullOrEmpty(CoreGlobalVari.Office365SPOIDCRLValue))
                        {
                            CoreGlobalVari.Office365LoggedIn = true;
                            CoreGlobalVari.LastSharePointLogin = DateTime.Now;
                        }

                    }
                    catch (Exception ex)
                    {
                        // A sign-in failure is logged, and cookies and mapping still go ahead.
                        LogWriter.writemessageToLog("SharePoints isNull " + ex.Message, "MyMain");
                    }

                    CookieHelper.SetBrowserCookies();
                    
                    
                    LogWriter.writeDebugMessageToLog("Office 365 paths checked so setting shares on App Login", "MyMain");
                    SetShares();
                }
            }
            else 
            {
                CookieHelper.SetBrowserCookies();

                LogWriter.writeDebugMessageToLog("Office 365 paths checked so setting shares on App Login", "MyMain");
                SetShares();
            }
            
        }

        
        /// <summary>
        /// This starts the share check and maps the drives
        /// </summary>
        public void SetShares()
        {
                // Maps each Office share not yet in MyMappings, then redirects known folders,
                // records mappings in the registry, starts the periodic timer and runs auto-start
                // once.
                ApplicationGlobalVari.SetStatusTo(AppStatus.LoadingShares);



            // The free letters come back as a char array; i indexes the next one to hand out, and
            // more shares than letters would run past its end.
            var availLettersRaw = DriveMapper.DriveChecker();
            int i = 0;

            LogWriter.writeDebugMessageToLog("Setting shares", "MyMain");
            // Mapping waits, polling every 3 seconds, until the service reports its web client as
            // "RUNNING". There is no time limit.
            string webClintResult = PipeClient.CheckWebClintStarted();

            if (webClintResult != "RUNNING")
            {
                // Logged as a failure once, on the first non-running result.
                LogWriter.writemessageToLog("Webclint Failed", "Mymain");
                while (webClintResult != "RUNNING")
                {
                    Thread.Sleep(3000);
                    webClintResult = PipeClient.CheckWebClintStarted();
                }
            }
            else
            {
                LogWriter.writeDebugMessageToLog("Webclint Started", "MyMain");
            }

            foreach (var shareToMap in CoreGlobalVari.Office365toMap)
            {
                // Lowercased with a trailing slash so it can equal a synced OneDrive's
                // UrlNamespace.
                string compare = shareToMap.Path.ToLower();

                if (compare[compare.Length-1] != '/')
                {
                    compare = compare + "/";

                }

                LogWriter.writeDebugMessageToLog("Path = " + shareToMap.Path, "MyMain");

                // Shares whose ShareID is already mapped are skipped, so a repeated pass does not
                // map them twice.
                if (CoreGlobalVari.MyMappings.Exists(ml => ml.ShareID == shareToMap.ShareID) == false)
                {
                    // Example: free letters F, G, H with i = 0. A share without a preset takes F
                    // (i = 1). A share preset to H has index 2 ≥ 1, keeps H, and H is removed from
                    // the list. The next unset share takes G. A preset letter that is not free at
                    // all gives index -1, which is always below i, so it is swapped.
                    if (string.IsNullOrEmpty(shareToMap.Letter))
                    {
                        shareToMap.Letter = availLettersRaw[i].ToString();
                        i++;
                    }

                    // A preset letter that is already taken, or given to an earlier share in
                    // this pass, is swapped for the next free one.
                    else if (Array.IndexOf(availLettersRaw, Convert.ToChar(shareToMap.Letter)) < i)
                    {
                        LogWriter.writeDebugMessageToLog("Preset Drive Not Available Re-map", "MyMain" );
                        shareToMap.Letter = availLettersRaw[i].ToString();
                        i++;
                    }

                    // A preset letter that is kept leaves the letters still to give out, so a
                    // later share without a preset letter is not given it too.
                    if (Array.IndexOf(availLettersRaw, Convert.ToChar(shareToMap.Letter)) >= i)
                    {
                        // The removed letter sits at index i or later, so earlier entries do not
                        // move and i still points at the next letter to hand out.
                        availLettersRaw = availLettersRaw.Where(l => l != Convert.ToChar(shareToMap.Letter)).ToArray();
                    }

                    //Onedrive has a label associated to it stored in the registry 
                    OneDriveSyncedOnPC syncedOneDrive = CoreGlobalVari.OneDriveSynced.FirstOrDefault(UR => UR.UrlNamespace == compare);

                    // The label and the IE cookie are set before mapping, for every share, whether
                    // or not the mapping succeeds.
                    Uri officeUri = new Uri(shareToMap.Path);

                    NetworkDriveLabel.CreateDriveLabel(shareToMap.Name, shareToMap.Path);
                    CookieHelper.SetSPOIDCRLCookieToIE(officeUri);


                    LogWriter.writeDebugMessageToLog("Onedrive path found or not = " + shareToMap.Path, "MyMain");


                    // Only a successful mapping is added to MyMappings; a failed one is just
                    // logged, so its ShareID stays absent and a later pass tries again.
                    bool worked = DriveMapper.MapDrivePowerShell(shareToMap.Letter, shareToMap.Path, shareToMap.Name);

                    // A share that is synced on this PC is recorded with isSubst and its mount
                    // point, so removeDriveMapping later removes it with RemoveLink instead of
                    // disconnecting it.
                    if (syncedOneDrive != null)
                    {
                        LogWriter.writeDebugMessageToLog("Onedrive path mountpoint " + syncedOneDrive.MountPoint, "MyMain");

                        if (worked)
                        {
                            NetworkDriveLabel.ChangeLabelSubst(shareToMap.Name, shareToMap.Letter);

                            LogWriter.writeDebugMessageToLog("Changed Substed HKEY_CURRENT_USER Path", "MyMain");

                            // The record's Name is "MagDrive", not the share's name, and
                            // removeDriveMapping passes this Name to DeleteLabelSubst.
                            CoreGlobalVari.MyMappings.Add(new ShareMapped
                            {
                                Name = "MagDrive", 
                                Letter = shareToMap.Letter,
                                Path = shareToMap.Path,
                                ShareID = shareToMap.ShareID,
                                redirectDocuments = shareToMap.redirectDocuments,
                                isSubst = true,
                                SubstPath = syncedOneDrive.MountPoint
                            }
                            );
                        }
                        else
                        {
                            LogWriter.writeDebugMessageToLog("Not Worked", "MyMain");
                        }
                    }
                    else
                    {

                        if (worked)
                        {

                            NetworkDriveLabel.ChangeLabel(shareToMap.Name, shareToMap.Letter, shareToMap.Path);

                            LogWriter.writeDebugMessageToLog("Changed ", "MyMain");

                            CoreGlobalVari.MyMappings.Add(new ShareMapped
                            {
                                Name = "MagDrive", 
                                Letter = shareToMap.Letter,
                                Path = shareToMap.Path,
                                ShareID = shareToMap.ShareID,
                                redirectDocuments = shareToMap.redirectDocuments,
                                isSubst = false  
                            }
                            );
                        }
                        else
                        {
                            LogWriter.writeDebugMessageToLog("Not Worked", "MyMain");
                        }
                    }

                }
                else
                {
                    LogWriter.writeDebugMessageToLog("Path Already Mapped " + shareToMap.Path, "MyMain");
                }


            }

            LogWriter.writeDebugMessageToLog("Checking if we need to redirect a known folder", "MyMain");

            // Only the first mapping flagged for Documents redirection is used.
            if (CoreGlobalVari.MyMappings.Where(rd => rd.redirectDocuments == true).Count() > 0)
            {
                var redirectDocuments = CoreGlobalVari.MyMappings.FirstOrDefault(rd => rd.redirectDocuments == true);

                LogWriter.writeDebugMessageToLog("Setting Substed path via Drive Letter and Path Redirection To ..." + redirectDocuments.Letter + @":\", "MyMain");

                if (redirectDocuments.isSubst == true)
                {

                    redirectDocuments.SubstPath = redirectDocuments.SubstPath.TrimEnd(new Char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });

                    KnownFolderRedirect.RedirectKnownFolders(redirectDocuments.SubstPath);

                }
                else
                {

                    KnownFolderRedirect.RedirectKnownFolders(redirectDocuments.Letter + @":\");

                }





            }



            LogWriter.writeDebugMessageToLog("Setting all Shares to Registry", "MyMain");

            // Every current mapping, including ones from earlier passes, is written through
            // SetLeftOverShare; removeDriveMapping undoes each record with RemoveLeftOverShare.
            foreach (var item in CoreGlobalVari.MyMappings)
            {
                RegistryWorker.SetLeftOverShare(item);
            }

            ApplicationGlobalVari.SetStatusTo(AppStatus.Finished);

            // Called at the end of every pass, once mapping is Finished.
            periodicCheck.startTimer();

            try
            {
                // Each matched browser case sets AutoStartRanOnce before Process.Start, so a start
                // that throws is not retried; "disabled" and unknown values leave it false.
                if (CoreGlobalVari.AutoStartRanOnce == false)
                {
                    LogWriter.writeDebugMessageToLog("Auto Start is set to start correct browser - start " + CoreGlobalVari.desktopSettings.autoStart, "MyMain");

                    // CustomerURL is appended as the query value without encoding.
                    string installOmaURL = "https://portal.example/#/software-details/SOFTWARE_ID/?customerURL=" + CoreGlobalVari.CustomerURL + "";

                    switch (CoreGlobalVari.desktopSettings.autoStart)
                    {
                        case "disabled":

                            //Do nothing
                            break;

                        case "open":
                            CoreGlobalVari.AutoStartRanOnce = true;
                            Process.Start(installOmaURL);
                            break;
                        case "chrome":
                            CoreGlobalVari.AutoStartRanOnce = true;

                            // Matching is case-sensitive: "chrome" anywhere in the name, names
                            // starting with "edge", or names containing "Mozilla Firefox"; with no
                            // match, the URL alone is passed to Process.Start.
                            var chromeBrowser = CoreGlobalVari.InstalledBrowers.FirstOrDefault(m => m.Name != null && m.Name.Contains("chrome"));

                            if (chromeBrowser != null)
                            {
                                LogWriter.writeDebugMessageToLog("Starting " + chromeBrowser.Path + installOmaURL, "MyMain");
                                Process.Start(chromeBrowser.Path, installOmaURL);
                            }
                            else
                            {
                                Process.Start(installOmaURL);
                            }

                            break;
                        case "edge":
                            CoreGlobalVari.AutoStartRanOnce = true;

                            var edgeBrowser = CoreGlobalVari.InstalledBrowers.FirstOrDefault(m => m.Name != null && m.Name.StartsWith("edge"));

                            if (edgeBrowser != null)
                            {
                                LogWriter.writeDebugMessageToLog("Starting " + edgeBrowser.Path + installOmaURL, "MyMain");
                                Process.Start(edgeBrowser.Path, installOmaURL);
                            }
                            else
                            {
                                Process.Start(installOmaURL);
                            }
                                break;
                        case "firefox":
                            CoreGlobalVari.AutoStartRanOnce = true;

                            var FirefoxBrowser = CoreGlobalVari.InstalledBrowers.FirstOrDefault(m => m.Name != null && m.Name.Contains("Mozilla Firefox"));

                            if (FirefoxBrowser != null)
                            {
                                LogWriter.writeDebugMessageToLog("Starting " + FirefoxBrowser.Path + installOmaURL, "MyMain");
                                Process.Start(FirefoxBrowser.Path, installOmaURL);
                            }
                            else
                            {
                                Process.Start(installOmaURL);
                            }
                            break;

                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure to start a browser is only logged; it does not affect the mappings or
                // the Finished status.
                LogWriter.writemessageToLog("InstallOma tried to auto start but failed - extra info = "+ ex.Message, "MyMain");
            }
        }


        #region Removing Mapping

        /// <summary>
        /// Redirects are reset before drives are removed, the same order as the startup cleanup.
        /// </summary>
        void MyApplication_Exit(object sender, ExitEventArgs e)
        {
            LogWriter.writeDebugMessageToLog("App Closing", "MyMain");

            KnownFolderRedirect.ResetRedirects();


            // removeDriveMapping also clears each mapping's registry record.
            foreach (var shareToRemove in CoreGlobalVari.MyMappings)
            {
                removeDriveMapping(shareToRemove);
            }
        }

        /// <summary>
        /// Removes the drive in the way it was created, deleting the matching label, and then drops
        /// the registry record even if the removal reported false.
        /// </summary>
        public void removeDriveMapping(ShareMapped share)
        {

            if (share.isSubst == true)
            {
                LogWriter.writeDebugMessageToLog("Removing Substed Drive with HKEY_CURRENT_USER DELETE " + share.Letter, "MyMain");
                // A subst drive is removed by its letter with a colon, for example "F:".
                bool removed = AutoUpdateUi.DriveStatusChecker.RemoveLink(share.Letter + ":");
                NetworkDriveLabel.DeleteLabelSubst(share.Name, share.Letter);
                LogWriter.writeDebugMessageToLog("Removing Substed Drive with HKEY_CURRENT_USER DELETE " + share.Letter + " result = " + removed.ToString(), "MyMain");
            }
            else
            {
                LogWriter.writeDebugMessageToLog("Removing Drive " + share.Letter, "MyMain");
                // A plain mapped drive is disconnected by letter and path, and its label is
                // deleted with the same pair.
                bool disconnected = DriveMapper.DisconnectMapDrivePowerShell(share.Letter, share.Path);
                NetworkDriveLabel.DeleteLabel(share.Letter, share.Path);
                LogWriter.writeDebugMessageToLog("Removing Drive " + share.Letter + " result = " + disconnected.ToString(), "MyMain");
            }


            RegistryWorker.RemoveLeftOverShare(share);
        }


        #endregion
    }
}
