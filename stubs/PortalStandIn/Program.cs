// Stand-in for the servers ValnotixWebRequest calls, which can't be had here: the customer's portal
// (CustomerURL, HKLM CustomerAddress), its identity provider (HKLM MagellanIDP), the vendor's customer
// directory (directory.vendor.example) and the SharePoint site behind a cloud share. It serves only
// the requests the client makes. Every answer is computed from the data file read at start
// (customers, users, sessions, shares, tiles, remote apps, SharePoint sign-ins) and from the request:
// its Host header, the sageID and id in the query, the SageID form field and its cookies. Calls that
// need a session answer 401 without a session cookie the data knows.
// At start it makes a self-signed certificate (openssl) for localhost, 127.0.0.1 and the directory
// host, hands it to Mono's HttpListener for each port and trusts it for this HOME (cert-sync --user),
// so a client run under the same HOME reaches it over HTTPS (TLS 1.2).
// Usage: mono PortalStandIn.exe [data.json] [port ...]   (default: portal-data.json beside it, port 443)
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PortalStandIn
{
    public static class Program
    {
        private static JObject s_data;

        // The calls that need a session, by method and lower-case path, each given the session's user.
        private static readonly Dictionary<string, Func<JObject, string>> s_sessionCalls = new Dictionary<string, Func<JObject, string>>
        {
            { "POST /desktopapp/getuserdetails", user => JsonConvert.SerializeObject(Encrypt((string)user["Password"])) },
            { "POST /desktopapp/getuserupn", user => JsonConvert.SerializeObject(Encrypt((string)user["UPN"])) },
            { "GET /main/getupn", user => (string)user["UPN"] },
            { "GET /main/gettilebuilders", Tiles },
            { "GET /main/gettsapps", RemoteApps },
            { "GET /files/getfileshareandonedriveassignments", Shares },
        };

        public static int Main(string[] args)
        {
            string dataFile = args.FirstOrDefault(a => !a.All(char.IsDigit)) ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal-data.json");
            int[] ports = args.Where(a => a.All(char.IsDigit)).Select(int.Parse).DefaultIfEmpty(443).ToArray();
            s_data = JObject.Parse(File.ReadAllText(dataFile));
            MakeCertificate(ports);

            HttpListener listener = new HttpListener();
            foreach (int port in ports)
            {
                listener.Prefixes.Add("https://*:" + port + "/");
            }
            listener.Start();
            Console.WriteLine("Portal stand-in listening on port " + string.Join(", ", ports) + " with " + dataFile);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Task.Run(() => Answer(context));
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            Tuple<int, string> answer;
            try
            {
                answer = Route(request, context.Response);
            }
            catch (Exception ex)
            {
                answer = Tuple.Create(500, ex.Message);
            }
            byte[] body = Encoding.UTF8.GetBytes(answer.Item2);
            context.Response.StatusCode = answer.Item1;
            context.Response.ContentType = "[{\"".IndexOf(answer.Item2.FirstOrDefault()) >= 0 ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + answer.Item1);
        }

        private static Tuple<int, string> Route(HttpListenerRequest request, HttpListenerResponse response)
        {
            string call = request.HttpMethod + " " + request.Url.AbsolutePath.ToLowerInvariant();
            JObject user = SessionUser(request);
            JObject customer;
            switch (call)
            {
                case "POST /desktopapp/getsoftwareupdatelocation":
                    // The only thing that names the customer here is the address the client was given.
                    customer = Find("customers", "CustomerURL", request.UserHostName);
                    if (customer == null)
                    {
                        return Tuple.Create(404, "");
                    }
                    JToken parameters = JObject.Parse(ReadBody(request))["parameters"];
                    return Ok(customer["UpdateRoot"] + "/" + parameters["Brand"] + "/" + ((string)parameters["x64"] == "true" ? "x64" : "x86") + "/");
                case "POST /desktopapp/getsitesettings":
                    // A JSON string that holds the settings' JSON.
                    customer = Find("customers", "SageID", request.QueryString["sageID"]);
                    return Ok(customer == null ? "null" : JsonConvert.SerializeObject(customer["Settings"].ToString(Formatting.None)));
                case "GET /api/trinidad/":
                    JObject named = Find("users", "UserName", request.QueryString["id"]);
                    return Ok(named == null ? "null" : (string)named["SageID"]);
                case "POST /manage/getcusturl":
                    customer = Find("customers", "SageID", FormValue(ReadBody(request), "SageID"));
                    if (customer == null)
                    {
                        return Ok("null");
                    }
                    // The directory's answer is a MagellanCustomer: the record less the portal's own settings.
                    customer = (JObject)customer.DeepClone();
                    customer.Remove("Settings");
                    customer.Remove("UpdateRoot");
                    return Ok(customer.ToString(Formatting.None));
                case "POST /main/isstillauthorised":
                case "POST /home/isstillauthorised":
                    return Ok("{IsStillAuthorised:" + (user != null ? "true" : "false") + "}");
            }
            if (call.StartsWith("POST ") && call.EndsWith("/_api/contextinfo"))
            {
                return ContextInfo(request, response);
            }
            if (!s_sessionCalls.ContainsKey(call))
            {
                return Tuple.Create(404, "");
            }
            return user == null ? Tuple.Create(401, "") : Ok(s_sessionCalls[call](user));
        }

        /// <summary>
        /// SharePoint's context call: good FedAuth and rtFa cookies for the site (a sign-in the data
        /// knows) get a renewed FedAuth cookie, anything else 403.
        /// </summary>
        private static Tuple<int, string> ContextInfo(HttpListenerRequest request, HttpListenerResponse response)
        {
            string site = request.Url.AbsolutePath.Substring(0, request.Url.AbsolutePath.Length - "_api/contextinfo".Length);
            string fedAuth = request.Cookies["FedAuth"]?.Value;
            string rtFa = request.Cookies["rtFa"]?.Value;
            JObject signIn = s_data["sharePoint"].OfType<JObject>().FirstOrDefault(s => string.Equals((string)s["Site"], site, StringComparison.OrdinalIgnoreCase) && (string)s["FedAuth"] == fedAuth && (string)s["RtFa"] == rtFa);
            if (signIn == null)
            {
                return Tuple.Create(403, "");
            }
            string renewed;
            using (SHA256 sha = SHA256.Create())
            {
                renewed = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(signIn["UserName"] + site + fedAuth + rtFa + DateTime.UtcNow.Ticks))).Replace("-", "");
            }
            response.AppendHeader("Set-Cookie", "FedAuth=" + renewed + "; path=/; secure; HttpOnly");
            JObject info = new JObject { ["FormDigestValue"] = renewed.Substring(0, 32) + "," + DateTime.UtcNow.ToString("R"), ["WebFullUrl"] = "https://" + request.UserHostName + site.TrimEnd('/') };
            return Ok(new JObject { ["d"] = new JObject { ["GetContextWebInformation"] = info } }.ToString(Formatting.None));
        }

        /// <summary>
        /// The user's tiles in the user's order, as TileBuildClass: the index is the place in that
        /// order, the unique id names the customer and the tile.
        /// </summary>
        private static string Tiles(JObject user)
        {
            return JsonConvert.SerializeObject(Assigned(user, "Tiles", "tiles").Select((tile, index) =>
            {
                tile["uniqueId"] = user["SageID"] + "-tile-" + tile["ID"];
                tile["index"] = index.ToString();
                tile.Remove("ID");
                return tile;
            }));
        }

        /// <summary>
        /// The user's remote apps, as RemoteApplication, with the RDP file that opens each on its server.
        /// </summary>
        private static string RemoteApps(JObject user)
        {
            return JsonConvert.SerializeObject(Assigned(user, "Apps", "remoteApps").Select(app =>
            {
                app["VPath"] = "||" + app["Alias"];
                app["RDPFileContents"] = "full address:s:" + app["ServerAddress"] + "\r\nremoteapplicationmode:i:1\r\nremoteapplicationprogram:s:||" + app["Alias"] + "\r\nremoteapplicationname:s:" + app["Name"] + "\r\n";
                return app;
            }));
        }

        /// <summary>
        /// The user's shares, as ShareContent, each path as the desktop app decodes it: Base64 of its
        /// UTF-16 bytes.
        /// </summary>
        private static string Shares(JObject user)
        {
            return JsonConvert.SerializeObject(Assigned(user, "Shares", "shares").Select(share =>
            {
                share["Path"] = Convert.ToBase64String(Encoding.Unicode.GetBytes((string)share["Path"]));
                return share;
            }));
        }

        /// <summary>
        /// Copies of the records of a list whose IDs the user's member names, in the user's order.
        /// </summary>
        private static IEnumerable<JObject> Assigned(JObject user, string member, string list)
        {
            return user[member].Select(id => s_data[list].OfType<JObject>().FirstOrDefault(r => JToken.DeepEquals(r["ID"], id))).Where(r => r != null).Select(r => (JObject)r.DeepClone());
        }

        private static JObject Find(string list, string member, string value)
        {
            return s_data[list].OfType<JObject>().FirstOrDefault(r => string.Equals((string)r[member], value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The user of the first cookie in the request that is a session the data knows, else null.
        /// </summary>
        private static JObject SessionUser(HttpListenerRequest request)
        {
            foreach (Cookie cookie in request.Cookies)
            {
                JObject session = s_data["sessions"].OfType<JObject>().FirstOrDefault(s => (string)s["Cookie"] == cookie.Name && (string)s["Value"] == cookie.Value);
                if (session != null)
                {
                    return Find("users", "UserName", (string)session["UserName"]);
                }
            }
            return null;
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static string FormValue(string body, string name)
        {
            return body.Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2 && p[0] == name).Select(p => Uri.UnescapeDataString(p[1].Replace('+', ' '))).FirstOrDefault();
        }

        private static Tuple<int, string> Ok(string body)
        {
            return Tuple.Create(200, body);
        }

        /// <summary>
        /// The scheme DesktopEncryption decrypts: AES (Rijndael, 128-bit blocks) in CBC mode with
        /// PKCS7 padding, a 256-bit key from PasswordDeriveBytes (SHA256, 1000 iterations) over the
        /// shared pass phrase and salt, the shared IV, and the cipher text in Base64.
        /// </summary>
        private static string Encrypt(string text)
        {
            byte[] key = new PasswordDeriveBytes("<PASS_PHRASE>", Encoding.ASCII.GetBytes("<SALT>"), "SHA256", 1000).GetBytes(32);
            using (RijndaelManaged rijndael = new RijndaelManaged { Mode = CipherMode.CBC })
            using (ICryptoTransform encryptor = rijndael.CreateEncryptor(key, Encoding.ASCII.GetBytes("IV_PLACEHOLDER16")))
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        /// <summary>
        /// A new self-signed certificate and key, as Mono's HttpListener takes them for each port (DER
        /// certificate and PVK key under ~/.config/.mono/httplistener), trusted for this HOME.
        /// </summary>
        private static void MakeCertificate(int[] ports)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
            Directory.CreateDirectory(folder);
            string cert = Path.Combine(folder, "portal-stand-in.pem");
            string key = Path.Combine(folder, "portal-stand-in.key");
            // A subject of its own each time: Mono finds the issuer in the trust store by subject, and
            // the certificates of earlier starts stay there.
            string pvk = Path.Combine(folder, "portal-stand-in.pvk");
            // Mono hands the PVK key to its TLS library with each part at its fixed length, and one
            // that then starts with a zero byte is not valid DER: the server closes every connection.
            // So a new key until no part does; the parts are little-endian, after 44 bytes of headers.
            int[] partEnds = { 256, 384, 512, 640, 768, 896, 1152 };
            byte[] written;
            do
            {
                Run("openssl", "req -x509 -newkey rsa:2048 -sha256 -days 3650 -nodes -keyout \"" + key + "\" -out \"" + cert + "\" -subj \"/CN=localhost/OU=Portal stand-in " + DateTime.UtcNow.Ticks + "\" -addext subjectAltName=DNS:localhost,DNS:directory.vendor.example,DNS:127.0.0.1,IP:127.0.0.1");
                Run("openssl", "rsa -in \"" + key + "\" -outform PVK -pvk-none -out \"" + pvk + "\"");
                written = File.ReadAllBytes(pvk);
            }
            while (partEnds.Any(end => written[44 + end - 1] == 0));
            foreach (int port in ports)
            {
                Run("openssl", "x509 -in \"" + cert + "\" -outform DER -out \"" + Path.Combine(folder, port + ".cer") + "\"");
                File.Copy(pvk, Path.Combine(folder, port + ".pvk"), true);
            }
            Run("cert-sync", "--user \"" + cert + "\"");
        }

        private static void Run(string file, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                Task<string> errors = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(file + " " + arguments + " failed: " + errors.Result);
                }
            }
        }
    }
}
