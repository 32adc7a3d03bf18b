/*
 * Reads and writes the Windows registry, copying what it finds into shared lists and fields on
 * CoreGlobalVari. DoRegistryWork runs the startup sequence: the HKLM debug flag and IDP address
 * come first, then the per-user browser, folder, OneDrive, Office, trusted-site, browser and share
 * steps. Each step opens the keys it needs. Most steps catch every exception and log it, so one
 * failing step does not stop the next. The HKCU SharesMapped key holds one JSON value per mapped
 * share: SetLeftOverShare writes it, RemoveLeftOverShare deletes it and GetLeftOverShares reads it
 * back.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace DorriLor.Core.Library.Classes
{
    /// <summary>
    /// Holds no state of its own. Results land on CoreGlobalVari, so callers read them there after
    /// the matching Get method has run.
    /// </summary>
    public static class RegistryWorker
    {
        /// <summary>
        /// Runs the startup steps in a fixed order. IsDebug is set before the first debug log line.
        /// MagellanIDP is read by GetLocalMachineTrinidadAddress as its fallback before being
        /// replaced. Several steps append to CoreGlobalVari lists without clearing them, so a
        /// second call adds duplicate entries.
        /// </summary>
        public static void DoRegistryWork()
        {
            CoreGlobalVari.IsDebug = getDebug();

            LogWriter.writeDebugMessageToLog("DorriLor Application is in DEBUG Mode", "RegistryWorker");

            // Yields the HKLM MagellanIDP value, or the current CoreGlobalVari.MagellanIDP when
            // that value is missing or empty.
            CoreGlobalVari.MagellanIDP = GetLocalMachineTrinidadAddress();

            LogWriter.writeDebugMessageToLog("Magellan IDP address is = " + CoreGlobalVari.MagellanIDP, "RegistryWorker");

            SetCurrentUserNativeMessagingReg();

            GetCurrentUserRedirectOriPaths();

            GetOneDriveSyncedOnPC();

            SetCurrentUserOfficeADAL();

            addTrustedSitesToZone();

            GetInstalledBrowsers();

            GetLeftOverShares();
        }

        /// <summary>
        /// Set the Registry for Chrome and FireFox Native Messaging
        /// </summary>
        public static void SetCurrentUserNativeMessagingReg()
        {
            try
            {
                LogWriter.writeDebugMessageToLog("Set Chrome NativeMessaging Reg : Get If Exists", "RegistryWorker");

                // Opened writable so SetValue below can update an existing key; CreateSubKey
                // covers the case where the key is not there yet.
                RegistryKey magKeyChrome = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Google\Chrome\NativeMessagingHosts\com.google.chrome.magellan", true);

                if (magKeyChrome == null)
                {
                    LogWriter.writeDebugMessageToLog("Set Chrome NativeMessaging Reg : Doesn't Exist, Creating", "RegistryWorker");

                    magKeyChrome = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Google\Chrome\NativeMessagingHosts\com.google.chrome.magellan");
                }

                // The manifest path is built from the entry assembly's folder, so the JSON files
                // must sit beside the running executable. The browser reads the key's default
                // value, which the empty value name below sets, as the manifest location.
                string myPathChrome = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\com.google.chrome.magellan.json";

                LogWriter.writeDebugMessageToLog("Set Chrome NativeMessaging Reg : Setting JSON path in registry : " + myPathChrome, "RegistryWorker");

                magKeyChrome.SetValue("", myPathChrome);
                magKeyChrome.Close();

                // Shares one try with the Chrome step, so an exception there skips the Firefox key
                // entirely.
                LogWriter.writeDebugMessageToLog("Set Firefox NativeMessaging Reg : Get If Exists", "RegistryWorker");

                RegistryKey magKeyff = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Mozilla\NativeMessagingHosts\mozilla.firefox.magellan", true);

                if (magKeyff == null)
                {
                    LogWriter.writeDebugMessageToLog("Set Firefox NativeMessaging Reg : Doesn't Exist, Creating", "RegistryWorker");

                    magKeyff = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Mozilla\NativeMessagingHosts\mozilla.firefox.magellan");
                }

                string myPathFF = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\mozilla.firefox.magellan.json";

                LogWriter.writeDebugMessageToLog("Set Firefox NativeMessaging Reg : Setting JSON path in registry : " + myPathFF, "RegistryWorker");

                magKeyff.SetValue("", myPathFF);

                magKeyff.Close();
            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Error Setting Registry : " + ex.Message, "RegistryWorker");
            }
        }



        /// <summary>
        ///  Sets the Registry for enabledADAL=1 in HKCU only
        /// </summary>
        public static void SetCurrentUserOfficeADAL()
        {
            try
            {
                LogWriter.writeDebugMessageToLog("Check Office ADAL Reg : Get If Exists", "RegistryWorker");

                // Opened writable; a missing key is only logged, never created.
                RegistryKey magKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Office\16.0\Common\Identity", true);

                if (magKey != null)
                {
                    LogWriter.writeDebugMessageToLog("Check Office ADAL Reg : Key Exists", "RegistryWorker");
                    
                    // Only an existing EnabledADAL value is overwritten with DWORD 1; when the
                    // value is absent nothing is written.
                    if (magKey.GetValue("EnabledADAL") != null)
                    {
                        magKey.SetValue("EnabledADAL", 1, RegistryValueKind.DWord);
                        LogWriter.writeDebugMessageToLog("Check Office ADAL Reg: Setting Dword EnableADAL to : 1", "RegistryWorker");
                    }
                    
                    magKey.Close();
                }
                else
                {
                    LogWriter.writeDebugMessageToLog("Check Office ADAL Reg : Key Doesn't Exist", "RegistryWorker");
                }
            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Error Checking Office ADAL Registry : " + ex.Message, "RegistryWorker");
            }
        }

 

        /// <summary>
        ///  Gets the debug value from the registry REG
        /// </summary>
        public static bool getDebug()
        {
            bool isDebug = false;

            try
            {
                // Read-only, and the key is not created here, so a missing key leaves the result
                // false.
                RegistryKey magKeyLocalMachine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZENMEZO\DorriLor Client", false);

                if (magKeyLocalMachine != null)
                {
                    // A missing Debug value falls back to the empty default and leaves isDebug
                    // false.
                    string debugString = magKeyLocalMachine.GetValue("Debug", "").ToString();

                    if (!String.IsNullOrEmpty(debugString))
                    {
                        // Convert.ToBoolean accepts True or False in any letter case. Any other
                        // text throws FormatException, which the catch logs, and false is
                        // returned.
                        isDebug = Convert.ToBoolean(debugString);
                    }

                    magKeyLocalMachine.Close();
                }
            }
            catch (Exception)
            {
                LogWriter.writemessageToLog("Error Getting Local Machine Magellan Debug Value : ", "RegistryWorker");
            }

            return isDebug;
        }


        /// <summary>
        /// Reads the customer settings from HKLM into a MyRegReturn. doesExist ends true only when
        /// the key opens and CustomerID, CustomerAddress and CustomerName are all non-empty;
        /// IsPremium is read but not checked. Any exception returns a fresh result with doesExist
        /// false. This includes ToString on an absent value, since GetValue gives null for it.
        /// </summary>
        public static MyRegReturn GetLocalMachineMagellanAddressReg()
        {
            try
            {
                MyRegReturn myReturn = new MyRegReturn();

                LogWriter.writeDebugMessageToLog("Get Local Machine Magellan Address : Get If Exists", "RegistryWorker");

                RegistryKey magKeyLocalMachine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZENMEZO\DorriLor Client", false);

                if (magKeyLocalMachine == null)
                {
                    LogWriter.writeDebugMessageToLog("Get Local Machine Magellan Address : Doesn't Exist", "RegistryWorker");

                    myReturn.doesExist = false;
                }
                else
                {
                    myReturn.doesExist = true;

                    myReturn.sageID = magKeyLocalMachine.GetValue("CustomerID").ToString();

                    LogWriter.writeDebugMessageToLog("Get Local Machine Magellan Address : Customer ID in registry : " + myReturn.sageID, "RegistryWorker");

                    // An empty CustomerID clears doesExist, but reading continues so the remaining
                    // fields are still filled.
                    if (String.IsNullOrEmpty(myReturn.sageID))
                    {
                        myReturn.doesExist = false;
                    }

                    myReturn.address = magKeyLocalMachine.GetValue("CustomerAddress").ToString();

                    LogWriter.writeDebugMessageToLog("Get Local Machine Magellan Address : Customer Address in registry : " + myReturn.address, "RegistryWorker");

                    if (String.IsNullOrEmpty(myReturn.address))
                    {
                        myReturn.doesExist = false;
                    }

                    myReturn.isPremium = magKeyLocalMachine.GetValue("IsPremium").ToString();

                    LogWriter.writeDebugMessageToLog("Get Local Machine Magellan Address : Is Premium in registry : " + myReturn.isPremium, "RegistryWorker");

                    myReturn.custName = magKeyLocalMachine.GetValue("CustomerName").ToString();

                    LogWriter.writeDebugMessageToLog("Get Local Machine Magellan Address : Customer Name in registry : " + myReturn.custName, "RegistryWorker");

                    if (String.IsNullOrEmpty(myReturn.custName))
                    {
                        myReturn.doesExist = false;
                    }
                }

                magKeyLocalMachine.Close();

                return myReturn;
            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Error Getting Local Machine Magellan Registry : " + ex.Message, "RegistryWorker");

                // This fallback carries only doesExist false; its string fields stay null.
                return new MyRegReturn {doesExist = false};
            }   
        }

        /// <summary>
        /// Yields the HKLM MagellanIDP text. It falls back to whatever CoreGlobalVari.MagellanIDP
        /// held on entry when the value is empty or any step throws.
        /// </summary>
        public static string GetLocalMachineTrinidadAddress()
        {
            // Captured first so every exit path, including the catch, has a default to return.
            string returnString = CoreGlobalVari.MagellanIDP;

            try
            {
                LogWriter.writeDebugMessageToLog("Get Local Machine Magellan IDP Address: Get If Exists", "RegistryWorker");

                RegistryKey magKeyLocalMachine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZENMEZO\DorriLor Client", false);

                if (magKeyLocalMachine == null)
                {
                    LogWriter.writeDebugMessageToLog("Get Local Machine Magellan IDP : Doesn't Exist", "RegistryWorker");
                }
                else
                {
                    returnString = magKeyLocalMachine.GetValue("MagellanIDP").ToString();

                    LogWriter.writeDebugMessageToLog("Get Local Machine Magellan IDP Address : " + returnString, "RegistryWorker");

                    // An empty registry string means no override, so the entry default is kept.
                    if (String.IsNullOrEmpty(returnString))
                    {
                        returnString = CoreGlobalVari.MagellanIDP;

                    }
                }
                magKeyLocalMachine.Close();

                return returnString;
            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Error Get Local Machine Magellan IDP Address : " + ex.Message, "RegistryWorker");

                return returnString;
            }
        }

        /// <summary>
        ///  Get the users original register values of their locations
        /// </summary>
        public static void GetCurrentUserRedirectOriPaths()
        {
            // Captures the known-folder paths once and keeps them in HKCU as values named by
            // KnownName. Later runs read back those first captured paths instead of recapturing
            // them. The Personal value decides the branch: absent means capture and store, present
            // means load the stored set into CoreGlobalVari.MyKnownFolderOriginals.
            try
            {
                LogWriter.writeDebugMessageToLog("Get Stored ZENMEZO Current User Document Paths : Get If Exists", "RegistryWorker");

                // Opened writable because the capture branches write values into it.
                RegistryKey magKeyCurrentUser = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ZENMEZO\DorriLor Client\", true);

                if (magKeyCurrentUser == null)
                {
                    LogWriter.writeDebugMessageToLog("Get Stored ZENMEZO Current User Document Paths : Doesn't Exist, Creating", "RegistryWorker");

                    magKeyCurrentUser = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ZENMEZO\DorriLor Client\");

                    // The loop below stores whatever CoreGlobalVari.MyKnownFolderOriginals holds
                    // after GetOriginalPaths. With zero entries nothing is stored, and Personal
                    // stays absent, so the next run captures again.
                    KnownFolderRedirect.GetOriginalPaths();

                    if (CoreGlobalVari.MyKnownFolderOriginals.Count > 0)
                    {
                        LogWriter.writeDebugMessageToLog("Get Stored ZENMEZO Current User Document Paths : Values don't exist creating.", "RegistryWorker");

                        foreach (KnownFolderRedirect.OriginalFolderDetails originalFolder in CoreGlobalVari.MyKnownFolderOriginals)
                        {
                            magKeyCurrentUser.SetValue(originalFolder.KnownName, originalFolder.KnownOrigialPath);
                        }
                    }

           
                }
                else
                {
                    // Personal alone stands for the whole stored set. If it is missing, a fresh
                    // capture overwrites any stored values with the same names.
                    if (magKeyCurrentUser.GetValue("Personal") == null)
                    {
                        KnownFolderRedirect.GetOriginalPaths();

                        if (CoreGlobalVari.MyKnownFolderOriginals.Count > 0)
                        {
                            LogWriter.writeDebugMessageToLog("Get Stored ZENMEZO Current User Document Paths : Values don't exist creating.", "RegistryWorker");

                            foreach (KnownFolderRedirect.OriginalFolderDetails originalFolder in CoreGlobalVari.MyKnownFolderOriginals)
                            {
                                magKeyCurrentUser.SetValue(originalFolder.KnownName, originalFolder.KnownOrigialPath);
                            }
                        }                     
                    }
                    else
                    {
                        // Loads exactly eight fixed names. If any of the seven after Personal is
                        // absent, ToString throws and the catch logs it. The list then keeps only
                        // the entries added before that name.
                        LogWriter.writeDebugMessageToLog("Get Stored ZENMEZO Current User Document Paths : Getting Values.", "RegistryWorker");

                        CoreGlobalVari.MyKnownFolderOriginals.Add(new KnownFolderRedirect.OriginalFolderDetails { KnownName = "Personal", KnownOrigialPath = magKeyCurrentUser.GetValue("Personal").ToString() });
                        CoreGlobalVari.MyKnownFolderOriginals.Add(new KnownFolderRedirect.OriginalFolderDetails { KnownName = "Desktop", KnownOrigialPath = magKeyCurrentUser.GetValue("Desktop").ToString() });
                        CoreGlobalVari.MyKnownFolderOriginals.Add(new KnownFolderRedirect.OriginalFolderDetails { KnownName = "Downloads", KnownOrigialPath = magKeyCurrentUser.GetValue("Downloads").ToString() });
                        CoreGlobalVari.MyKnownFolderOriginals.Add(new KnownFolderRedirect.OriginalFolderDetails { KnownName = "My Pictures", KnownOrigialPath = magKeyCurrentUser.GetValue("My Pictures").ToString() });
                        CoreGlobalVari.MyKnownFolderOriginals.Add(new KnownFolderRedirect.OriginalFolderDetails { KnownName = "My Music", KnownOrigialPath = magKeyCurrentUser.GetValue("My Music").ToString() });
                        CoreGlobalVari.MyKnownFolderOriginals.Add(new KnownFolderRedirect.OriginalFolderDetails { KnownName = "Favorites", KnownOrigialPath = magKeyCurrentUser.GetValue("Favorites").ToString() });
                        CoreGlobalVari.MyKnownFolderOriginals.Add(new KnownFolderRedirect.OriginalFolderDetails { KnownName = "Links", KnownOrigialPath = magKeyCurrentUser.GetValue("Links").ToString() });
                        CoreGlobalVari.MyKnownFolderOriginals.Add(new KnownFolderRedirect.OriginalFolderDetails { KnownName = "My Video", KnownOrigialPath = magKeyCurrentUser.GetValue("My Video").ToString() });

                    }


                }

                magKeyCurrentUser.Close();

            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Error getting Stored ZENMEZO Current User Document Paths : " + ex.Message, "RegistryWorker");
            }
        }


        /// <summary>
        /// Gets the previous mapped drives that were not un-mapped
        /// </summary>
        public static void GetLeftOverShares()
        {


            // Rebuilds CoreGlobalVari.MySharesLeftOver from the JSON values that SetLeftOverShare
            // wrote and RemoveLeftOverShare has not yet deleted.
            try
            {
                LogWriter.writeDebugMessageToLog("Get Stored ZENMEZO Current User Left Over Shares : Get If Exists", "RegistryWorker");

                // CreateSubKey opens the key if it exists or creates it, writable. A first run
                // therefore finds zero values rather than a null key.
                RegistryKey magKeyCurrentUser = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ZENMEZO\DorriLor Client\SharesMapped\", true);

        
                LogWriter.writeDebugMessageToLog("Get Stored ZENMEZO Current User Left Over Shares : Finding Values.", "RegistryWorker");


                foreach (var valueName in magKeyCurrentUser.GetValueNames())
                {
                    // Only names beginning with Share are read, matching the Share plus ShareID
                    // names written by SetLeftOverShare; this StartsWith check is case-sensitive.
                    if (valueName.StartsWith("Share"))
                    {
                        // A value that fails to deserialize throws and ends the loop, so shares
                        // enumerated after it are not loaded.
                        var leftOverShare = JsonConvert.DeserializeObject<ShareMapped>(magKeyCurrentUser.GetValue(valueName).ToString());
                        CoreGlobalVari.MySharesLeftOver.Add(leftOverShare);
                    }
                }


                magKeyCurrentUser.Close();

            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Error getting Stored ZENMEZO Current User Left Over Shares : " + ex.Message, "RegistryWorker");
            }
        }


        /// <summary>
        ///  Sets the registry and Saves a share mapped so it can be remembered later
        /// </summary>
        /// <param name="MyShare"></param>
        public static void SetLeftOverShare(ShareMapped MyShare)
        {
            // The value name is Share followed by ShareID, so ShareID 7 gives Share7. Saving
            // another share with the same ID overwrites the earlier JSON rather than adding a
            // second entry.
            try
            {
                LogWriter.writeDebugMessageToLog("Set ZENMEZO Current User Left Over Shares : Get If Exists", "RegistryWorker");

                RegistryKey magKeyCurrentUser = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ZENMEZO\DorriLor Client\SharesMapped\", true);

                LogWriter.writeDebugMessageToLog("Set ZENMEZO Current User Left Over Shares ID: " + MyShare.ShareID.ToString(), "RegistryWorker");

                // The whole ShareMapped object is stored as one JSON string, so GetLeftOverShares
                // can restore every property from it.
                magKeyCurrentUser.SetValue("Share" + MyShare.ShareID.ToString(), JsonConvert.SerializeObject(MyShare));

                magKeyCurrentUser.Close();

            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Set ZENMEZO Current User Left Over Shares: " + ex.Message, "RegistryWorker");
            }
        }

        /// <summary>
        ///  Removes the mapped share from the registry when it's been removed from being mapped
        /// </summary>
        /// <param name="MyShare"></param>
        public static void RemoveLeftOverShare(ShareMapped MyShare)
        {
            try
            {
                LogWriter.writeDebugMessageToLog("Remove ZENMEZO Current User Left Over Shares : Get If Exists", "RegistryWorker");

                RegistryKey magKeyCurrentUser = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ZENMEZO\DorriLor Client\SharesMapped\", true);

                LogWriter.writeDebugMessageToLog("Removing ZENMEZO Current User Left Over Shares ID:" + MyShare.ShareID.ToString(), "RegistryWorker");


                // DeleteValue without a second argument throws when no such value exists. The
                // catch logs it, so removing a share that was never saved only produces a log
                // line.
                magKeyCurrentUser.DeleteValue("Share" + MyShare.ShareID.ToString());

                magKeyCurrentUser.Close();

            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Remove settings ZENMEZO Current User Left Over Shares  : " + ex.Message, "RegistryWorker");
            }
        }


        /// <summary>
        /// Gets the OneDrive sync'd shares
        /// </summary>
        public static void GetOneDriveSyncedOnPC()
        {

            // local microsoft accounts in the registry
            // SOFTWARE\SyncEngines\Providers\OneDrive\


            try
            {
                LogWriter.writeDebugMessageToLog("Get currently synced OneDrive Shares on PC : Get If Exists", "RegistryWorker");

                // Opened read-only. Each subkey is taken as one sync root and added to
                // CoreGlobalVari.OneDriveSynced, with the subkey name as Identifier. A missing key
                // is logged and nothing is added.
                RegistryKey magKeyCurrentUser = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\SyncEngines\Providers\OneDrive\", false);

                if (magKeyCurrentUser != null)
                {
                    LogWriter.writeDebugMessageToLog("Get currently synced OneDrive Shares on PC : Key Exists", "RegistryWorker");

                    foreach (var shareid in magKeyCurrentUser.GetSubKeyNames())
                    {

                        var subSubkey = magKeyCurrentUser.OpenSubKey(shareid);

                        // A subkey lacking MountPoint or UrlNamespace makes ToString throw, which
                        // ends the whole loop through the catch.
                        var mountpoint = subSubkey.GetValue("MountPoint").ToString();

                        var urlnamespace = subSubkey.GetValue("UrlNamespace").ToString();

                        if (urlnamespace[urlnamespace.Length - 1] != '/')
                        {
                            urlnamespace += '/';
                        }
                        

                        // MountPoint is kept as read; only UrlNamespace is lowercased, so anything
                        // compared against it must be lowercased too.
                        CoreGlobalVari.OneDriveSynced.Add(new OneDriveSyncedOnPC
                        {
                            Identifier = shareid,
                            MountPoint = mountpoint,
                            UrlNamespace = urlnamespace.ToLower()
                        });
                    }

                    magKeyCurrentUser.Close();

                }
                else
                {
                    LogWriter.writeDebugMessageToLog("Get currently synced OneDrive Shares on PC : Key Doesn't Exist", "RegistryWorker");

                }

            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Error getting currently synced OneDrive Shares on PC : " + ex.Message, "RegistryWorker");
            }
        }


        /// <summary>
        /// Adds the known Magellan Portal and IDP sites to the trusted sites zone
        /// </summary>
        public static void addTrustedSitesToZone()
        {
            try
            {
                LogWriter.writeDebugMessageToLog("Check and add Trusted sites", "RegistryWorker");

                // Opened writable because subkeys are added. If the Domains key does not exist,
                // OpenSubKey returns null and the next call throws; the catch logs it and nothing
                // is written.
                RegistryKey magKeyCurrentUser = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\", true);


                // Under ZoneMap\Domains, a host key with a * subkey covers every subdomain of that
                // host. An https value of DWORD 2 puts those sites in the Trusted sites zone for
                // the https scheme only.
                var tileSiteKey = magKeyCurrentUser.CreateSubKey("tile-site.example", true);
                var tileSiteAnyKey = tileSiteKey.CreateSubKey("*");

                // CreateSubKey opens a subkey that already exists, so each run rewrites the same
                // values and repeated calls add nothing new.
                tileSiteAnyKey.SetValue("https", 2, RegistryValueKind.DWord);

                var idpHostKey = magKeyCurrentUser.CreateSubKey("idp-host.example", true);
                var idpHostAnyKey = idpHostKey.CreateSubKey("*");

                idpHostAnyKey.SetValue("https", 2, RegistryValueKind.DWord);

                // This opens the same key as idpHostKey, so the host gets both the "*" and "www"
                // subkeys.
                var idpHostKeyForWww = magKeyCurrentUser.CreateSubKey("idp-host.example", true);
                var idpHostWwwKey = idpHostKeyForWww.CreateSubKey("www");

                idpHostWwwKey.SetValue("https", 2, RegistryValueKind.DWord);

                idpHostAnyKey.Close();
                idpHostWwwKey.Close();

                tileSiteAnyKey.Close();

                tileSiteKey.Close();
                idpHostKey.Close();
                idpHostKeyForWww.Close();

                magKeyCurrentUser.Close();

            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Check and add Trusted sites Error : " + ex.Message, "RegistryWorker");
            }

        }

        /// <summary>
        /// Gets the installed browsers on the device
        /// </summary>
        public static void GetInstalledBrowsers()
        {
            try
            {
                LogWriter.writeDebugMessageToLog("Checking installed Web Browsers", "RegistryWorker");

                // Tries the WOW6432Node list first and falls back to the native StartMenuInternet
                // list only when that key is missing.
                string browserRoot = @"SOFTWARE\WOW6432Node\Clients\StartMenuInternet";

                RegistryKey browsersKey = Registry.LocalMachine.OpenSubKey(browserRoot);

                if (browsersKey == null)
                {
                    browserRoot = @"SOFTWARE\Clients\StartMenuInternet";

                    browsersKey = Registry.LocalMachine.OpenSubKey(browserRoot);
                }

                // If neither key exists, browsersKey is null here. The exception goes to the catch
                // and no browsers are added.
                var browserNames = browsersKey.GetSubKeyNames();

                foreach (string installed in browserNames.ToList())
                {
                    // Each subkey name is one browser, and its launch command is the default value
                    // of shell\open\command, read with GetValue(null). Reusing browserRoot takes
                    // the command key from the same list that was enumerated.
                    RegistryKey commandKey = Registry.LocalMachine.OpenSubKey(browserRoot + @"\" + installed + @"\shell\open\command");

                    InstalledBrowsers tInstalled = new InstalledBrowsers();

                    // A browser without this command key makes the read throw. That stops the loop
                    // and keeps only the browsers found before it.
                    tInstalled.Path = commandKey.GetValue(null).ToString();
                    tInstalled.Name = installed;
                    commandKey.Close();

                    LogWriter.writeDebugMessageToLog("Found Browser: " + installed + " = " + tInstalled.Path, "RegistryWorker");

                    CoreGlobalVari.InstalledBrowers.Add(tInstalled);
                }

                browsersKey.Close();


            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Checking installed Web Browsers Error : " + ex.Message, "RegistryWorker");
            }
        }


 


        // Sets the service registry settings
        public static void getServiceRegSettings()
        {

            // Allows service to create keys in correct place.
            RegistryKey magKeyLocalMachine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZENMEZO\DorriLor Client", true);

            // Opening or creating under HKLM for writing needs rights to that hive. This method
            // has no try, so a failure here or in any step below goes to the caller.
            if (magKeyLocalMachine == null)
            {
                magKeyLocalMachine = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ZENMEZO\DorriLor Client");
            }

            // Each value below is seeded only when it is missing or empty, so values that already
            // hold text are left unchanged.
            string debugValue = magKeyLocalMachine.GetValue("Debug", "").ToString();

            if (String.IsNullOrEmpty(debugValue))
            {
                // debugValue is kept in step with what was written, so the Convert below sees
                // "false".
                magKeyLocalMachine.SetValue("Debug", "false");
                debugValue = "false";
            }

            // Writing an empty string turns a missing value into an existing empty one. Later
            // GetValue calls then return an empty string rather than null, which keeps the
            // ToString calls in GetLocalMachineMagellanAddressReg from throwing on these names.
            if (String.IsNullOrEmpty(magKeyLocalMachine.GetValue("CustomerAddress", "").ToString()))
            {
                magKeyLocalMachine.SetValue("CustomerAddress", "");

            }

            if (String.IsNullOrEmpty(magKeyLocalMachine.GetValue("CustomerID", "").ToString()))
            {
                magKeyLocalMachine.SetValue("CustomerID", "");

            }

            if (String.IsNullOrEmpty(magKeyLocalMachine.GetValue("CustomerName", "").ToString()))
            {
                magKeyLocalMachine.SetValue("CustomerName", "");

            }

            // IsPremium defaults to the text False, the same form the bool written by
            // SetLocalMachineMagellanAddressReg takes.
            if (String.IsNullOrEmpty(magKeyLocalMachine.GetValue("IsPremium", "").ToString()))
            {
                magKeyLocalMachine.SetValue("IsPremium", "False");

            }

            if (String.IsNullOrEmpty(magKeyLocalMachine.GetValue("MagellanIDP", "").ToString()))
            {
                // Once seeded, this URL is what GetLocalMachineTrinidadAddress returns in place of
                // its CoreGlobalVari fallback.
                magKeyLocalMachine.SetValue("MagellanIDP", "https://idp-host.example");
            }

            magKeyLocalMachine.Close();

            // Runs after Close. A stored Debug text other than True or False in any case makes
            // Convert.ToBoolean throw FormatException, and with no catch here the caller receives
            // it.
            CoreGlobalVari.IsDebug = Convert.ToBoolean(debugValue);
        }


        // Sets the clients SageID into HKLM
        public static void SetLocalMachineMagellanAddressReg(String sageID, string address, bool premium, string schoolName)
        {
            // Writes all four customer values unconditionally, overwriting earlier ones. Creating
            // the HKLM key needs write rights there, and any failure is only logged.
            try
            {
                LogWriter.writeDebugMessageToLog("Set Local Machine Magellan Address : Get If Exists", "RegistryWorker");

                RegistryKey magKeyLocalMachine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZENMEZO\DorriLor Client", true);

                if (magKeyLocalMachine == null)
                {
                    LogWriter.writeDebugMessageToLog("Set Local Machine Magellan Address : Doesn't Exist, Trying to Creating", "RegistryWorker");

                    magKeyLocalMachine = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ZENMEZO\DorriLor Client");
                }


                LogWriter.writeDebugMessageToLog("Set Local Machine Magellan Address : Setting Customer ID in registry : " + sageID, "RegistryWorker");

                magKeyLocalMachine.SetValue("CustomerID", sageID);

                LogWriter.writeDebugMessageToLog("Set Local Machine Magellan Address : Setting Customer Address in registry : " + address, "RegistryWorker");

                magKeyLocalMachine.SetValue("CustomerAddress", address);

                LogWriter.writeDebugMessageToLog("Set Local Machine Magellan Address : Setting Is Premium in registry : " + premium.ToString(), "RegistryWorker");

                // SetValue with a bool stores its text, True or False, as a string value, and
                // GetLocalMachineMagellanAddressReg reads it back as that string.
                magKeyLocalMachine.SetValue("IsPremium", premium);

                LogWriter.writeDebugMessageToLog("Set Local Machine Magellan Address : Setting Customer Name in registry : " + schoolName, "RegistryWorker");

                magKeyLocalMachine.SetValue("CustomerName", schoolName);

                magKeyLocalMachine.Close();
            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Error Setting Local Machine Magellan Registry : " + ex.Message, "RegistryWorker");
            }
        }

        /// <summary>
        ///  Sets the IE BROWSER CONTROL EMULATION flag so it emulates IE11 even if the client has IE9 or 10 installed
        /// </summary>
        public static void SetIEAppBrowserEmulation()
        {
            try
            {
                // When the HKLM key opens for writing, the value goes into HKLM. Otherwise (missing,
                // or no rights to write it) it is created under HKCU, so it can land in either hive.
                RegistryKey emulationKey = null;
                try
                {
                    // Requesting write access under HKLM can throw SecurityException. It is
                    // swallowed so that the HKCU fallback below is tried instead.
                    emulationKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION", true);
                }
                catch (System.Security.SecurityException)
                {
                }

                if (emulationKey == null)
                {
                    emulationKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION");
                }

                // Added only when absent, so an existing value for this executable name is never
                // changed. 0x2AF8 is 11000 decimal, the FEATURE_BROWSER_EMULATION setting for IE11
                // mode; the value name is the executable file name the setting applies to.
                if (emulationKey.GetValue("RalviDex.exe") == null)
                {
                    emulationKey.SetValue("RalviDex.exe", 0x2AF8, RegistryValueKind.DWord);
                }

                emulationKey.Close();
            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Error Setting IE Browser Control Emulation to IE11 : " + ex.Message, "RegistryWorker");
            }
        }     

        /// <summary>
        /// Result of GetLocalMachineMagellanAddressReg. Rely on the string fields only when
        /// doesExist is true, since the failure paths can leave them null or empty.
        /// </summary>
        public class MyRegReturn
        {
            public bool doesExist { get; set; }
            public string sageID { get; set; }
            public string address { get; set; }
            public string custName { get; set; }
            /// <summary>
            /// Text as stored, such as True or False, not a parsed bool.
            /// </summary>
            public string isPremium { get; set; }
        }

    }
}
