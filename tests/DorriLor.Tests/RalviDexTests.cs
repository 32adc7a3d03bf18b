/*
 * Exercises RalviDex's credential store, drive-mapping scripts and Base64 helpers, and
 * AutoUpdateModel on the updater GetForProxyUI returns. Credentials are written through
 * CredentialClass, then read back both through the class and raw from the Credential store by
 * target name. Drive mapping is checked by capturing, with a Trace listener, the scripts
 * DriveMapper hands its runspace. AutoUpdateModelTests sets AutoUpdater's private statics by
 * reflection, raises its private events directly and records each UpdateStatus the model reports;
 * Dispose nulls those statics again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;
using CredentialManagement;
using DorriLor.Core.Library;
using RalviDex.AutoUpdateClient;
using RalviDex.Classes;
using Xunit;
using Status = RalviDex.AutoUpdateClient.AutoUpdateModel.Status;

namespace DorriLor.Tests
{
    /// <summary>
    /// RalviDex's classes that touch no WPF type, called as the app joins them (WPF does not exist
    /// under Mono, so the app itself does not start here).
    /// </summary>
    public class RalviDexTests
    {
        /// <summary>
        /// SecureString has no string constructor, so it is filled one character at a time.
        /// </summary>
        private static CredentialClass.UserPass UserPass(string user, string password)
        {
            SecureString secure = new SecureString();
            Array.ForEach(password.ToCharArray(), secure.AppendChar);
            return new CredentialClass.UserPass { Username = user, Password = secure };
        }

        [Theory]
        [InlineData(true, "DorriLorOpret2")]
        [InlineData(false, "DorriLorOpretSession")]
        public void CredentialClass_KeepsStoredAndSessionCredentialsWithTheirPasswordEncrypted(bool stored, string target)
        {
            CredentialClass.UserPass given = UserPass("alice@customer.example", "s3cret ✓");

            Assert.True(stored ? CredentialClass.SetCredentials(given) : CredentialClass.SetSessionCredentials(given));
            CredentialClass.UserPass back = stored ? CredentialClass.GetCredentials() : CredentialClass.GetSessionCredentials();

            Assert.Equal("alice@customer.example", back.Username);
            Assert.Equal("s3cret ✓", back.Password.ConvertToUnsecureString());
            // Loads the raw entry by target name, bypassing CredentialClass, to see what was
            // actually written.
            Credential kept = new Credential { Target = target };
            Assert.True(kept.Load());
            // The raw password differs from the one given, so CredentialClass does not store it as
            // plain text.
            Assert.NotEqual("s3cret ✓", kept.Password);
            if (stored)
            {
                CredentialClass.DeleteCredentials();
                Assert.Null(CredentialClass.GetCredentials());
            }
        }

        /// <summary>
        /// The runspace stand-in writes each script it is handed to the trace.
        /// </summary>
        private static string RunspaceScripts(Func<bool> run, out bool result)
        {
            StringWriter seen = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(seen);
            // The listener is removed in finally so later traces don't land in this writer even
            // when run throws; Flush comes before ToString so buffered text is included.
            Trace.Listeners.Add(listener);
            try
            {
                result = run();
                listener.Flush();
                return seen.ToString();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }

        [Theory]
        [InlineData("https://customer.sharepoint.com/sites/docs/", true, @"'https:\\customer.sharepoint.com@SSL\\sites\docs'", "'alice@customer.example', 'pa''ss'")]
        [InlineData("http://files.customer.example/team", false, @"'http:\\files.customer.example\\team'", "'', ''")]
        [InlineData("https://customer.sharepoint.com/sites/docs/Shared%20Documents/", false, @"'https:\\customer.sharepoint.com@SSL\\sites\docs\Shared Documents'", "'', ''")]
        [InlineData("not a uri", false, null, null)]
        public void MapDrivePowerShell_HandsTheRunspaceTheMappingScript(string path, bool withStoredCredentials, string unc, string userAndPassword)
        {
            // Starting with no stored credentials lets only the row's flag decide the user and
            // password in the script.
            CredentialClass.DeleteCredentials();
            if (withStoredCredentials)
            {
                CredentialClass.SetCredentials(UserPass("alice@customer.example", "pa'ss"));
            }

            string script = RunspaceScripts(() => DriveMapper.MapDrivePowerShell("z", path, "Bob's Docs"), out bool mapped);
            // Deleted before the asserts, so a failing assert cannot leave credentials behind for
            // the next test.
            CredentialClass.DeleteCredentials();

            Assert.Equal(unc != null, mapped);
            if (unc == null)
            {
                Assert.Equal("", script);
                return;
            }
            Assert.Contains("$DriveLetter = 'z:'", script);
            Assert.Contains("$UncPath = " + unc, script);
            Assert.Contains("MapNetworkDrive($DriveLetter, $UncPath, $false, " + userAndPassword + ")", script);
            // The drive label's apostrophe is doubled, as PowerShell single-quoted strings
            // require.
            Assert.Contains("$shell.NameSpace('z:').Self.Name = 'Bob''s Docs'", script);
        }

        [Fact]
        public void DisconnectMapDrivePowerShell_DeletesEveryLetterMappedToThePath()
        {
            string script = RunspaceScripts(() => DriveMapper.DisconnectMapDrivePowerShell("z", "https://customer.sharepoint.com/sites/docs/Shared%20Documents/"), out bool removed);

            Assert.True(removed);
            // The path takes the same UNC form as in MapDrivePowerShell.
            Assert.Contains(@"$val2 = 'https:\\customer.sharepoint.com@SSL\\sites\docs\Shared Documents'", script);
            Assert.Contains("net use $_.PSChildName /Delete", script);
        }

        [Theory]
        [InlineData("aAB0AHQAcABzADoALwAvAGMALwBzAA==", "https://c/s")]
        [InlineData("https://customer.sharepoint.com/sites/docs", "https://customer.sharepoint.com/sites/docs")]
        public void Base64Enc_DecodesUtf16OrGivesBackWhatIsNotBase64(string given, string expected)
        {
            // Base64 of UTF-16 text is decoded, and text that isn't Base64 comes back unchanged;
            // the round trip is checked only where decoding changed the value.
            Assert.Equal(expected, Base64Enc.DecrytedString(given));
            if (given != expected)
            {
                Assert.Equal(given, Base64Enc.EncrytedString(expected));
            }
        }
    }

    /// <summary>
    /// AutoUpdateModel over the updater the display gets (AutoUpdater.GetForProxyUI), driven by the
    /// updater's events. The error paths read UpdateStrings, whose strings stay hidden, so they are not
    /// walked here.
    /// </summary>
    public class AutoUpdateModelTests : IDisposable
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        private readonly AutoUpdater updater;
        private readonly AutoUpdateModel model;
        /// <summary>
        /// Each UpdateStatus the model reports, in order.
        /// </summary>
        private readonly List<Status> walk = new List<Status>();
        /// <summary>
        /// The model assembly's own version serves as the running version, so a newer one can be
        /// built from it.
        /// </summary>
        private readonly Version current = typeof(AutoUpdateModel).Assembly.GetName().Version;

        public AutoUpdateModelTests()
        {
            // An update location already looked up, so no request leaves the machine; and the version
            // RalviDex.exe gives as the entry assembly, which dotnet test does not have.
            typeof(AutoUpdater).GetField("s_cachedUpdateLocation", Private).SetValue(null, Tuple.Create("https://updates.customer.example/", DateTime.UtcNow));
            typeof(AutoUpdater).GetField("s_currentVersion", Private).SetValue(null, current);
            // The statics are set before this call, so GetForProxyUI finds them already in place.
            updater = AutoUpdater.GetForProxyUI();
            model = new AutoUpdateModel(updater);
            model.UpdateStatusChanged += (sender, e) => walk.Add(model.UpdateStatus);
        }

        public void Dispose()
        {
            // Clears the singleton and both cached values the constructor set, so no test sees
            // another test's updater or cached data.
            foreach (string name in new[] { "m_singleton", "s_cachedUpdateLocation", "s_currentVersion" })
            {
                typeof(AutoUpdater).GetField(name, Private).SetValue(null, null);
            }
        }

        /// <summary>
        /// Calls the delegate behind the updater's private event field, so the model's handlers run
        /// synchronously with the given arguments; name is the event's field name.
        /// </summary>
        private void Raise(string name, EventArgs e)
        {
            ((Delegate)typeof(AutoUpdater).GetField(name, Private).GetValue(updater)).DynamicInvoke(updater, e);
        }

        /// <summary>
        /// The version the update engine records when it finds an update (AutoUpdater.LatestVersion).
        /// </summary>
        private void EngineFound(Version version)
        {
            // m_foundVersion is declared on the strategy's base type. GetField on the derived type
            // does not see a base class's private fields, so the lookup goes through BaseType.
            object strategy = typeof(AutoUpdater).GetField("m_strategy", Private).GetValue(updater);
            strategy.GetType().BaseType.GetField("m_foundVersion", Private).SetValue(strategy, version);
        }

        /// <summary>
        /// Rows: UpdateFound with a non-zero size reports UpdateFinished even at the running
        /// version, while a newer version with size 0 reports NoUpdateAvailable. A completed check
        /// whose found version equals the running one reports NoUpdateAvailable, and a cancelled
        /// check reports nothing.
        /// </summary>
        [Theory]
        [InlineData("UpdateFound", 0, 5242880L, new[] { Status.UpdateFinished })]
        [InlineData("UpdateFound", 1, 0L, new[] { Status.NoUpdateAvailable })]
        [InlineData("CheckForUpdateCompleted", 0, 0L, new[] { Status.NoUpdateAvailable })]
        [InlineData("Cancelled", 1, 0L, new Status[0])]
        public void Model_TellsNoUpdateFromAnUpdate(string step, int newer, long size, Status[] expected)
        {
            Version offered = newer > 0 ? new Version(current.Major + 1, 0) : current;
            if (step == "UpdateFound")
            {
                Raise(step, new AutoUpdater.UpdateFoundEventArgs { Version = offered, FileSize = size });
            }
            else
            {
                EngineFound(offered);
                Raise("CheckForUpdateCompleted", new AutoUpdater.CompletedEventArgs { Cancelled = step == "Cancelled" });
            }

            Assert.Equal(expected, walk.ToArray());
        }

        [Theory]
        [InlineData("1.2", "1.2.0.0", 0)]
        [InlineData("1.10", "1.9", 1)]
        [InlineData("1.2.3", "1.2.4", -1)]
        [InlineData("1.x", "1.0", null)]
        [InlineData(null, "1.0", null)]
        public void CompareVersion_PadsWithZerosAndComparesNumerically(string v1, string v2, int? expected)
        {
            // CompareVersion is private, so it is called by reflection. Missing parts count as
            // zeros, so 1.2 equals 1.2.0.0. Parts compare as numbers, so 1.10 is above 1.9. A
            // non-numeric or null version gives null.
            Assert.Equal(expected, (int?)typeof(AutoUpdateModel).GetMethod("CompareVersion", Private).Invoke(model, new object[] { v1, v2 }));
        }
    }
}
