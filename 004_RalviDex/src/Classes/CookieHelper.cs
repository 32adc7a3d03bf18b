using DorriLor.Core.Library.Classes;
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace RalviDex.Classes
{
    /// <summary>
    /// Hands the portal's cookies and the SharePoint sign-in cookie to the WinINet cookie store, which
    /// Internet Explorer, the embedded browser and the WebDAV redirector of the mapped drives share, and
    /// takes the portal's cookies out of it again.
    /// </summary>
    public static class CookieHelper
    {
        internal const int INTERNET_COOKIE_HTTPONLY = 0x2000;

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int InternetSetCookieEx(string url, string cookieName, string cookieData, int dwFlags, IntPtr dwReserved);

        /// <summary>
        /// Writes every portal cookie gathered at sign-in, so a browser opened afterwards is signed in.
        /// </summary>
        public static void SetBrowserCookies()
        {
            foreach (Cookie cookie in CoreGlobalVari.MagellanCookies.ToArray())
            {
                SetCookie(cookie.Domain, cookie.Path, cookie.Name, cookie.Value, cookie.Expires);
            }
        }

        /// <summary>
        /// Writes the SPOIDCRL cookie of the SharePoint sign-in for the library's host, so the drive
        /// mapping of that library authenticates. False when there is no sign-in or the store refuses it.
        /// </summary>
        public static bool SetSPOIDCRLCookieToIE(Uri officeUri)
        {
            if (string.IsNullOrEmpty(CoreGlobalVari.Office365SPOIDCRLValue))
            {
                return false;
            }
            // The mapped drive reads the cookie from the persistent store, so it is given a working day.
            return SetCookie(officeUri.Host, "/", "SPOIDCRL", CoreGlobalVari.Office365SPOIDCRLValue, DateTime.Now.AddHours(8));
        }

        /// <summary>
        /// Expires the portal cookies held from an earlier sign-in, so the next sign-in starts clean.
        /// </summary>
        public static void ClearValnotixCookiesInIE()
        {
            foreach (Cookie cookie in CoreGlobalVari.MagellanCookies.ToArray())
            {
                SetCookie(cookie.Domain, cookie.Path, cookie.Name, "", DateTime.Now.AddDays(-1));
            }
        }

        private static bool SetCookie(string domain, string path, string name, string value, DateTime expires)
        {
            try
            {
                string url = "https://" + domain.TrimStart('.') + (string.IsNullOrEmpty(path) ? "/" : path);
                // A cookie without an expiry lives only in this process, so each one is written with its
                // expiry to reach the persistent store.
                string data = value + "; expires = " + expires.ToUniversalTime().ToString("R");
                return InternetSetCookieEx(url, name, data, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero) != 0;
            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Could not set cookie " + name + " for " + domain + ": " + ex.Message, "CookieHelper");
                return false;
            }
        }
    }
}
