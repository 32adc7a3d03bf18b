/*
 * Signs in to SharePoint Online in two ways. AccessSharePoint uses a user name and password,
 * confirms access by loading the site's web title, and stores the SPOIDCRL cookie value in
 * CoreGlobalVari. GetAuthenticatedContext instead returns a context that sends the cookies in
 * CoreGlobalVari.Office365CookieCol with each request, and AccessSharePointWithCookies loads the
 * web title through it.
 */
using DorriLor.Core.Library.Classes;
using Microsoft.SharePoint.Client;
using System;
using System.Net;
using System.Security;

namespace RalviDex.Classes
{
    public class SharePointAuth
    {       
        public SharePointAuth()
        {

        }

        public void AccessSharePoint(string username, SecureString password, string url)
        {

            using (var context = new ClientContext(url))
            {
                var msOnlineCredentials = new SharePointOnlineCredentials(username, password);
                context.Credentials = msOnlineCredentials;
                Uri siteUri = new Uri(url);
                string authCookie = msOnlineCredentials.GetAuthenticationCookie(siteUri);
                Microsoft.SharePoint.Client.Web oWeb = context.Web;
                context.Load(oWeb);
                // Any failure in getting the cookie or running this query throws before the cookie
                // value is stored.
                context.ExecuteQuery();
                string strWebTitle = oWeb.Title;
                LogWriter.writeDebugMessageToLog(strWebTitle, "cookies");
                // Strips the name prefix, so "SPOIDCRL=abc" stores "abc"; a cookie without the
                // prefix is stored whole.
                CoreGlobalVari.Office365SPOIDCRLValue = authCookie.StartsWith("SPOIDCRL=") ? authCookie.Substring("SPOIDCRL=".Length) : authCookie;
                // Sharepoint auth over

            }

        }

        public void AccessSharePointWithCookies(string url)
        {

            using (var clientContext = GetAuthenticatedContext(url))
            {
                if (clientContext != null)
                {
                    Microsoft.SharePoint.Client.Web oWeb = clientContext.Web;
                    clientContext.Load(oWeb);
                    clientContext.ExecuteQuery();
                    string strWebTitle = oWeb.Title;
                }

            }
        }
        public static ClientContext GetAuthenticatedContext(string targetSiteUrl)
        {
            var clientContext = new ClientContext(targetSiteUrl);
            // A malformed URL makes new Uri throw; the context is then disposed and the exception
            // rethrown, so callers never get a context for an address that cannot be parsed.
            try
            {
                var uri = new Uri(targetSiteUrl);
                clientContext.ExecutingWebRequest += (sender, args) =>
                {
                    // A fresh container on each request means the cookies are read from the global
                    // collection at send time.
                    args.WebRequestExecutor.WebRequest.CookieContainer = new CookieContainer();

                    foreach (System.Net.Cookie cookie in CoreGlobalVari.Office365CookieCol)
                    {
                        args.WebRequestExecutor.WebRequest.CookieContainer.Add(cookie);
                    }


                };
            }
            catch
            {
                if (clientContext != null)
                {
                    clientContext.Dispose();
                }
                throw;
            }

            return clientContext;
        }

    }
}
