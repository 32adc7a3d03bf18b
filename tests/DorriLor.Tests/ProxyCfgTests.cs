/*
 * Tests ProxyCfg's round trip through the HKLM proxy key. SaveProxySettings writes the settings
 * with the password encrypted by ClsEncryption under PasswordKey, GetProxyConfig reads them back
 * into a WebProxy, and GetProxySettings fills ProxyForm's controls. The constructor deletes the
 * key, so each test starts with no stored values. Most tests save one sample first, then overwrite
 * a single raw value through TestRegistry to reach a parsing branch. The last test checks
 * ClsEncryption on its own.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using ElviTix;
using ElviTixExample;
using Microsoft.Win32;
using Xunit;
using ZENMEZOEncryption;

namespace DorriLor.Tests
{
    public class ProxyCfgTests
    {
        private const string Key = @"SOFTWARE\Citrix\GenericHDX";
        private const string PasswordKey = "PASSWORD_ENCRYPTION_KEY_PLACEHOLDER";

        public ProxyCfgTests()
        {
            // xUnit builds a new instance per test, so every test sees the key absent and nothing
            // leaks between them.
            TestRegistry.DeleteKey(Registry.LocalMachine, Key);
        }

        private static ProxyCfg SaveSample(string bypass = "intranet;10.1.2.3", bool local = true)
        {
            ProxyCfg cfg = new ProxyCfg
            {
                ProxyEnabled = true,
                ProxyServer = "proxy.example",
                ProxyServerPort = 3128,
                ProxyByPassEnabled = local,
                ProxyByPassAddress = bypass,
                ProxyUsername = "alice",
                ProxyPassword = "s3cret",
                ProxyDomain = "CORP",
            };
            // false means ProxyPassword is plain text and is encrypted on save; true stores it as
            // given, as the password test shows.
            cfg.SaveProxySettings(false);
            return cfg;
        }

        [Fact]
        public void SaveProxySettings_StoresTheSettingsWithThePasswordEncrypted()
        {
            ProxyCfg cfg = SaveSample();

            Assert.Equal(1, TestRegistry.GetValue(Registry.LocalMachine, Key, "ProxyEnabled"));
            Assert.Equal("proxy.example:3128", TestRegistry.GetValue(Registry.LocalMachine, Key, "ProxyServer"));
            // Saving appends ;<local> when ProxyByPassEnabled is set; reading takes it off again
            // and sets BypassProxyOnLocal instead.
            Assert.Equal("intranet;10.1.2.3;<local>", TestRegistry.GetValue(Registry.LocalMachine, Key, "ProxyByPassAddress"));
            string stored = (string)TestRegistry.GetValue(Registry.LocalMachine, Key, "ProxyPassword");
            Assert.NotEqual("s3cret", stored);
            // Saving also replaces the object's ProxyPassword with the stored ciphertext.
            Assert.Equal(stored, cfg.ProxyPassword);
            Assert.Equal("s3cret", new ClsEncryption().DecryptStringValue(stored, PasswordKey));
        }

        [Fact]
        public void GetProxyConfig_ReturnsTheWebProxyWithTheDecryptedPassword()
        {
            SaveSample();

            WebProxy proxy = (WebProxy)new ProxyCfg().GetProxyConfig();

            Assert.Equal(new Uri("http://proxy.example:3128"), proxy.Address);
            Assert.True(proxy.BypassProxyOnLocal);
            Assert.Equal(new[] { "intranet", "10.1.2.3" }, proxy.BypassList);
            NetworkCredential credential = (NetworkCredential)proxy.Credentials;
            Assert.Equal(new[] { "alice", "s3cret", "CORP" }, new[] { credential.UserName, credential.Password, credential.Domain });
        }

        [Fact]
        public void GetProxySettings_FillsTheExampleForm()
        {
            SaveSample();
            using (ProxyForm form = new ProxyForm())
            {
                new ProxyCfg().GetProxySettings(form);

                Assert.True(form.chkNoProxy.Checked);
                Assert.True(form.chkBypass.Checked);
                // The form gets the bypass text with <local> removed but its semicolon kept, and
                // the password decrypted.
                Assert.Equal(new[] { "proxy.example", "3128", "intranet;10.1.2.3;", "alice", "s3cret", "CORP" },
                    new[] { form.txtProxyAddr.Text, form.txtProxyPort.Text, form.txtBypass.Text, form.txtUser.Text, form.txtPassword.Text, form.txtDomain.Text });
            }
        }

        /// <summary>
        /// Rows: a trailing &lt;local&gt; sets the local flag and is cut off. &lt;local&gt; alone
        /// leaves an empty list and keeps the object's own ProxyByPassAddress. Empty entries in ;a;
        /// are dropped. Otherwise ProxyByPassAddress is rewritten as the remaining entries joined
        /// by semicolons.
        /// </summary>
        [Theory]
        [InlineData("a;b;<local>", true, new[] { "a", "b" }, "a;b")]
        [InlineData("<local>", true, new string[0], "kept")]
        [InlineData(";a;", false, new[] { "a" }, "a")]
        public void GetProxyConfig_TakesLocalOutOfTheBypassList(string stored, bool local, string[] list, string address)
        {
            SaveSample();
            TestRegistry.SetValues(Registry.LocalMachine, Key, "ProxyByPassAddress", stored);
            ProxyCfg cfg = new ProxyCfg { ProxyByPassAddress = "kept" };

            WebProxy proxy = (WebProxy)cfg.GetProxyConfig();

            Assert.Equal(local, proxy.BypassProxyOnLocal);
            Assert.Equal(list, proxy.BypassList);
            Assert.Equal(address, cfg.ProxyByPassAddress);
        }

        /// <summary>
        /// A server value with no number leaves ProxyServerPort at 0. With several colons, the host
        /// comes from the first part and the port from the second, here 8080.
        /// </summary>
        [Theory]
        [InlineData("proxy.example", 0)]
        [InlineData("proxy.example:8080:1", 8080)]
        public void GetProxyConfig_KeepsPortZeroWhenTheServerValueHasNoNumber(string stored, int port)
        {
            SaveSample();
            TestRegistry.SetValues(Registry.LocalMachine, Key, "ProxyServer", stored);
            ProxyCfg cfg = new ProxyCfg();

            WebProxy proxy = (WebProxy)cfg.GetProxyConfig();

            Assert.Equal("proxy.example", proxy.Address.Host);
            Assert.Equal(port, cfg.ProxyServerPort);
        }

        [Fact]
        public void PasswordBranches_PlainWhenAskedUnreadableCiphertextIgnoredBlankSavedEmpty()
        {
            SaveSample();
            TestRegistry.SetValues(Registry.LocalMachine, Key, "ProxyPassword", "plain");

            // With decryption off, the stored text is the password. With it on, text that doesn't
            // decrypt gives an empty password instead of an exception.
            Assert.Equal("plain", ((NetworkCredential)new ProxyCfg().GetProxyConfig(false).Credentials).Password);
            Assert.Equal("", ((NetworkCredential)new ProxyCfg().GetProxyConfig().Credentials).Password);

            ProxyCfg stored = new ProxyCfg { ProxyServer = "p", ProxyPassword = "already-encrypted" };
            stored.SaveProxySettings(true);
            Assert.Equal("already-encrypted", TestRegistry.GetValue(Registry.LocalMachine, Key, "ProxyPassword"));
            // A whitespace-only password is saved as an empty string, not encrypted.
            new ProxyCfg { ProxyServer = "p", ProxyPassword = "  " }.SaveProxySettings(false);
            Assert.Equal("", TestRegistry.GetValue(Registry.LocalMachine, Key, "ProxyPassword"));
        }

        [Fact]
        public void GetProxyConfig_ReturnsNullWhenTheProxyIsDisabled()
        {
            // With ProxyEnabled false, GetProxyConfig returns null even though a server and port
            // are stored.
            new ProxyCfg { ProxyEnabled = false, ProxyServer = "proxy.example", ProxyServerPort = 1 }.SaveProxySettings(false);

            Assert.Null(new ProxyCfg().GetProxyConfig());
        }

        [Fact]
        public void ClsEncryption_RoundTripsAndRefusesAnotherKeyOrForeignText()
        {
            ClsEncryption encryption = new ClsEncryption();
            string cipher = encryption.EncryptStringValue("pässword", "key one");

            Assert.Equal("pässword", encryption.DecryptStringValue(cipher, "key one"));
            // Encrypting the same text twice gives different ciphertexts, so stored values can
            // only be checked by decrypting them.
            Assert.NotEqual(cipher, encryption.EncryptStringValue("pässword", "key one"));
            Assert.Throws<CryptographicException>(() => encryption.DecryptStringValue(cipher, "key two"));
            // Valid Base64 that EncryptStringValue did not produce fails as a
            // CryptographicException; text that isn't Base64 fails earlier, with a
            // FormatException.
            Assert.Throws<CryptographicException>(() => encryption.DecryptStringValue(Convert.ToBase64String(new byte[80]), "key one"));
            Assert.Throws<FormatException>(() => encryption.DecryptStringValue("not base64!", "key one"));
        }
    }
}
