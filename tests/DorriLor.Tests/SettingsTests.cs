/*
 * Tests the registry-backed Settings store and the web proxy it installs, plus DesktopEncryption.
 * Settings keeps static registry handles, so the constructor and Dispose both clear them, and
 * Dispose also puts back the process-wide default proxy and turns off the manual proxy flag.
 * Without that reset, these changes would carry over into later tests.
 */
using System;
using System.Net;
using System.Reflection;
using DorriLor.Core.Library;
using DorriLor.Core.Library.Classes;
using Xunit;

namespace DorriLor.Tests
{
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// Captured before any test runs, because RefreshWebProxySettings replaces the process-wide
        /// default.
        /// </summary>
        private readonly IWebProxy m_defaultProxy = WebRequest.DefaultWebProxy;

        public SettingsTests()
        {
            NewHandles();
        }

        public void Dispose()
        {
            NewHandles();
            // The flag is stored in the registry, so later tests would otherwise start with it on.
            Settings.UseManualWebProxy = false;
            WebRequest.DefaultWebProxy = m_defaultProxy;
        }

        /// <summary>
        /// Mono shares one handle per registry key, and closing any RegistryKey of the client key
        /// (as RegistryWorker and other tests do) leaves the handles Settings keeps unusable, so
        /// each test starts Settings on new ones.
        /// </summary>
        private static void NewHandles()
        {
            foreach (string field in new[] { "m_readerKey", "m_writerKey" })
            {
                // The fields are static, so null is the target; a renamed field would make
                // GetField return null and fail here.
                typeof(Settings).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
        }

        [Fact]
        public void Settings_KeepTypedAndSecureValuesInTheMachineKey()
        {
            Settings.WebProxyHost = "proxy.example";
            Settings.WebProxyPort = 3128;
            Settings.UseManualWebProxy = true;
            Settings.WebProxyPassword = "s3cret";
            // Storing null must read back as null, not as an empty string.
            Settings.DefaultAutoUpdateLocation = null;

            Assert.Equal("proxy.example", Settings.WebProxyHost);
            Assert.Equal(3128, Settings.WebProxyPort);
            Assert.True(Settings.UseManualWebProxy);
            Assert.Equal("s3cret", Settings.WebProxyPassword);
            Assert.Null(Settings.DefaultAutoUpdateLocation);
            // An absent name yields the given fallback.
            Assert.Equal(12, Settings.GetInt("missing", 12));
            // The raw registry value must not be the plain password.
            Assert.NotEqual("s3cret", TestRegistry.GetValue(Microsoft.Win32.Registry.LocalMachine, TestRegistry.ClientKey, "webProxyPassword"));
        }

        [Fact]
        public void RefreshWebProxySettings_SetsTheManualProxyAsTheDotNetDefault()
        {
            // Turns off taking the proxy from IE, so the manual values below decide the outcome.
            Settings.SetBool("WebProxy.SetViaIE", false);
            Settings.UseManualWebProxy = true;
            Settings.WebProxyHost = "proxy.example";
            Settings.WebProxyPort = 3128;
            Settings.WebProxyUsername = "alice";
            Settings.WebProxyPassword = "s3cret";

            // The proxy and error callbacks are null here, so the assertions rest on
            // DefaultWebProxy alone.
            Settings.RefreshWebProxySettings(null, () => { }, null);

            WebProxy proxy = (WebProxy)WebRequest.DefaultWebProxy;
            Assert.Equal(new Uri("http://proxy.example:3128"), proxy.Address);
            Assert.Equal("s3cret", ((NetworkCredential)proxy.Credentials).Password);
        }

        /// <summary>
        /// With the manual proxy off, only the no-proxy callback runs; a host containing a space
        /// makes the error callback run, followed by the no-proxy one.
        /// </summary>
        [Theory]
        [InlineData(false, "proxy.example", "none")]
        [InlineData(true, "bad host", "error,none")]
        public void RefreshWebProxySettings_ChoosesProxyNoProxyOrError(bool manual, string host, string expected)
        {
            Settings.UseManualWebProxy = manual;
            Settings.WebProxyHost = host;
            Settings.WebProxyPort = 8080;
            Settings.WebProxyUsername = "bob";
            string seen = "";

            // The no-proxy callback adds a comma only after earlier output, so "error,none" also
            // checks that the error callback ran first.
            Settings.RefreshWebProxySettings((uri, user, password) => seen += uri + "|" + user, () => seen += (seen == "" ? "" : ",") + "none", () => seen += "error");

            Assert.Equal(expected, seen);
        }

        [Fact]
        public void DesktopEncryption_RoundTripsThePortalStrings()
        {
            // The check mark confirms that non-ASCII text survives the round trip.
            string cipher = DesktopEncryption.Encrypt("alice@customer.example ✓");

            Assert.NotEqual("alice@customer.example ✓", cipher);
            Assert.Equal("alice@customer.example ✓", DesktopEncryption.Decrypt(cipher));
            // Encrypting the same text twice must give the same ciphertext.
            Assert.Equal(cipher, DesktopEncryption.Encrypt("alice@customer.example ✓"));
        }
    }
}
