/*
 * Drives ValnotixWebRequest's portal, identity provider, directory and cookie calls over HTTPS
 * against PortalStandIn.exe, which the class fixture starts once for the whole class and kills at
 * the end. Each test's constructor resets the static CoreGlobalVari settings to alice's working
 * sign-in. A test then spoils one setting to reach a fallback: an unknown customer ID, a wrong
 * session, or the unreachable localhost:1. Depending on the method, a failed call shows as an
 * empty string, null, false or a thrown WebException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using DorriLor.Core.Library.Classes;
using Xunit;

namespace DorriLor.Tests
{
    /// <summary>
    /// The portal requests against the portal stand-in over HTTPS, with the stand-in's own data
    /// (portal-data.json): alice of customer HARB01, whose portal and identity provider are at
    /// localhost, has the session cookie FedAuth=5e551a-a11ce. localhost:1 is a server that is down.
    /// </summary>
    public class PortalTests : IClassFixture<PortalStandInFixture>
    {
        /// <summary>
        /// alice's FedAuth session value as the server holds it; SignIn(Alice) is the signed-in
        /// state every test starts from.
        /// </summary>
        private const string Alice = "5e551a-a11ce";
        /// <summary>
        /// Port 1 has nothing listening, so requests there fail to connect and reach the methods'
        /// catch paths.
        /// </summary>
        private const string Down = "localhost:1";

        public PortalTests()
        {
            // Straight to the stand-in, whatever proxy other tests left behind.
            WebRequest.DefaultWebProxy = null;
            // CoreGlobalVari is static and xUnit builds a new instance per test, so this
            // constructor restores every setting a previous test changed.
            CoreGlobalVari.CustomerURL = "localhost";
            CoreGlobalVari.CustomerID = "HARB01";
            CoreGlobalVari.MagellanIDP = "https://localhost";
            SignIn(Alice);
        }

        private static void SignIn(string session)
        {
            // Replaces the whole cookie list, so only the given FedAuth value is sent to
            // localhost.
            CoreGlobalVari.MagellanCookies = new List<Cookie> { new Cookie("FedAuth", session, "/", "localhost") };
        }

        [Theory]
        [InlineData("localhost", "https://localhost/updates/RalviDex/x64/")]
        [InlineData(Down, "")]
        public void GetSoftwareUpdateLocation_AsksTheCustomerAtTheStoredAddress(string address, string expected)
        {
            ValnotixWebRequest portal = new ValnotixWebRequest(true);
            // GetSoftwareUpdateLocation asks the address stored in the machine registry, so this
            // write picks the server. With localhost:1 the request fails and an empty string comes
            // back.
            RegistryWorker.SetLocalMachineMagellanAddressReg("HARB01", address, true, "Harbour Academy");

            string location = portal.GetSoftwareUpdateLocation(new Dictionary<string, string> { { "x64", "true" }, { "Brand", "RalviDex" } });

            Assert.Equal(expected, location);
        }

        [Theory]
        [InlineData("localhost", "HARB01", "{\"displaySplashScreen\":true,\"displayExitButton\":false,\"autoStart\":\"Yes\"}")]
        [InlineData("localhost", "NOPE", "")]
        [InlineData(Down, "HARB01", "")]
        public void GetApplicationSettings_UnwrapsTheCustomersSettings(string customerUrl, string sageId, string expected)
        {
            CoreGlobalVari.CustomerURL = customerUrl;
            CoreGlobalVari.CustomerID = sageId;

            // An unknown ID and a server that is down both give an empty string rather than an
            // exception.
            Assert.Equal(expected, new ValnotixWebRequest(true).GetApplicationSettings());
        }

        [Theory]
        [InlineData("https://localhost", "alice", "HARB01")]
        [InlineData("https://localhost", "nobody", "")]
        [InlineData("https://" + Down, "alice", "")]
        public void GetSageIDwithUserName_AsksTheIdp(string idp, string user, string expected)
        {
            CoreGlobalVari.MagellanIDP = idp;

            Assert.Equal(expected, new ValnotixWebRequest(true).GetSageIDwithUserName(user));
        }

        [Theory]
        [InlineData("HARB01", "Harbour Academy", "localhost")]
        [InlineData("NOPE", null, null)]
        public void GetCustomerCentral_FindsTheCustomerInTheDirectory(string sageId, string name, string url)
        {
            MagellanCustomer customer = new ValnotixWebRequest(true).GetCustomerCentral(sageId);

            // For an unknown ID the customer is null, so both ?. reads give null, which matches
            // the null InlineData.
            Assert.Equal(name, customer?.CustomerName);
            Assert.Equal(url, customer?.CustomerURL);
        }

        [Fact]
        public void SessionCalls_AnswerForTheSessionsUser()
        {
            ValnotixWebRequest portal = new ValnotixWebRequest(true);

            Assert.Equal("Anchor-73!", portal.GetUserPassword());
            Assert.Equal("alice@harbour.example", portal.GetUserUPN());
            Assert.Equal("alice@harbour.example", portal.requestValnotixUPN("localhost"));
            Assert.Equal(new[] { "0 Mail https://mail.harbour.example", "1 Timetable https://localhost/timetable" }, portal.requestValnotixTiles("localhost").Select(t => t.index + " " + t.appTitle + " " + t.appUrl));
            Assert.Equal("Sage Accounts on rds01.harbour.example", portal.requestTSApps("localhost").Select(a => a.Name + " on " + a.ServerAddress).Single());
            // Share paths come back as Base64 of UTF-16 text, hence Encoding.Unicode before the
            // compare.
            Assert.Equal(new[] { @"\\fs01.harbour.example\staff", "https://127.0.0.1/sites/docs/#h%/Shared Documents/d$" }, portal.requestValnotixShares("localhost").Select(s => Encoding.Unicode.GetString(Convert.FromBase64String(s.Path))));
        }

        /// <summary>
        /// Without a session the portal answers 401 (a portal that is down ends in the same catch).
        /// Each call gives its own fallback, and GetUserPassword throws.
        /// </summary>
        [Fact]
        public void SessionCalls_FallBackWithoutSessionOrServer()
        {
            SignIn("not-a-session");
            ValnotixWebRequest portal = new ValnotixWebRequest(true);

            // Of these calls only GetUserPassword lets the WebException out. GetUserUPN turns it
            // into an empty string and the request calls into null.
            Assert.Throws<WebException>(() => portal.GetUserPassword());
            Assert.Equal("", portal.GetUserUPN());
            Assert.Null(portal.requestValnotixUPN("localhost"));
            Assert.Null(portal.requestValnotixTiles("localhost"));
            Assert.Null(portal.requestTSApps("localhost"));
            Assert.Null(portal.requestValnotixShares("localhost"));
        }

        [Theory]
        [InlineData("localhost", "https://localhost", Alice, true)]
        [InlineData("localhost", "https://localhost", "not-a-session", false)]
        [InlineData(Down, "https://localhost", Alice, false)]
        [InlineData("localhost", "https://" + Down, Alice, false)]
        public async Task IsStillAuthorisedAsync_NeedsTheSessionAtPortalAndIdp(string customerUrl, string idp, string session, bool expected)
        {
            CoreGlobalVari.CustomerURL = customerUrl;
            CoreGlobalVari.MagellanIDP = idp;
            SignIn(session);

            // The result is true only when both the portal and the identity provider accept the
            // session; a wrong session or either host down gives false.
            Assert.Equal(expected, await new ValnotixWebRequest(true).IsStillAuthorisedAsync());
        }

        [Theory]
        [InlineData("https://127.0.0.1/sites/docs/", "77u-fa-a11ce", "rt-a11ce", true)]
        [InlineData("https://127.0.0.1/sites/docs/", "FedAuth=77u-fa-a11ce", "rtFa=rt-a11ce", true)]
        [InlineData("https://" + Down + "/sites/docs/", "77u-fa-a11ce", "rt-a11ce", false)]
        [InlineData("https://127.0.0.1/sites/docs/", null, "rt-a11ce", false)]
        public void GetSharepointContextCookie_RenewsFedAuthForAGoodSignIn(string site, string fedAuth, string rtFa, bool renewed)
        {
            // A null fedAuth row passes null instead of a cookie, which must give no renewed
            // cookie.
            Cookie cookie = new ValnotixWebRequest(true).getSharepointContextCookie(site, new Cookie("rtFa", rtFa), fedAuth == null ? null : new Cookie("FedAuth", fedAuth));

            Assert.Equal(renewed, cookie != null);
            // A renewed cookie must carry a new value. When the cookie is null, cookie?.Value is
            // null and also differs, so this line holds on the failure rows too.
            Assert.NotEqual("77u-fa-a11ce", cookie?.Value);
        }
    }

    /// <summary>
    /// Runs the portal stand-in beside the tests on port 443 (the directory host that
    /// GetCustomerCentral fixes has no port; .ci/run points it at 127.0.0.1) under this process's
    /// HOME, where it trusts its certificate for Mono before it says it listens.
    /// </summary>
    public sealed class PortalStandInFixture : IDisposable
    {
        private readonly Process m_standIn;

        public PortalStandInFixture()
        {
            // UseShellExecute must be false for RedirectStandardOutput to work; the first output
            // line is the readiness signal.
            m_standIn = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PortalStandIn.exe")) { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until the server prints a line or closes its output; null means it
            // ended without starting.
            string started = m_standIn.StandardOutput.ReadLine();
            if (started == null || !started.StartsWith("Portal stand-in listening"))
            {
                throw new InvalidOperationException("The portal stand-in did not start: " + started);
            }
            // Keeps draining stdout in the background so the server never blocks on a full pipe
            // buffer.
            Task.Run(() => m_standIn.StandardOutput.ReadToEnd());
        }

        public void Dispose()
        {
            // Waiting for the exit makes the listener on port 443 end before the next fixture
            // starts one.
            m_standIn.Kill();
            m_standIn.WaitForExit();
        }
    }
}
