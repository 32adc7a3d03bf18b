/*
 * Sends the desktop app's HTTP requests to its own server, its identity provider, a directory
 * service and SharePoint, using HttpWebRequest. Most methods create a request, pass it to
 * GetWebProxySettings to apply the machine's default proxy, and set the method and headers. Calls
 * tied to a session also get a new cookie container filled from CoreGlobalVari.MagellanCookies.
 * Each response body is read in full and then returned as is, cleaned of quotes, decrypted or
 * deserialized with Json.NET. Hosts come from CoreGlobalVari, the registry or the caller, and most
 * failures are logged and turned into an empty string, null or false instead of an exception.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
namespace DorriLor.Core.Library.Classes {
    public class ValnotixWebRequest {
        /// <summary>
        /// Refreshes proxy settings through Settings when the object is built. The desktop and
        /// non-desktop branches differ only in the second argument, which is an empty action for
        /// the desktop and null otherwise. Both branches pass a callback that logs a message about
        /// the proxy configuration.
        /// </summary>
        public ValnotixWebRequest(bool IsDeskTopApp = true) {
            if (IsDeskTopApp) {
                Settings.RefreshWebProxySettings(
                null,
                () => { },
                () => { LogWriter.writeDebugMessageToLog($"Invaild URL: Please check the configuration of the web proxy server.", "ValnotixWebRequest"); }
                );
            } else {


                Settings.RefreshWebProxySettings(
                null,
                null,
              () => { LogWriter.writeDebugMessageToLog($"Invaild URL: Please check the configuration of the web proxy server.", "ValnotixWebRequest"); }
             );
            }
        }
        /// <summary>
        /// Despite its name, this method sets the proxy rather than returning it. It copies the
        /// process-wide WebRequest.DefaultWebProxy onto the request and logs how that proxy treats
        /// the request's URI. Call it before GetRequestStream or GetResponse, because
        /// HttpWebRequest rejects a Proxy change once the request has started.
        /// </summary>
        public void GetWebProxySettings(System.Net.HttpWebRequest request) {
            var webProxy = System.Net.WebRequest.DefaultWebProxy;
            if (webProxy != null) {
                var uri = request.RequestUri;
                // GetProxy runs before the bypass test so that the proxy host and port are ready
                // for the log line in the else branch.
                var proxyUri = webProxy.GetProxy(uri);
                if (webProxy.IsBypassed(uri)) {
                    LogWriter.writeDebugMessageToLog($"Local web-proxy bypasses the uri: {uri}", "ValnotixWebRequest");

                } else {
                    LogWriter.writeDebugMessageToLog($"Web proxy is used when connecting to {uri}", "ValnotixWebRequest");
                    LogWriter.writeDebugMessageToLog($"Host: {proxyUri.Host}, port: {proxyUri.Port}", "ValnotixWebRequest");
                }
            } else {
                LogWriter.writeDebugMessageToLog($"No proxy configured locally", "ValnotixWebRequest");
            }
            // The proxy is assigned even when it is null, and a null Proxy makes HttpWebRequest
            // connect directly without any proxy.
            request.Proxy = webProxy;
        }
        #region Controller WebRequests
        /// <summary>
        /// Posts the caller's parameters to the server whose address is read from the registry, and
        /// returns the raw response body. Any failure returns an empty string, including a bad
        /// registry value or a non-success HTTP status, since GetResponse throws WebException for
        /// those.
        /// </summary>
        public string GetSoftwareUpdateLocation(Dictionary<string, string> parameters) {
            try {
                var httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://" + RegistryWorker.GetLocalMachineMagellanAddressReg().address + "/desktopapp/GetSoftwareUpdateLocation");
                GetWebProxySettings(httpWebRequest);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json; charset=utf-8";


                string result;
                // Wraps the serialized dictionary under an unquoted parameters key, so a
                // dictionary holding ver=2 yields {parameters:{"ver":"2"}}. A null dictionary
                // serializes to the word null, which gives {parameters:null}.
                string parameter = "{parameters:" + JsonConvert.SerializeObject(parameters) + "}";
                LogWriter.writeDebugMessageToLog("GetSoftwareUpdateLocation parameters: " + parameter, "ValnotixWebRequest");
                var data = Encoding.UTF8.GetBytes(parameter);
                // ContentLength is the UTF-8 byte count rather than the string length, so a
                // character such as é counts as two. It must be set before GetRequestStream is
                // called.
                httpWebRequest.ContentLength = data.Length;
                using (var requestStream = httpWebRequest.GetRequestStream()) {
                    requestStream.Write(data, 0, data.Length);
                }
                using (var streamReader = new System.IO.StreamReader(httpWebRequest.GetResponse().GetResponseStream())) {
                    result = streamReader.ReadToEnd();
                }

                LogWriter.writeDebugMessageToLog("GetSoftwareUpdateLocation result: " + result, "ValnotixWebRequest");
                return result;
            } catch (Exception e) {
                LogWriter.writemessageToLog("Error GetSoftwareUpdateLocation : " + e.Message, "ValnotixWebRequest");
                return "";
            }
        }
        #endregion

        #region Controller or Desktop Settings webrequest
        /// <summary>
        /// Fetches the site settings for CoreGlobalVari.CustomerID from CoreGlobalVari.CustomerURL
        /// with an empty POST body. If the server sends the settings as a JSON-encoded string, the
        /// code below unwraps it into the plain text it carries.
        /// </summary>
        public string GetApplicationSettings() {
            try {
                var httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://" + CoreGlobalVari.CustomerURL + "/desktopapp/GetSiteSettings?sageID=" + CoreGlobalVari.CustomerID);
                GetWebProxySettings(httpWebRequest);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json; charset=utf-8";
                httpWebRequest.ContentLength = 0;
                string result;
                using (var streamReader = new System.IO.StreamReader(httpWebRequest.GetResponse().GetResponseStream())) {
                    result = streamReader.ReadToEnd();
                    if (!String.IsNullOrWhiteSpace(result)) {
                        // A body that is the literal word null becomes an empty string, so callers
                        // see the same value as on failure. A blank body is left unchanged.
                        result = result == "null" ? "" : result;
                    }

                }
                // Trim removes every leading and trailing quote character, not just one pair, and
                // it only runs when the body starts with a quote.
                if (result.StartsWith("\"")) {
                    result = result.Trim('"');
                }

                // Unescapes the inner quotes of the encoded string. For example, the body
                // "{\"a\":1}" loses its outer quotes in the trim above and becomes {"a":1} here.
                // Other escapes, such as \\ or \n, are left as they are.
                result = result.Replace("\\\"", "\"");
                LogWriter.writeDebugMessageToLog("Getting Desktop Settings result: " + result, "ValnotixWebRequest");
                return result;
            } catch (Exception e) {
                LogWriter.writemessageToLog("Error Getting Desktop Settings: " + e.Message, "ValnotixWebRequest");
                return "";
            }
        }
        #endregion

        #region GetSageIDwithUserName
        /// <summary>
        /// Looks up an ID for a user name at the identity provider. The name is percent-escaped, so
        /// a b@c is sent as a%20b%40c. MagellanIDP is used as given, with no scheme added, so it
        /// must carry its own. The method returns the raw body, or an empty string for the literal
        /// word null or on any failure.
        /// </summary>
        public string GetSageIDwithUserName(string username) {
            try {
                var httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(CoreGlobalVari.MagellanIDP + "/api/trinidad/?id=" + Uri.EscapeDataString(username));
                GetWebProxySettings(httpWebRequest);
                httpWebRequest.Method = "GET";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";

                string result;
                using (var streamReader = new System.IO.StreamReader(httpWebRequest.GetResponse().GetResponseStream())) {
                    result = streamReader.ReadToEnd();
                    if (!String.IsNullOrWhiteSpace(result)) {
                        result = result == "null" ? "" : result;
                    }

                }

                return result;
            } catch (Exception e) {
                LogWriter.writemessageToLog("Error Getting SageID : " + e.Message, "ValnotixWebRequest");
                return "";
            }
        }
        #endregion

        #region Controller requests

        /// <summary>
        /// Fetches the user's details with the session cookies and decrypts the body through
        /// DesktopEncryption. Unlike the other methods here, it logs and then rethrows on failure,
        /// so callers must catch the exception themselves.
        /// </summary>
        public string GetUserPassword() {
            try {
                var httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://" + CoreGlobalVari.CustomerURL + "/desktopapp/GetUserDetails");
                GetWebProxySettings(httpWebRequest);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json; charset=utf-8";
                httpWebRequest.ContentLength = 0;
                // Every authenticated call builds a new container and copies in the shared session
                // cookies from CoreGlobalVari.MagellanCookies. Requests never share a container
                // with each other.
                httpWebRequest.CookieContainer = new System.Net.CookieContainer();

                foreach (System.Net.Cookie valnotixCookie in CoreGlobalVari.MagellanCookies) {
                    httpWebRequest.CookieContainer.Add(valnotixCookie);
                }
                string result;
                using (var streamReader = new System.IO.StreamReader(httpWebRequest.GetResponse().GetResponseStream())) {
                    result = streamReader.ReadToEnd();
                }
                // Strips the quotes of a JSON string around the cipher text before decryption, so
                // a body of QUJD inside quotes becomes QUJD. First() throws on an empty body,
                // which sends control to the catch. List.Remove drops the first matching element,
                // so each of these lines removes at most one quote character.
                var cipherChars = result.ToList();
                if (cipherChars.First().ToString() == "\"") { cipherChars.Remove(cipherChars.First()); }
                if (cipherChars.Last().ToString() == "\"") { cipherChars.Remove(cipherChars.Last()); }

                return DesktopEncryption.Decrypt(String.Join("", cipherChars.ToArray()));
            } catch (Exception ex) {

                LogWriter.writemessageToLog("Error Getting GetUserDetails : " + ex.Message, "ValnotixWebRequest");
                throw ex;
            }
        }
        /// <summary>
        /// Follows the same flow as GetUserPassword against a different endpoint. Here, though, a
        /// failure (including an empty body, which makes First() throw) returns an empty string
        /// instead of throwing.
        /// </summary>
        public string GetUserUPN() {
            try {
                var httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://" + CoreGlobalVari.CustomerURL + "/desktopapp/GetUserUPN");
                GetWebProxySettings(httpWebRequest);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json; charset=utf-8";
                httpWebRequest.ContentLength = 0;
                httpWebRequest.CookieContainer = new System.Net.CookieContainer();

                foreach (System.Net.Cookie valnotixCookie in CoreGlobalVari.MagellanCookies) {
                    httpWebRequest.CookieContainer.Add(valnotixCookie);
                }
                string result;
                using (var streamReader = new System.IO.StreamReader(httpWebRequest.GetResponse().GetResponseStream())) {
                    result = streamReader.ReadToEnd();
                }
                var cipherChars = result.ToList();
                if (cipherChars.First().ToString() == "\"") { cipherChars.Remove(cipherChars.First()); }
                if (cipherChars.Last().ToString() == "\"") { cipherChars.Remove(cipherChars.Last()); }
                return DesktopEncryption.Decrypt(String.Join("", cipherChars.ToArray()));
            } catch (Exception ex) {

                LogWriter.writemessageToLog("Error Getting GetUserUPN : " + ex.Message, "ValnotixWebRequest");
                return "";
            }
        }
        #endregion
        /// <summary>
        /// Returns the tile builders from the given host, or null on any failure. A body of null
        /// also deserializes to null, so a null result does not by itself mean the request failed.
        /// </summary>
        public List<TileBuildClass> requestValnotixTiles(string _address) {
            try {
                // _address is a host without a scheme, because the https prefix and the route are
                // added here.
                var httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://" + _address + "/main/GetTileBuilders");
                GetWebProxySettings(httpWebRequest);
                httpWebRequest.Method = "GET";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                httpWebRequest.CookieContainer = new System.Net.CookieContainer();

                #region credentials
                // CookieContainer.Add throws for a cookie that has no domain, and that exception
                // ends the whole request in the catch.
                foreach (System.Net.Cookie valnotixCookie in CoreGlobalVari.MagellanCookies) {
                    httpWebRequest.CookieContainer.Add(valnotixCookie);
                }
                #endregion

                string result;
                using (var streamReader = new System.IO.StreamReader(httpWebRequest.GetResponse().GetResponseStream())) {
                    result = streamReader.ReadToEnd();
                }

                return JsonConvert.DeserializeObject<List<TileBuildClass>>(result);
            } catch (Exception ex) {

                LogWriter.writemessageToLog("Error Getting ValnotixTiles : " + ex.Message, "ValnotixWebRequest");
                return null;
            }
        }

        /// <summary>
        /// Follows the same pattern as requestValnotixTiles, but for the remote application list.
        /// Both failures and a null body yield null.
        /// </summary>
        public List<RemoteApplication> requestTSApps(string _address) {
            try {
                var httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://" + _address + "/main/GetTSApps");
                GetWebProxySettings(httpWebRequest);
                httpWebRequest.Method = "GET";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                httpWebRequest.CookieContainer = new System.Net.CookieContainer();

                #region credentials
                foreach (System.Net.Cookie valnotixCookie in CoreGlobalVari.MagellanCookies) {
                    httpWebRequest.CookieContainer.Add(valnotixCookie);
                }
                #endregion

                string result;
                using (var streamReader = new System.IO.StreamReader(httpWebRequest.GetResponse().GetResponseStream())) {
                    result = streamReader.ReadToEnd();
                }

                return JsonConvert.DeserializeObject<List<RemoteApplication>>(result);
            } catch (Exception ex) {

                LogWriter.writemessageToLog("Error Getting ValnotixTiles : " + ex.Message, "ValnotixWebRequest");
                return null;
            }
        }

        /// <summary>
        /// Follows the same pattern for the file share and OneDrive assignments, returning null on
        /// failure or on a null body.
        /// </summary>
        public List<ShareContent> requestValnotixShares(string _address) {
            try {
                var httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://" + _address + "/Files/GetFileShareandOneDriveAssignments");
                GetWebProxySettings(httpWebRequest);
                httpWebRequest.Method = "GET";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                httpWebRequest.CookieContainer = new System.Net.CookieContainer();

                #region credentials
                foreach (System.Net.Cookie valnotixCookie in CoreGlobalVari.MagellanCookies) {
                    httpWebRequest.CookieContainer.Add(valnotixCookie);
                }
                #endregion

                string result;
                using (var streamReader = new System.IO.StreamReader(httpWebRequest.GetResponse().GetResponseStream())) {
                    result = streamReader.ReadToEnd();
                }

                return JsonConvert.DeserializeObject<List<ShareContent>>(result);
            } catch (Exception ex) {

                LogWriter.writemessageToLog("Error Getting ValnotixShares : " + ex.Message, "ValnotixWebRequest");
                return null;
            }
        }

        /// <summary>
        /// Returns the body exactly as received, so a JSON string keeps its quotes and nothing is
        /// decrypted, unlike GetUserUPN. Failures return null here rather than an empty string.
        /// </summary>
        public string requestValnotixUPN(string _address) {
            try {
                var httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://" + _address + "/main/GetUPN");
                GetWebProxySettings(httpWebRequest);
                httpWebRequest.Method = "GET";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                httpWebRequest.CookieContainer = new System.Net.CookieContainer();

                #region credentials
                foreach (System.Net.Cookie valnotixCookie in CoreGlobalVari.MagellanCookies) {
                    httpWebRequest.CookieContainer.Add(valnotixCookie);
                }
                #endregion

                string result;
                using (var streamReader = new System.IO.StreamReader(httpWebRequest.GetResponse().GetResponseStream())) {
                    result = streamReader.ReadToEnd();
                }
                return result;
            } catch (Exception ex) {

                LogWriter.writemessageToLog("Error Getting Valnotix UPN : " + ex.Message, "ValnotixWebRequest");
                return null;
            }
        }
        /// <summary>
        /// Posts the ID as a form field to a fixed directory service, without the session cookies,
        /// and deserializes the customer record. It returns null on failure.
        /// </summary>
        public MagellanCustomer GetCustomerCentral(string SageID) {
            try {
                var httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://directory.vendor.example/Manage/GetCustURL");
                GetWebProxySettings(httpWebRequest);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";

                // The writer must be disposed before GetResponse so that the request stream is
                // flushed and closed. No ContentLength is set; HttpWebRequest buffers the written
                // body by default and sends its length.
                using (var streamWriter = new System.IO.StreamWriter(httpWebRequest.GetRequestStream())) {
                    streamWriter.Write("SageID=" + SageID);
                }

                string result;
                using (var streamReader = new System.IO.StreamReader(httpWebRequest.GetResponse().GetResponseStream())) {
                    result = streamReader.ReadToEnd();
                }

                return JsonConvert.DeserializeObject<MagellanCustomer>(result);
            } catch (Exception ex) {

                LogWriter.writemessageToLog("Error Getting Valnotix Central : " + ex.Message, "ValnotixWebRequest");
                return null;
            }
        }

        /// <summary>
        /// Posts to the SharePoint contextinfo endpoint with the caller's FedAuth and rtFa cookies
        /// plus the session cookies. It returns the FedAuth cookie set by the response, or null
        /// when none is set or the call fails.
        /// </summary>
        public System.Net.Cookie getSharepointContextCookie(string url, System.Net.Cookie rtfaC, System.Net.Cookie fedAuth) {
            try {
                // url is joined directly to the route, so it must end with a slash: a site URL
                // ending in /sites/team/ yields /sites/team/_api/contextinfo.
                System.Net.HttpWebRequest httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url + "_api/contextinfo");
                GetWebProxySettings(httpWebRequest);


                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json;odata=verbose";
                httpWebRequest.CookieContainer = new System.Net.CookieContainer();

                #region credentials
                // Any name= prefix in the caller's cookie values is removed, and each new cookie
                // is scoped to the URL's authority with an empty path. A null fedAuth or rtfaC
                // throws here and leads to a null return through the catch.
                httpWebRequest.CookieContainer.Add(new System.Net.Cookie("FedAuth", fedAuth.Value.Replace("FedAuth=", ""), string.Empty, new Uri(url).Authority));
                httpWebRequest.CookieContainer.Add(new System.Net.Cookie("rtFa", rtfaC.Value.Replace("rtFa=", ""), string.Empty, new Uri(url).Authority));

                #endregion

                httpWebRequest.ContentLength = 0;
                httpWebRequest.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)";


                foreach (System.Net.Cookie valnotixCookie in CoreGlobalVari.MagellanCookies) {
                    httpWebRequest.CookieContainer.Add(valnotixCookie);
                }

                // Response cookies are parsed into response.Cookies only because the request has a
                // CookieContainer.
                var response = (System.Net.HttpWebResponse)httpWebRequest.GetResponse();
                using (var streamReader = new System.IO.StreamReader(response.GetResponseStream())) {
                    // The body is read and thrown away, because only the cookie in the response
                    // matters.
                    streamReader.ReadToEnd();
                }

                // The CookieCollection indexer returns null when no cookie has this name.
                return response.Cookies["FedAuth"];
            } catch (Exception ex) {

                LogWriter.writemessageToLog("Error Getting Sharepoint Context Cookie : " + ex.Message, "ValnotixWebRequest");
                return null;
            }
        }

        /// <summary>
        /// Check if the user is still authorised with Valnotix / Valnotix IDP
        /// </summary>
        /// <returns></returns>
        public async Task<bool> IsStillAuthorisedAsync() {
            //check Valnotix
            LogWriter.writeDebugMessageToLog("Checking Authorisation with Valnotix", "ValnotixWebRequest");
            // The two checks run one after the other, and the IDP check runs even when this one
            // has already failed. The method returns true only when both succeed.
            var isValnotix = await GetIsStillAuthorisedAsync("Valnotix");

            //check Valnotix IDP
            LogWriter.writeDebugMessageToLog("Checking Authorisation with Valnotix IDP", "ValnotixWebRequest");
            if (await GetIsStillAuthorisedAsync("") && isValnotix == true)
                return true;

            return false;
        }
        /// <summary>
        /// Any value other than "Valnotix" targets the IDP. No proxy is assigned here, unlike the
        /// other requests.
        /// </summary>
        private async Task<bool> GetIsStillAuthorisedAsync(string Service) {
            try {
                string postUrl = "";
                // The comparison is exact and case-sensitive, so a value such as valnotix would go
                // to the IDP.
                if (Service == "Valnotix") {
                    postUrl = $"https://{CoreGlobalVari.CustomerURL}/Main/IsStillAuthorised";
                } else {
                    postUrl = $"{CoreGlobalVari.MagellanIDP}/Home/IsStillAuthorised";
                }

                var httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(postUrl);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json; charset=utf-8";
                httpWebRequest.ContentLength = 0;
                httpWebRequest.CookieContainer = new System.Net.CookieContainer();

                foreach (System.Net.Cookie valnotixCookie in CoreGlobalVari.MagellanCookies) {
                    // Cookie is a class, so this sets Path on the very objects the enumeration
                    // yields, not on copies. Later requests that use the same shared cookies see
                    // the root path too.
                    valnotixCookie.Path = "/";
                    httpWebRequest.CookieContainer.Add(valnotixCookie);
                }

                string result;
                using (var streamReader = new System.IO.StreamReader((await httpWebRequest.GetResponseAsync()).GetResponseStream())) {
                    result = streamReader.ReadToEnd();
                }

                // Only the exact substring IsStillAuthorised:true, with no quotes or spaces,
                // counts as success. Any other body, a non-success status or any exception gives
                // false.
                if (result.Contains("IsStillAuthorised:true")) {
                    return true;
                }

                return false;
            } catch (Exception ex) {
                LogWriter.writemessageToLog("Error Checking Authorisation : " + ex.Message, "ValnotixWebRequest");
                return false;
            }
        }

        public void GetIsStillAuthorisedWebBrowser() {

        }
    }
}
