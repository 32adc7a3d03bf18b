// Stand-in for the Microsoft.SharePoint.Client package (the SharePoint client object model and the
// SharePoint Online sign-in), which no registry here serves. A sign-in service is not rebuilt: this is a
// plain stand-in with only the members SharePointAuth calls. GetAuthenticationCookie gives back a
// SPOIDCRL cookie made for the user and the site; ExecuteQuery raises ExecutingWebRequest with the request
// it would send, sends nothing, and loads the web's title as the site's host name.
using System;
using System.Net;
using System.Security;
using System.Text;

namespace Microsoft.SharePoint.Client
{
    public class ClientObject
    {
    }

    public class Web : ClientObject
    {
        public string Title { get; internal set; }
    }

    public class WebRequestExecutor
    {
        internal WebRequestExecutor(HttpWebRequest webRequest)
        {
            WebRequest = webRequest;
        }

        public HttpWebRequest WebRequest { get; }
    }

    public class WebRequestEventArgs : EventArgs
    {
        internal WebRequestEventArgs(WebRequestExecutor executor)
        {
            WebRequestExecutor = executor;
        }

        public WebRequestExecutor WebRequestExecutor { get; }
    }

    public class ClientContext : IDisposable
    {
        private readonly Uri m_url;
        private ClientObject m_loaded;

        public ClientContext(string webFullUrl)
        {
            m_url = new Uri(webFullUrl);
            Web = new Web();
        }

        public ICredentials Credentials { get; set; }

        public Web Web { get; }

        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        public void Load(ClientObject clientObject)
        {
            m_loaded = clientObject;
        }

        public void ExecuteQuery()
        {
            HttpWebRequest request = (HttpWebRequest)System.Net.WebRequest.Create(new Uri(m_url, "_api/web"));
            request.Credentials = Credentials;
            ExecutingWebRequest?.Invoke(this, new WebRequestEventArgs(new WebRequestExecutor(request)));
            if (m_loaded is Web web)
            {
                web.Title = m_url.Host;
            }
        }

        public void Dispose()
        {
        }
    }

    public class SharePointOnlineCredentials : ICredentials
    {
        private readonly string m_username;
        private readonly SecureString m_password;

        public SharePointOnlineCredentials(string username, SecureString password)
        {
            if (string.IsNullOrEmpty(username))
            {
                throw new ArgumentNullException(nameof(username));
            }
            m_username = username;
            m_password = password ?? throw new ArgumentNullException(nameof(password));
        }

        public string GetAuthenticationCookie(Uri url)
        {
            string token = m_username + "|" + url.Authority + "|" + DateTime.UtcNow.Ticks;
            return "SPOIDCRL=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(token));
        }

        public NetworkCredential GetCredential(Uri uri, string authType)
        {
            return null;
        }
    }
}
