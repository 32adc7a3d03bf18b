/*
 * Holds state for the whole process as public static fields of one class: default desktop
 * settings, sign-in status, tile and remote-app lists, the portal address, user and customer
 * identifiers, cookies, share and mapping lists, network and login flags, known-folder originals,
 * last-login times and the detected browsers. Any code in the program reads and writes these
 * fields directly, with no locking, so every caller and thread shares one copy. Other classes also
 * depend on their contents; for example, the extension installer reads the browser list, so that
 * list has to be filled first.
 */
using System;
using System.Collections.Generic;
using System.Net;
namespace DorriLor.Core.Library.Classes
{
    public class CoreGlobalVari
    {
        #region GLOBAL VARIABLES
        public static bool IsDebug = false;

        public static DorriLorSettings desktopSettings = new DorriLorSettings()
        { displayExitButton = true, displaySplashScreen = true, autoStart = "No" };
        //Setup for Autostarting..
        public static bool AutoStartRanOnce = false;

        public static AppStatus LoginStatus = AppStatus.NotSignedIn;

        // The message of the ThreadAbortException that stopping an animation thread raises in it
        public static string closeThread = "Thread was being aborted.";

        /// <summary>
        /// These two lists start as null, unlike the other lists here, so readers must check for
        /// null before enumerating them.
        /// </summary>
        public static List<TileBuildClass> MyTiles = null;
        public static List<RemoteApplication> MyTSApps = null;

        // Portal Address
        public static string MagellanIDP = "https://portal.example";

        //User Details Saved
        public static string CustomerURL = "";
        public static string CustomerName = "";
        public static string CustomerID = "";
        public static string UsersUPN = "";
        /// <summary>
        /// Starts as an empty list rather than null, so callers can add to it or enumerate it
        /// without a null check.
        /// </summary>
        public static List<Cookie> MagellanCookies = new List<Cookie>();

        public static CookieCollection Office365CookieCol = new CookieCollection();
        public static string Office365SPOIDCRLValue = "";

        //Share & On-Prem OD & Office 365 OD Mappings
        public static List<ShareContent> MyShares = new List<ShareContent>();
        public static List<ShareMapped> MySharesLeftOver = new List<ShareMapped>();
        public static List<ShareMapped> MyMappings = new List<ShareMapped>();
        public static List<ShareMapped> Office365toMap = new List<ShareMapped>();
        public static List<OneDriveSyncedOnPC> OneDriveSynced = new List<OneDriveSyncedOnPC>();

        //Login Details
        public static bool networkIsAvailable = true;
        public static bool IsPCOnADomain = false;
        public static bool MagellanLoggedIn = false;
        public static bool Office365LoggedIn = false;
        public static bool IsUsingStoredCred = false;

        //UserFolder Redirection
        public static List<KnownFolderRedirect.OriginalFolderDetails> MyKnownFolderOriginals = new List<KnownFolderRedirect.OriginalFolderDetails>();

        //Last Login time
        public static DateTime LastLoggedIn = new DateTime();

        //Last Sharepoint login time
        public static DateTime LastSharePointLogin = new DateTime();

        //Last installed browsers
        public static List<InstalledBrowsers> InstalledBrowers = new List<InstalledBrowsers>();

        #endregion
    }
}
