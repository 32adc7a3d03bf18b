/*
 * Automates a web login inside the WinForms WebBrowser owned by a LoginWindow, and copies selected
 * cookies from the WinINet cookie store into the shared CoreGlobalVari.MagellanCookies list. A
 * start method resets the error state, clears earlier cookies, hooks Navigated and
 * DocumentCompleted, and sends the browser to the customer portal's /Home/Login. DocumentCompleted
 * acts only on pages under MagellanIDP + "/Login": it reads any validation message, fills myUser
 * and myPass into the form when stored credentials are in use and clicks submit, or else reports
 * "NoStoreCreds". Navigated either treats a page titled "Error" as a handoff or harvests allowed
 * cookies, raising "IDPLoginSuccess" once the browser is back on the portal login URL. Callers set
 * myUser and myPass and subscribe to LogonEvent before starting, because every outcome arrives
 * only through that event.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using DorriLor.Core.Library.Classes;
using Newtonsoft.Json;

namespace RalviDex.Classes
{
    /// <summary>
    /// Drives a login in the LoginWindow's embedded browser. It fills stored credentials on the IDP
    /// login page, collects allowed cookies into CoreGlobalVari.MagellanCookies and reports each
    /// outcome through LogonEvent.
    /// </summary>
    public class WebBrowserLogin
    {
        /// <summary>
        /// Taken from the LoginWindow in the constructor; all navigation, DOM access and event
        /// hooks in this class run on this one control.
        /// </summary>
        public System.Windows.Forms.WebBrowser MyBrowser;
        /// <summary>
        /// Password filled into the IDP page on the stored-credential path; it is turned into a
        /// plain string only at the moment it is written into the form.
        /// </summary>
        public SecureString myPass;
        public string myUser;
        /// <summary>
        /// Reset to false by both start methods; set by DocumentCompleted when the page shows a
        /// validation error, and by HandoffToLocalLoginPage for an "Error" page.
        /// </summary>
        public bool hasError;
        LoginWindow WebLoginUI;
        /// <summary>
        /// Set to true by both start methods.
        /// </summary>
        public bool IsDoingWork;

        /// <summary>
        /// The browser is shared with the window rather than created here, so whatever the user
        /// sees is the page this class drives.
        /// </summary>
        public WebBrowserLogin(LoginWindow LoginUI)
        {
            WebLoginUI = LoginUI;
            MyBrowser = WebLoginUI.MyBrowser;
        }
        public string _error = "";
        /// <summary>
        /// Handles the <see cref="LogonEvent"/>, signaling the caller that the login task has completed.
        /// </summary>
        /// <param name="e">Instance of <see cref="LogonEventArgs"/>.</param>
        public  delegate void LogonEventHandler(object sender, LogonEventArgs e);

        /// <summary>
        /// Events to subscribe to in order to use this class
        /// </summary>
        public event LogonEventHandler LogonEvent;

        /// <summary>
        /// Starts the chain of events that allow us to navigate to a login URL and track when we have logged in.
        ///
        /// We are successful when the process is able to store the cookie from a successful login. It throws
        /// its status via the LogonEvent event subscription.
        /// </summary>
        public async Task StartLoginWork()
        {

            // Flags are reset and both the IE cookie store and the shared list are emptied first,
            // so the cookies collected afterwards come only from this login.
            IsDoingWork = true;
            _error = "";
            hasError = false;
            CookieHelper.ClearValnotixCookiesInIE();
            CoreGlobalVari.MagellanCookies.Clear();
            // Suppressing script errors keeps the control from showing script error dialogs that
            // would halt the automated flow.
            MyBrowser.ScriptErrorsSuppressed = true;
            // The Navigated and DocumentCompleted handlers drive the rest of the flow, and the
            // result comes back only through LogonEvent. They are taken off first, so a second
            // start on this instance does not attach them twice.
            MyBrowser.Navigated -= MyBrowser_Navigated;
            MyBrowser.DocumentCompleted -= MyBrowser_DocumentCompleted;
            MyBrowser.Navigated += MyBrowser_Navigated;
            MyBrowser.DocumentCompleted += MyBrowser_DocumentCompleted;
            MyBrowser.Navigate("https://" + CoreGlobalVari.CustomerURL + "/Home/Login");
        }

        /// <summary>
        /// Runs the same reset and hook steps as StartLoginWork. Neither start method awaits
        /// anything, so both return as soon as navigation is requested and the result comes later
        /// through LogonEvent.
        /// </summary>
        public async Task StartForceNonIWALoginWork()
        {
            IsDoingWork = true;
            _error = "";
            hasError = false;
            CookieHelper.ClearValnotixCookiesInIE();
            CoreGlobalVari.MagellanCookies.Clear();
            MyBrowser.ScriptErrorsSuppressed = true;
            MyBrowser.Navigated -= MyBrowser_Navigated;
            MyBrowser.DocumentCompleted -= MyBrowser_DocumentCompleted;
            MyBrowser.Navigated += MyBrowser_Navigated;
            MyBrowser.DocumentCompleted += MyBrowser_DocumentCompleted;
            // Same as StartLoginWork, except that "DorriLor" is passed as the
            // additional-headers argument of Navigate.
            MyBrowser.Navigate("https://" + CoreGlobalVari.CustomerURL + "/Home/Login", "", null, "DorriLor");
        }

        /// <summary>
        /// Runs after each document load. Only pages whose URL starts with MagellanIDP + "/Login",
        /// compared in lower case, are handled; every other page is ignored here.
        /// </summary>
        private void MyBrowser_DocumentCompleted(object sender, System.Windows.Forms.WebBrowserDocumentCompletedEventArgs e)
        {
            try
            {
                Uri PageUri = (sender as System.Windows.Forms.WebBrowser).Url;
                LogWriter.writemessageToLog("..DocumentCompleted: Page URL: " + PageUri.ToString(), "Classes.WebBrowserLogin.StartLoginWork()");
                var ValnotixLoginPagePrefix = CoreGlobalVari.MagellanIDP + "/Login";
                LogWriter.writemessageToLog("ValnotixLoginPagePrefix: " + ValnotixLoginPagePrefix, "Classes.WebBrowserLogin.StartLoginWork()");
                if (PageUri.ToString().ToLower().StartsWith(ValnotixLoginPagePrefix.ToLower()))
                {
                    //ask page if the inputs are there
                    foreach (System.Windows.Forms.HtmlElement el in ((System.Windows.Forms.WebBrowser)sender).Document.GetElementsByTagName("h3"))
                    {
                        // An h3 with class validation-summary-errors carries the server's message.
                        // Any text other than "Login was successful" counts as an error, and when
                        // several such h3 elements exist the last one's text ends up in _error.
                        if (el.GetAttribute("ClassName") == "validation-summary-errors")
                        {
                            if (el.InnerText != "Login was successful")
                            {
                                _error = el.InnerText;
                                hasError = true;
                            }
                        }
                    }
                    // Without an error there are three paths: stored credentials with a user name
                    // fill and submit the form, stored credentials with an empty user report
                    // NoStoreCreds, and no stored credentials switch the flag on and report
                    // NoStoreCreds.
                    if (!hasError)
                    {
                        if (CoreGlobalVari.IsUsingStoredCred)
                        {
                            LogWriter.writemessageToLog("Uing Stored creds, passed in user name is .." + myUser, "Classes.WebBrowserLogin.StartLoginWork()");
                            if (!String.IsNullOrEmpty(myUser))
                            {
                                var usernameTextBox = ((System.Windows.Forms.WebBrowser)sender).Document.GetElementById("username");
                                var passwordTextBox = ((System.Windows.Forms.WebBrowser)sender).Document.GetElementById("password");
                                if (usernameTextBox != null)
                                {
                                    LogWriter.writemessageToLog("Inthe username != null, and myUser = .." + myUser, "Classes.WebBrowserLogin.StartLoginWork()");
                                    // Writing the value attribute through the DOM puts the text in
                                    // the input as if it had been typed, so the form posts it on
                                    // submit.
                                    usernameTextBox.SetAttribute("value", myUser);
                                }
                                if (passwordTextBox != null)
                                {
                                    // Filled only when an element with id "password" exists; the
                                    // username box is handled separately, so a page with only one
                                    // of the two gets only that one filled.
                                    passwordTextBox.SetAttribute("value", CredentialClass.ConvertToUnsecureString(myPass));
                                }

                                //submit the login form
                                if (usernameTextBox != null)
                                    foreach (System.Windows.Forms.HtmlElement inputElement in ((System.Windows.Forms.WebBrowser)sender).Document.GetElementsByTagName("input"))
                                    {
                                        // Every input of type "submit" on the page is clicked, so
                                        // a page with two submit buttons gets two clicks. This
                                        // loop runs only when the username box was found.
                                        if (inputElement.GetAttribute("type") == "submit")
                                        {
                                            inputElement.InvokeMember("click");

                                            LogWriter.writemessageToLog("InvokeMember(\"click\") .. " + myUser, "Classes.WebBrowserLogin.StartLoginWork()");
                                            // MagellanLoggedIn is set as soon as the click is
                                            // invoked, before the server has answered.
                                            CoreGlobalVari.MagellanLoggedIn = true;
                                        }
                                    }


                            }
                            else
                            {
                                // Stored credentials are in use but no user name was passed in, so
                                // the caller is told to gather credentials.
                                LogonEvent?.Invoke(this, new LogonEventArgs
                                {
                                    Result = "NoStoreCreds",
                                    HasError = false
                                });
                            }
                        }
                        else
                        {
                            // first time login, do the actual redirect to ValnotixIDP site
                            CoreGlobalVari.IsUsingStoredCred = true;
                            // Because IsUsingStoredCred is now true, the next load of the IDP
                            // login page takes the stored-credential path instead of this one.
                            LogonEvent?.Invoke(this, new LogonEventArgs
                            {
                                Result = "NoStoreCreds",
                                HasError = false
                            });
                        }
                    }
                    else
                    {
                        // A validation error is also reported as NoStoreCreds with HasError false;
                        // the message itself is left only in _error and hasError for the caller to
                        // read.
                        LogonEvent?.Invoke(this, new LogonEventArgs
                        {
                            Result = "NoStoreCreds",
                            HasError = false
                        });
                    }
                }
            }
            catch (Exception exception)
            {

                // Any exception while reading the page is logged and swallowed, and no LogonEvent
                // is raised for that load.
                LogWriter.writemessageToLog("..." + exception.Message, "Classes.WebBrowserLogin.StartLoginWork()");
            }
        }

        /// <summary>
        /// Navigated fires before the new document has finished loading; the title is the only
        /// thing checked, and only the exact title "Error" is treated as a failure.
        /// </summary>
        private void MyBrowser_Navigated(object sender, System.Windows.Forms.WebBrowserNavigatedEventArgs e)
        {
            var webBrowser = (sender as System.Windows.Forms.WebBrowser);
            var documentTitle = webBrowser.DocumentTitle;

            if (documentTitle == "Error")
            {
                // The error page ends the flow here; cookie collection is skipped for this
                // navigation.
                HandoffToLocalLoginPage(sender, documentTitle);
            }
            else
            {
                GetCookiesAfterLogin(sender);
            }
        }

        /// <summary>
        /// The two URL checks below are independent, not an if/else. The IDP check only gathers IDP
        /// cookies, while the portal-login check gathers IDP and portal cookies and then always
        /// raises IDPLoginSuccess.
        /// </summary>
        private void GetCookiesAfterLogin(Object sender)
        {

            var requestUrl = (sender as System.Windows.Forms.WebBrowser).Url;
            var ValnotixIDPURL = CoreGlobalVari.MagellanIDP;
            // Case-sensitive prefix match against MagellanIDP, unlike the lower-cased match in
            // DocumentCompleted.
            if (requestUrl.ToString().StartsWith(ValnotixIDPURL))
            {
                //we cannot get the cookie onload, but after, we can,
                //we needed the cookie for forms auth only
                try
                {

                    Uri idpLoginUri = new Uri(CoreGlobalVari.MagellanIDP + ("/Login"));
                    // Cookies are read from the WinINet store with the HttpOnly flag from
                    // CookieHelper, which reaches cookies that the page's document cannot expose.
                    var ValnotixIDPCookiewithDomain =
                        GetUriCookieContainer(idpLoginUri, CookieHelper.INTERNET_COOKIE_HTTPONLY);
                    var MagCookies = ValnotixIDPCookiewithDomain.GetCookies(idpLoginUri);

                    foreach (Cookie foundCookie in MagCookies)
                    {
                        // Duplicates are checked by name and value together. For example, a cookie
                        // named "mginterop" that comes back with a new value is added next to the
                        // older entry, not in place of it.
                        if (IsCookieAllowed(foundCookie.Name) &&
                            !CoreGlobalVari.MagellanCookies.Exists(c =>
                                (c.Name == foundCookie.Name) && (c.Value == foundCookie.Value)))
                        {
                            // The server's expiry is replaced with one hour from the current local
                            // time on every cookie that is kept.
                            foundCookie.Expires = DateTime.Now.AddMinutes(60);
                            CoreGlobalVari.MagellanCookies.Add(foundCookie);
                            LogWriter.writeDebugMessageToLog(
                                "SetCookbie > Got Cookie Name: " + foundCookie.Name + "   Domain: " + foundCookie.Domain +
                                "   Path: " + foundCookie.Path,
                                "Classes.WebBrowserLogin.StartLoginWork()");
                        }
                    }
                }
                catch (Exception exception)
                {
                    LogWriter.writemessageToLog("Could not get the IDP cookies (FormsAuth) after login .. " + exception.Message,
                        "Classes.WebBrowserLogin.StartLoginWork()");
                }
            }
            // Only "https://" + CustomerURL + "/home/login" counts as the portal login page. This
            // match is case-sensitive, unlike the one in DocumentCompleted.
            if (requestUrl.ToString().StartsWith(
                "https://" + CoreGlobalVari.CustomerURL + "/Home/Login".ToLower()))
            {
                try
                {
                    Uri idpLoginUri = new Uri(CoreGlobalVari.MagellanIDP + ("/Login"));
                    var ValnotixIDPCookiewithDomain =
                        GetUriCookieContainer(idpLoginUri, CookieHelper.INTERNET_COOKIE_HTTPONLY);
                    // GetUriCookieContainer returns null when WinINet has no cookie data for the
                    // URL, so that case simply adds nothing.
                    if (ValnotixIDPCookiewithDomain != null)
                    {

                        var MagCookies = ValnotixIDPCookiewithDomain.GetCookies(idpLoginUri);

                        foreach (Cookie foundCookie in MagCookies)
                        {
                            if (IsCookieAllowed(foundCookie.Name) &&
                                !CoreGlobalVari.MagellanCookies.Exists(c =>
                                    (c.Name == foundCookie.Name) && (c.Value == foundCookie.Value)))
                            {
                                foundCookie.Expires = DateTime.Now.AddMinutes(60);
                                CoreGlobalVari.MagellanCookies.Add(foundCookie);
                                LogWriter.writeDebugMessageToLog(
                                    "SetCookbie > Got Cookie Name: " + foundCookie.Name + "   Domain: " + foundCookie.Domain +
                                    "   Path: " + foundCookie.Path,
                                    "Classes.WebBrowserLogin.StartLoginWork()");
                            }
                        }
                    }
                    // Cookies set on the portal's own login URL are collected after the IDP ones,
                    // with the same filter, duplicate check and one-hour expiry.
                    Uri portalLoginUri = new Uri("https://" + CoreGlobalVari.CustomerURL + ("/Home/Login"));
                    CookieContainer cookiewithDomain =
                        GetUriCookieContainer(portalLoginUri, CookieHelper.INTERNET_COOKIE_HTTPONLY);
                    if (cookiewithDomain != null)
                    {

                        var Cookies = cookiewithDomain.GetCookies(portalLoginUri);

                        foreach (Cookie foundCookie in Cookies)
                        {
                            if (IsCookieAllowed(foundCookie.Name) &&
                                !CoreGlobalVari.MagellanCookies.Exists(c =>
                                    (c.Name == foundCookie.Name) && (c.Value == foundCookie.Value)))
                            {
                                foundCookie.Expires = DateTime.Now.AddMinutes(60);
                                CoreGlobalVari.MagellanCookies.Add(foundCookie);
                                LogWriter.writeDebugMessageToLog(
                                    "SetCookbie > Got Cookie Name: " + foundCookie.Name + "   Domain: " + foundCookie.Domain +
                                    "   Path: " + foundCookie.Path,
                                    "Classes.WebBrowserLogin.StartLoginWork()");
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    LogWriter.writemessageToLog("Could not get the Claims cookies after login .. " + exception.Message,
                        "Classes.WebBrowserLogin.StartLoginWork()");
                }
                LogWriter.writemessageToLog("GetCookies, Stop and invoke in LOGIN PAGE.", "Classes.WebBrowserLogin.StartLoginWork()");
                // Raised after both collection steps even when one of them threw, so success here
                // means the portal login page was reached, not that any cookie was found.
                LogonEvent?.Invoke(this, new LogonEventArgs
                {
                    Result = "IDPLoginSuccess",
                    HasError = false
                });
            }
        }

        /// <summary>
        /// Records the page title as an error in hasError and _error, yet reports
        /// ForceNonIWASuccess with HasError false to subscribers.
        /// </summary>
        private void HandoffToLocalLoginPage(Object sender, string documentTitle)
        {
            LogWriter.writemessageToLog("Error: " + documentTitle, "Classes.WebBrowserLogin.StartLoginWork()");
            hasError = true;
            _error = "Error: " + documentTitle;
            LogonEvent?.Invoke(this, new LogonEventArgs
            {
                Result = "ForceNonIWASuccess",
                HasError = false
            });
        }
        /// <summary>
        /// Names are lower-cased first, so matching ignores case. Exact names "mginterop" and
        /// ".aspnet.applicationcookie" pass, "antiforgery" is refused, names starting with
        /// "eclipse" or "axis" pass, and all other names are refused. For example, "EclipseSession"
        /// becomes "eclipsesession" and passes.
        /// </summary>
        bool IsCookieAllowed(string cookieName)
        {
            cookieName = cookieName.ToLower();
            if (cookieName == "mginterop")
                return true;
            if (cookieName == ".aspnet.applicationcookie")
                return true;
            if (cookieName == "antiforgery")
                return false;
            if (cookieName.StartsWith("eclipse"))
                return true;
            if (cookieName.StartsWith("eclipse"))
                return true;
            if (cookieName.StartsWith("axis"))
                return true;
            if (cookieName.StartsWith("eclipsephws"))
                return true;
            return false;
        }



        /// <summary>
        /// WinINet's InternetGetCookieEx reads cookies from the same store the WebBrowser control
        /// uses. It returns false on failure and can update size with the length it needs.
        /// </summary>
        [DllImport("wininet.dll", EntryPoint = "InternetGetCookieEx", SetLastError = true)]
        public static extern bool InternetGetCookieEx
            (string url, string cookieName,
            System.Text.StringBuilder cookieData, ref
            int size, Int32 dwFlags, IntPtr lpReserved);


        /// <summary>
        /// Starts with a buffer of 131072 characters. If the first call fails, it retries once with
        /// the size WinINet wrote back, and it returns null when that size is negative or the retry
        /// also fails.
        /// </summary>
        public static CookieContainer GetUriCookieContainer (Uri uri, int InternetCookieHttponly)
        {
            CookieContainer cookies = null;
            // Determine the size of the cookie
            int datasize = 131072;

            System.Text.StringBuilder cookieData = new
            System.Text.StringBuilder(datasize);
            if
            (!InternetGetCookieEx(uri.ToString(), null, cookieData, ref datasize,
                InternetCookieHttponly,
                System.IntPtr.Zero))
            {
                if (datasize < 0)
                    return null;
                // Allocate stringbuilder large enough to hold the cookie
                cookieData = new

                System.Text.StringBuilder(datasize);
                if
                (!InternetGetCookieEx(
                    uri.ToString(),
                    null, cookieData,
                    ref datasize,
                    InternetCookieHttponly,
                    System.IntPtr.Zero))
                    return null;

            }

            // With empty data no container is built, so the method returns null. WinINet separates
            // cookies with ';' while CookieContainer.SetCookies expects ','. For example, "a=1;
            // b=2" becomes "a=1, b=2", and each cookie takes its domain and path from uri.
            if (cookieData.Length > 0)
            {
                cookies = new CookieContainer();
                cookies.SetCookies(uri, cookieData.ToString().Replace(';', ','));
            }
            return cookies;
        }
    }


}
