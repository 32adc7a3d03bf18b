/*
 * Drives the sign-in window. Each constructor builds a WebBrowserLogin, fills it with credentials
 * from the permanent store (or, failing that, the session store), and starts the login work on a
 * thread-pool task. The web login reports back through LogonEvent, whose handler shows this window
 * when no credentials are stored, finishes on IDP success, or decides on a retry after
 * ForceNonIWASuccess. FinishedWork reads the user's UPN and password through a ValnotixWebRequest
 * and saves them permanently or for the session. It then hands this window to the main worker for
 * setup, or for another login attempt.
 */
using DorriLor.Core.Library.Classes;
using RalviDex.Classes;
using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace RalviDex
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow : Window
    {
        public WebBrowserLogin MyWebLogin;
        /// <summary>
        /// Holds the credentials found at construction, or null if neither store had any;
        /// FinishedWork fills or creates it, and whether it was null decides what gets saved.
        /// </summary>
        private CredentialClass.UserPass storedCred;

        public LoginWindow()
        {
            InitializeComponent();
            try
            {
                LogWriter.writeDebugMessageToLog("Initializing Logon Window", "LoginWindow.LoginWindow()");
                MyWebLogin = new WebBrowserLogin(this);
                MyWebLogin.LogonEvent += MyWebLogin_LogonEvent;

                // Check for stored credentials
                storedCred = RalviDex.Classes.CredentialClass.GetCredentials();
                // Permanent credentials win; the session store is read only when the permanent one
                // returns null. A hit in either store sets IsUsingStoredCred, the flag
                // FinishedWork checks when choosing the permanent store.
                if (storedCred != null)
                {
                    CoreGlobalVari.IsUsingStoredCred = true;
                    MyWebLogin.myPass = storedCred.Password;
                    MyWebLogin.myUser = storedCred.Username;
                }
                else
                {
                    storedCred = CredentialClass.GetSessionCredentials();
                    if (storedCred != null)
                    {
                        CoreGlobalVari.IsUsingStoredCred = true;
                        MyWebLogin.myPass = storedCred.Password;
                        MyWebLogin.myUser = storedCred.Username;
                    }
                }

                // The login work runs off the UI thread and is not awaited, so only exceptions
                // thrown before this call reach the catch below. The window is not shown here; it
                // appears only when LogonEvent reports NoStoreCreds.
                Task.Run(async () => await MyWebLogin.StartLoginWork());
            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("LoginWindow() Error: " + ex.Message, "LoginWindow.LoginWindow()");
            }
        }

        /// <summary>
        /// Follows the same credential lookup as the parameterless constructor, but starts
        /// StartForceNonIWALoginWork instead of StartLoginWork.
        /// </summary>
        public LoginWindow(bool ForceOffIWA)
        {
            InitializeComponent();
            try
            {
                LogWriter.writeDebugMessageToLog("Initializing Logon Window", "LoginWindow.LoginWindow()");
                MyWebLogin = new WebBrowserLogin(this);
                MyWebLogin.LogonEvent += MyWebLogin_LogonEvent;

                // Check for stored credentials
                storedCred = RalviDex.Classes.CredentialClass.GetCredentials();
                if (storedCred != null)
                {
                    CoreGlobalVari.IsUsingStoredCred = true;
                    MyWebLogin.myPass = storedCred.Password;
                    MyWebLogin.myUser = storedCred.Username;
                }
                else
                {
                    storedCred = CredentialClass.GetSessionCredentials();
                    if (storedCred != null)
                    {
                        CoreGlobalVari.IsUsingStoredCred = true;
                        MyWebLogin.myPass = storedCred.Password;
                        MyWebLogin.myUser = storedCred.Username;
                    }
                }

                Task.Run(async () => await MyWebLogin.StartForceNonIWALoginWork());
            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("LoginWindow() Error: " + ex.Message, "LoginWindow.LoginWindow()");
            }
        }

        /// <summary>
        /// WinINet's InternetGetConnectedState returns true when some connection is present; its
        /// description flags are discarded by checkInternet.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int description, int reservedValue);

        public static bool checkInternet()
        {
            int desc;
            return InternetGetConnectedState(out desc, 0);
        }

        /// <summary>
        /// Only three results are handled: NoStoreCreds shows this window and hides a visible
        /// splash window when the splash setting is on; IDPLoginSuccess runs FinishedWork;
        /// ForceNonIWASuccess chooses between retrying and reporting no network. Other results do
        /// nothing.
        /// </summary>
        private void MyWebLogin_LogonEvent(object sender, LogonEventArgs e)
        {
            if (e.Result == "NoStoreCreds")
            {
                Show();
                if (CoreGlobalVari.desktopSettings.displaySplashScreen)
                    if (ApplicationGlobalVari.MyMainWindow.Visibility == Visibility.Visible)
                        ApplicationGlobalVari.MyMainWindow.Hide();
            }
            else if (e.Result == "IDPLoginSuccess") { FinishedWork(); }
            else if (e.Result == "ForceNonIWASuccess")
            {
                // With a connection, the handler blocks its thread for 5000 ms and then asks the
                // main worker to retry. Without one, it only sets ERROR_NO_NETWORK and starts no
                // retry from here.
                bool hasInternet = checkInternet();
                if (hasInternet)
                {
                    LogWriter.writeDebugMessageToLog("Error encountered, but we have internet, so retry login in 5 seconds", "LoginWindow.MyWebLogin_LogonEvent");
                    Thread.Sleep(5000);
                    ApplicationGlobalVari.MyMain.LoginFailedTryAgain(this);
                }
                else
                {
                    LogWriter.writeDebugMessageToLog("We have no connection, don't retry yet", "LoginWindow.MyWebLogin_LogonEvent");
                    ApplicationGlobalVari.SetStatusTo(AppStatus.ERROR_NO_NETWORK);
                }
            }
        }

        public void FinishedWork()
        {
            LogWriter.writeDebugMessageToLog("Login Window Finished Work", "LoginWindow.FinishedWork");
            ValnotixWebRequest webRequest = new ValnotixWebRequest(true);

            // Create new credentials
            bool hadStoredCred = storedCred != null;
            // hadStoredCred is captured before a fresh UserPass replaces null, so it still shows
            // whether credentials came from a store.
            if (storedCred == null)
                storedCred = new CredentialClass.UserPass();

            // The UPN is also published through CoreGlobalVari.UsersUPN for other code to read.
            storedCred.Username = webRequest.GetUserUPN();
            CoreGlobalVari.UsersUPN = storedCred.Username;

            bool isFail = false;
            try
            {
                var pwd = webRequest.GetUserPassword();
                storedCred.Password = new SecureString();
                // The plain password string is copied into a new SecureString one character at a
                // time.
                Array.ForEach(pwd.ToCharArray(), storedCred.Password.AppendChar);
            }
            catch
            {
                // A failure saves credentials below only when none were stored before, so a valid
                // stored password is kept, and it sends the flow to retry instead of setup.
                isFail = true;
                LogWriter.writeDebugMessageToLog("We can't get the password assoicated with AD setting to something random", "LoginWindow.MyWebLogin_LogonEvent");
                var fallbackPassword = "valnotix-random-default-password-12345";
                storedCred.Password = new SecureString();
                Array.ForEach(fallbackPassword.ToCharArray(), storedCred.Password.AppendChar);
            }

            // Save credentials
            if (isFail && hadStoredCred)
                LogWriter.writeDebugMessageToLog("We keep the stored credentials", "LoginWindow.MyWebLogin_LogonEvent");
            else if (CoreGlobalVari.IsUsingStoredCred)
            {
                // Reached when the password was read or nothing was stored before, and a stored
                // credential set the flag; fresh values then overwrite the permanent entry.
                LogWriter.writeDebugMessageToLog("We set permanent credentials", "LoginWindow.MyWebLogin_LogonEvent");
                CredentialClass.SetCredentials(storedCred);
            }
            else
            {
                // With nothing stored at start and the flag unset, the credentials last only for
                // the session.
                LogWriter.writeDebugMessageToLog("We set temporary credentials", "LoginWindow.MyWebLogin_LogonEvent");
                CredentialClass.SetSessionCredentials(storedCred);
            }

            // Save Office Credentials
            if (!isFail || !hadStoredCred)
                CredentialClass.SetOfficeCredentials(storedCred);

            // Office credentials are skipped under the same condition as the save above, so a
            // failed fetch with stored credentials writes none of the three stores. On success the
            // main worker runs setup, and a splash window hidden for NoStoreCreds is shown again.
            if (!isFail)
            {
                ApplicationGlobalVari.MyMain.LoggedInDoneDoSetup(this);
                if (CoreGlobalVari.desktopSettings.displaySplashScreen)
                    if (ApplicationGlobalVari.MyMainWindow.Visibility != Visibility.Visible)
                        ApplicationGlobalVari.MyMainWindow.Show();
            }
            else
            {
                // After a failed fetch, the fallback password may already be saved (when nothing
                // was stored before), and the main worker starts another login attempt.
                ApplicationGlobalVari.MyMain.LoginFailedTryAgain(this);
            }
        }
    }
}
