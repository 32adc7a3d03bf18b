/*
 * Writes the proxy settings from the command line through one ProxyCfg, then reads them back with
 * fresh ProxyCfg objects, once as a WebProxy and once into a ProxyForm. It prints both, so the
 * output shows whether each setting, the password included, survived the round trip. The form then
 * runs until it is closed, by the user or by the optional timer.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using ElviTix;

namespace ElviTixExample
{
    /// <summary>
    /// Saves the proxy settings given on the command line, reads them back as a web proxy, prints
    /// it, then shows the settings form filled from the registry.
    /// usage: ElviTixExample server port bypass-list user password [domain] [--close-after seconds]
    /// "&lt;local&gt;" in the bypass list bypasses the proxy for local addresses.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: ElviTixExample server port bypass-list user password [domain] [--close-after seconds]");
                return 2;
            }
            // "<local>" turns on the local bypass and is cut from the list, and Trim drops the
            // separators left at either end: "<local>;*.corp" gives true and "*.corp". A sixth
            // argument starting with "--" is an option, not a domain.
            ProxyCfg saved = new ProxyCfg
            {
                ProxyEnabled = true,
                ProxyServer = args[0],
                ProxyServerPort = int.Parse(args[1]),
                ProxyByPassEnabled = args[2].Contains("<local>"),
                ProxyByPassAddress = args[2].Replace("<local>", "").Trim(';'),
                ProxyUsername = args[3],
                ProxyPassword = args[4],
                ProxyDomain = args.Length > 5 && !args[5].StartsWith("--") ? args[5] : "",
            };
            saved.SaveProxySettings(false);

            // A new ProxyCfg reads what was saved, not the object above. The cast throws if
            // GetProxyConfig returns anything but a WebProxy.
            WebProxy proxy = (WebProxy)new ProxyCfg().GetProxyConfig();
            NetworkCredential credential = (NetworkCredential)proxy.Credentials;
            Console.WriteLine("Server: " + proxy.Address.Host);
            Console.WriteLine("Port: " + proxy.Address.Port);
            Console.WriteLine("Bypass local: " + proxy.BypassProxyOnLocal);
            Console.WriteLine("Bypass list: " + string.Join(";", proxy.BypassList));
            Console.WriteLine("User: " + (credential.Domain == "" ? "" : credential.Domain + "\\") + credential.UserName);
            Console.WriteLine("Password decrypted: " + (credential.Password == args[4]));

            ProxyForm form = new ProxyForm();
            new ProxyCfg().GetProxySettings(form);
            Console.WriteLine("Form: proxy " + form.chkNoProxy.Checked + ", " + form.txtProxyAddr.Text + ":" + form.txtProxyPort.Text
                + ", bypass local " + form.chkBypass.Checked + ", bypass " + form.txtBypass.Text + ", user " + form.txtUser.Text
                + ", domain " + form.txtDomain.Text + ", password " + (form.txtPassword.Text == args[4] ? "decrypted" : "not decrypted"));
            int closeAt = Array.IndexOf(args, "--close-after");
            if (closeAt >= 0 && closeAt + 1 < args.Length)
            {
                // This Timer is the Windows Forms one, so Tick runs on the UI thread while
                // Application.Run pumps messages. The seconds are turned into milliseconds: 5
                // becomes 5000.
                Timer timer = new Timer { Interval = int.Parse(args[closeAt + 1]) * 1000 };
                timer.Tick += (sender, e) => form.Close();
                timer.Start();
            }
            Application.Run(form);
            return 0;
        }
    }
}
