/*
 * Checks whether the current user still has a valid web sign-in by driving a hidden WinForms
 * WebBrowser through two pages and reporting the outcome through StillAuthEvent.
 * StartMagellanAuthCheck opens the customer UserAuth page; when its body reads "Authenticated",
 * ContinueWithIdpSignIn collects cookies, swaps to the second set of handlers and opens the IDP
 * sign-in page, and when that body also reads "Authenticated", CompleteAuthentication raises the
 * event with Result true. Cookies are pulled from the WinINet store through InternetGetCookieEx,
 * filtered by name and merged into the shared CoreGlobalVari.MagellanCookies list. Any
 * "Unauthorized" title, unexpected URL or exception raises the event with Result false instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using DorriLor.Core.Library.Classes;


namespace RalviDex.Classes
{
    public class IsStillAuthenticated
    {
            /// <summary>
            /// Recreated by every StartMagellanAuthCheck call; the handlers read it and the cookie
            /// helpers read the sender's Url.
            /// </summary>
            public WebBrowser MyBrowser;   // declare the WebBrowser as class level
            /// <summary>
            /// Set by ReportNavigationError and reset when a check starts, so it reflects only the
            /// latest check.
            /// </summary>
            public bool       hasError;    // Class level flag for error indication

            /// <summary>
            /// Raised once per outcome; a subscriber must be attached before
            /// StartMagellanAuthCheck, because navigation results arrive later on the UI message
            /// loop.
            /// </summary>
            public event AuthenticatedEventHandler StillAuthEvent;

            public delegate void AuthenticatedEventHandler(object sender, AuthenticatedEventArgs e);
    
            /// <summary>
            /// Reads cookies, including HttpOnly ones when the matching flag is passed, from the
            /// WinINet cookie store that the WebBrowser control shares.
            /// </summary>
            [DllImport("wininet.dll", SetLastError = true)]
            public static extern bool InternetGetCookieEx(string url, string cookieName, System.Text.StringBuilder cookieData, ref int size, Int32 dwFlags, IntPtr lpReserved);

            // Need to set this public, so I can bind it from caller on an error
            public string _error = "";

        // ==========================================
        // CONSTRUCTOR
        // ==========================================
        public IsStillAuthenticated()
            {
            }
        // ==========================================
        // END OF CONSTRUCTOR
        // ==========================================
        // ==========================================
        // START EVENT HANDLERS
        // ==========================================

        public void StartMagellanAuthCheck()
        {
            // A new browser per check means handlers from an earlier check stay on the old
            // instance and never fire here.
            MyBrowser = new WebBrowser();
            _error = "";
            hasError = false;
            MyBrowser.ScriptErrorsSuppressed = true;
            // Suppressing new windows keeps pop-ups from the sign-in pages off the screen.
            MyBrowser.NewWindow += new CancelEventHandler(myBrowser_NewWindow);
            MyBrowser.Navigated += new WebBrowserNavigatedEventHandler(myBrowser_Navigated_AuthCheck);
            MyBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(myBrowser_DocumentCompleted_AuthCheck);
            // Stage one: the result is delivered to myBrowser_Navigated_AuthCheck and then
            // myBrowser_DocumentCompleted_AuthCheck.
            MyBrowser.Navigate("https://" + CoreGlobalVari.CustomerURL + "/Api/UserAuth");

        }
        private void myBrowser_NewWindow(object sender, CancelEventArgs e)
            {
                e.Cancel = true; // Usually we want to hide new windows
            }
        private void MyBrowser_NavigateError(object sender, WebBrowserNavigateErrorEventArgs e)
        {
            LogWriter.writemessageToLog("AuthCheck:NavigateError:URL: " + e.Url + " Error:" + e.StatusCode.ToString(), "IsStillAuthenticated:myBrowser_DocumentCompleted");
            this.hasError = true;
            this._error = "Error occured navigating:" + e.Url;
            this.StillAuthEvent?.Invoke(this, new AuthenticatedEventArgs { Result = false, HasError = false, whichCheck = e.Url });

        }
        /// <summary>
        /// Stage one result handler: a body of exactly "Authenticated" moves on to the IDP sign-in;
        /// any other body on a URL outside the IDP userauth path reports a redirect, while other
        /// bodies on that path raise nothing and wait for the next document.
        /// </summary>
        private void myBrowser_DocumentCompleted_AuthCheck(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            try
                {
                    // If we are at /api/userauth we are ok.
                    Uri webUrl = (sender as WebBrowser).Url;

                if (((WebBrowser)sender).Document.Body.InnerHtml == "Authenticated")
                {
                    ContinueWithIdpSignIn(sender);
                }
                    else
                    {
                    // We found something strange and somebody has redirected us
                    if (!(webUrl.ToString().StartsWith(CoreGlobalVari.MagellanIDP + "/api/userauth")))
                    {
                        // The StartsWith test is case-sensitive, so a URL differing only in letter
                        // case from the IDP userauth path counts as a redirect.
                        this.StillAuthEvent?.Invoke(this, new AuthenticatedEventArgs { Result = false, HasError = false, whichCheck = " strange redirect detected" });
                    }
                }
                }
                catch (Exception ex)
            {
                // Exceptions, such as a null Document or Body on an unloaded page, are logged and
                // reported as a failed check, so the caller does not wait for ever.
                LogWriter.writemessageToLog("Something occured in IsStillAuthenticated:myBrowser_DocumentCompleted: " + ex.Message, "IsStillAuthenticated:myBrowser_DocumentCompleted");
                this.StillAuthEvent?.Invoke(this, new AuthenticatedEventArgs { Result = false, HasError = true, whichCheck = ex.Message });
            }
            }
        /// <summary>
        /// Stage two twin of the stage one handler; the only difference is that success calls
        /// CompleteAuthentication, which ends the check.
        /// </summary>
        private void myBrowser_DocumentCompleted2_AuthCheck(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            try
            {
                // If we are at /api/userauth we are ok.
                Uri webUrl = (sender as WebBrowser).Url;

                if (((WebBrowser)sender).Document.Body.InnerHtml == "Authenticated")
                {
                    CompleteAuthentication(sender);
                }
                else
                {
                    // We found something strange and somebody has redirected us
                    if (!(webUrl.ToString().StartsWith(CoreGlobalVari.MagellanIDP + "/api/userauth")))
                    {
                        this.StillAuthEvent?.Invoke(this, new AuthenticatedEventArgs { Result = false, HasError = false, whichCheck = " strange redirect detected" });
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Something occured in IsStillAuthenticated:myBrowser_DocumentCompleted: " + ex.Message, "IsStillAuthenticated:myBrowser_DocumentCompleted");
                // Exceptions such as a null Document or Body are logged and reported with HasError
                // true, so the caller still gets an outcome.
                this.StillAuthEvent?.Invoke(this, new AuthenticatedEventArgs { Result = false, HasError = true, whichCheck = ex.Message });
            }
        }

        /// <summary>
        /// The title is checked on Navigated, before the document finishes loading, so an
        /// "Unauthorized" page is reported without waiting for DocumentCompleted.
        /// </summary>
        private void myBrowser_Navigated_AuthCheck(object sender, WebBrowserNavigatedEventArgs e)
        {
            string documentTitle = (sender as WebBrowser).DocumentTitle;

            if (documentTitle == "Unauthorized")
            {
                ReportNavigationError(sender, documentTitle, " strange redirect detected");
            }
        }
        private void myBrowser_Navigated2_AuthCheck(object sender, WebBrowserNavigatedEventArgs e)
        {
            string documentTitle = (sender as WebBrowser).DocumentTitle;

            if (documentTitle == "Unauthorized")
            {
                ReportNavigationError(sender, documentTitle, " strange redirect detected");
            }
        }

        /// <summary>
        /// Cookies are captured before leaving the page, so the ones set by the UserAuth response
        /// are already in the shared list.
        /// </summary>
        private void ContinueWithIdpSignIn(object sender)
        {
            // get more cookies!
            getAuthCookies(sender);
            LogWriter.writemessageToLog("Authenticated! Because we are at correct URL, and we have been Authenticated.", "IsStillAuthenticated:myBrowser_DocumentCompleted");
            // Stage one handlers must be removed first; otherwise an "Authenticated" body on the
            // sign-in page would run this method again and navigate once more. Removing with a new
            // delegate works because delegates compare equal by target and method.
            MyBrowser.Navigated -= new WebBrowserNavigatedEventHandler(myBrowser_Navigated_AuthCheck);
            MyBrowser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(myBrowser_DocumentCompleted_AuthCheck);
            MyBrowser.Navigated += new WebBrowserNavigatedEventHandler(myBrowser_Navigated2_AuthCheck);
            MyBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(myBrowser_DocumentCompleted2_AuthCheck);

            // Stage two: the outcome now arrives at myBrowser_Navigated2_AuthCheck and
            // myBrowser_DocumentCompleted2_AuthCheck.
            MyBrowser.Navigate(CoreGlobalVari.MagellanIDP + "/wsfed/signin");
        }

        private void CompleteAuthentication(object sender)
        {
            getAuthCookies(sender);
            LogWriter.writemessageToLog("DocCompleted2 Authenticated! Because we are at correct URL, and we have been Authenticated.", "IsStillAuthenticated:myBrowser_DocumentCompleted");
            // Raised only after the second cookie pass, so a subscriber can use
            // CoreGlobalVari.MagellanCookies straight away.
            this.StillAuthEvent?.Invoke(this, new AuthenticatedEventArgs { Result = true, HasError = false, whichCheck = "" });
        }

        /// <summary>
        /// Reads the WinINet cookies for three URIs (the IDP handler page, the IDP root and the
        /// customer handler page), passing only names accepted by IsMagellanAuthCookie on to
        /// AddMagellanCookie. It returns true in every case, including after a logged exception, so
        /// callers cannot learn about failures from it.
        /// </summary>
        private bool getAuthCookies(object sender)
        {
            Uri webUrl = (sender as WebBrowser).Url;

            try
            {
                // get Magellan Cookie
                Uri idpHandlerUri = new Uri(CoreGlobalVari.MagellanIDP + "/_layouts/15/authenticateauthnhandler.aspx?v=HRX");
                // A null container means no cookies or a failed read for that URI, and that URI is
                // skipped.
                CookieContainer idpHandlerCookies = GetUriCookieContainer(idpHandlerUri, CookieHelper.INTERNET_COOKIE_HTTPONLY);
                if (idpHandlerCookies != null)
                {
                    foreach (Cookie cookie in idpHandlerCookies.GetCookies(idpHandlerUri))
                    {
                        if (IsMagellanAuthCookie(cookie.Name))
                        {
                            AddMagellanCookie(cookie);
                        }
                    }
                }
                // get Sharepoint Cookies

                Uri idpUri = new Uri(CoreGlobalVari.MagellanIDP);
                CookieContainer idpCookies = GetUriCookieContainer(idpUri, CookieHelper.INTERNET_COOKIE_HTTPONLY);
                if (idpCookies != null)
                {
                    foreach (Cookie cookie in idpCookies.GetCookies(idpUri))
                    {
                        if (IsMagellanAuthCookie(cookie.Name))
                        {
                            AddMagellanCookie(cookie);
                        }
                    }
                }

                // saml url
                Uri portalHandlerUri = new Uri("https://" + CoreGlobalVari.CustomerURL + "/_layouts/15/authenticateauthnhandler.aspx?v=HRX");
                // Built from CoreGlobalVari.CustomerURL, unlike the two URIs before it, which come
                // from CoreGlobalVari.MagellanIDP.
                CookieContainer portalHandlerCookies = GetUriCookieContainer(portalHandlerUri, CookieHelper.INTERNET_COOKIE_HTTPONLY);
                if (portalHandlerCookies != null)
                {
                    foreach (Cookie cookie in portalHandlerCookies.GetCookies(portalHandlerUri))
                    {

                        if (IsMagellanAuthCookie(cookie.Name))
                        {
                            AddMagellanCookie(cookie);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("isStillauth " + ex.Message, "IsStillAuthenticated:myBrowser_DocumentCompleted");
                LogWriter.writemessageToLog("isStillauth " + ex.StackTrace, "IsStillAuthenticated:myBrowser_DocumentCompleted");
            }
            return true;
        }

        /// <summary>
        /// Merges one cookie into the shared list so that each name appears at most once. Example:
        /// a stored cookie expiring in 30 minutes is dropped because 30 is under 55, and the new
        /// one is added with a 60-minute expiry; a stored cookie with the same value expiring in 58
        /// minutes is kept, and the new one is not added.
        /// </summary>
        void AddMagellanCookie(Cookie cookie)
        {
            try
            {
                // check if cookie already exists
                List<Cookie> matchingCookiesByName = CoreGlobalVari.MagellanCookies.Where(item => item.Name == cookie.Name).ToList();
                // so first remove cookies different from current
                foreach (Cookie storedCookie in matchingCookiesByName)
                {
                    // The loop works on the separate list made by ToList, so removing from the
                    // shared list during iteration does not break the enumeration.
                    bool removeCookie = false;
                    // Treats a cookie as stale when it is within 55 minutes of its expiry time;
                    // the 60-minute expiry set below leaves a window of about 5 minutes before a
                    // refresh replaces it.
                    if (storedCookie.Expires < DateTime.Now.AddMinutes(55))
                    {
                        removeCookie = true;
                    }
                    // A changed value for the same name replaces the stored cookie, even if the
                    // stored one is not yet stale.
                    if (storedCookie.Value != cookie.Value)
                    {
                        removeCookie = true;
                    }
                    if (removeCookie)
                    {
                        CoreGlobalVari.MagellanCookies.Remove(storedCookie);
                    }
                }

                if (!(CoreGlobalVari.MagellanCookies.Exists(element => element.Name == cookie.Name)))
                {
                    // Adding a fake time limit here - as this is used for the logon cookies we want t check if $creds work
                    // and we need these cookies again if they do.
                    cookie.Expires = DateTime.Now.AddMinutes(60);
                    // The expiry set here overrides whatever came from the WinINet string, which
                    // CookieContainer does not carry over anyway.
                    CoreGlobalVari.MagellanCookies.Add(cookie);
                    LogWriter.writeDebugMessageToLog("Isstillauth:Added Magellan Cookie: " + cookie.Name + " Domain: " + cookie.Domain + " Path: " + cookie.Path, "IsStillAuthenticated:myBrowser_DocumentCompleted");
                }
            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("isStillAuth Exception:Unhandled Exception in Addmagellancookie " + ex.Message, "IsStillAuthenticated:myBrowser_DocumentCompleted");
                LogWriter.writemessageToLog("isStillAuth Exception:Unhandled Exception in Addmagellancookie " + ex.StackTrace, "IsStillAuthenticated:myBrowser_DocumentCompleted");
            }
        }

        /// <summary>
        /// Shared failure path for both Navigated handlers: it records the error on the public
        /// fields and raises the event with HasError true.
        /// </summary>
        private void ReportNavigationError(object sender, string error, string source)
        {
            LogWriter.writemessageToLog("AuthCheck:NavigateError:URL: " + source + " Error:" + error, "IsStillAuthenticated:myBrowser_DocumentCompleted");
            this.hasError = true;
            this._error = "Error occured navigating:" + error;
            this.StillAuthEvent?.Invoke(this, new AuthenticatedEventArgs { Result = false, HasError = true, whichCheck = error });
        }

        /// <summary>
        /// Decides which cookie names are kept. Examples: "FedAuth" gives "fedauth" and is
        /// accepted; "FedAuth2" matches no exact name or prefix and is rejected.
        /// </summary>
        private static bool IsMagellanAuthCookie(string cookieName)
        {

            // Lower-casing first makes every comparison below case-insensitive.
            cookieName = cookieName.ToLower();
            if (cookieName == "fedauth")
            {
                return true;
            }
            if (cookieName == "fedauth1")
            {
                return true;
            }
            if (cookieName == "wsessionid")
            {
                return false;
            }

            // The remaining rules are prefix matches, so any name beginning with one of these
            // strings is accepted.
            if (cookieName.StartsWith("gaming_stexam"))
            {
                return true;
            }
            if (cookieName.StartsWith("testturbo_com"))
            {
                return true;
            }
            if (cookieName.StartsWith("hrx_s1_usnac"))
            {
                return true;
            }


            return false;
        }

        /*
         * Get all cookies for an URI with CookieContainer
         */
        public static CookieContainer GetUriCookieContainer(Uri uri, int InternetCookieHttponly)
        {
            // Returns null when the native call fails; otherwise it returns a container holding
            // the cookies, or null if none came back.
            CookieContainer cookies = null;
            // calls gets the size needed for data of the cookie tooken from url
            // Determine the size of the cookie
            int datasize = 8192 * 16;
            // construct the strinbuildger with datasize
            System.Text.StringBuilder cookieData = new System.Text.StringBuilder(datasize);
            // if it fails to internetcookies(include httponly)
            if (!InternetGetCookieEx(uri.ToString(), null, cookieData, ref datasize, InternetCookieHttponly, IntPtr.Zero))
            {
                // When the first call fails, datasize holds the size the API reported, and the
                // builder is reallocated to that size for one retry; a negative size gives up.
                if (datasize < 0)
                    return null;
                // Allocate stringbuilder large enough to hold the cookie
                cookieData = new System.Text.StringBuilder(datasize);
                if (!InternetGetCookieEx(uri.ToString(), null, cookieData, ref datasize, InternetCookieHttponly, IntPtr.Zero))
                    return null;
            }

            // An empty result leaves cookies null, which the callers treat as nothing to collect.
            if (cookieData.Length > 0)
            {
                cookies = new CookieContainer();
                // WinINet returns "a=1; b=2", but SetCookies expects a Set-Cookie style list
                // separated by commas, so the separators are swapped to give "a=1, b=2".
                cookies.SetCookies(uri, cookieData.ToString().Replace(';', ','));
            }
            return cookies;
        } // Function <GetUriCookieContainer()>

    }
}
