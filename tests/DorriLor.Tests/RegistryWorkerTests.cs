/*
 * Exercises RegistryWorker against the registry: seeding of the client's machine key and the saved
 * site settings, when those settings count as present, left-over share records in the current
 * user's hive, and the browser emulation value. Each test first writes or deletes the keys it
 * relies on, because registry state outlives a test and tests of this assembly run one after
 * another.
 */
using System.Linq;
using DorriLor.Core.Library.Classes;
using Microsoft.Win32;
using Xunit;

namespace DorriLor.Tests
{
    public class RegistryWorkerTests
    {
        /// <summary>
        /// Built from the client key's path but used under the current user hive, where the
        /// left-over shares are kept.
        /// </summary>
        private const string SharesKey = TestRegistry.ClientKey + @"\SharesMapped";
        /// <summary>
        /// Per-program browser emulation values live under this key, named by executable.
        /// </summary>
        private const string EmulationKey = @"SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";

        [Fact]
        public void ServiceSeedingAndSiteSettings_RoundTripThroughTheMachineKey()
        {
            // Blanks every seeded value so that getServiceRegSettings has to fill or normalise
            // them.
            foreach (string name in new[] { "Debug", "CustomerAddress", "CustomerID", "CustomerName", "IsPremium", "MagellanIDP" })
            {
                TestRegistry.SetValues(Registry.LocalMachine, TestRegistry.ClientKey, name, "");
            }

            RegistryWorker.getServiceRegSettings();
            Assert.False(CoreGlobalVari.IsDebug);
            // An empty IsPremium is expected to come back as the string "False".
            Assert.Equal("False", TestRegistry.GetValue(Registry.LocalMachine, TestRegistry.ClientKey, "IsPremium"));
            Assert.Equal("https://idp-host.example", RegistryWorker.GetLocalMachineTrinidadAddress());
            // With the customer values blank, no site counts as saved.
            Assert.False(RegistryWorker.GetLocalMachineMagellanAddressReg().doesExist);

            RegistryWorker.SetLocalMachineMagellanAddressReg("S-42", "portal.customer.example", true, "Customer School");
            RegistryWorker.MyRegReturn site = RegistryWorker.GetLocalMachineMagellanAddressReg();

            Assert.True(site.doesExist);
            Assert.Equal(new[] { "S-42", "portal.customer.example", "True", "Customer School" }, new[] { site.sageID, site.address, site.isPremium, site.custName });
        }

        /// <summary>
        /// Blanking the ID, address or name hides the site, but an empty IsPremium does not; only
        /// deleting IsPremium outright does.
        /// </summary>
        [Theory]
        [InlineData("CustomerID", "", false)]
        [InlineData("CustomerAddress", "", false)]
        [InlineData("CustomerName", "", false)]
        [InlineData("IsPremium", "", true)]
        [InlineData("IsPremium", null, false)]
        public void GetLocalMachineMagellanAddressReg_ExistsOnlyWithIdAddressAndName(string name, string value, bool doesExist)
        {
            // Writes all four values first, so each row changes exactly one, and DeleteValue below
            // finds the value it would otherwise throw on.
            RegistryWorker.SetLocalMachineMagellanAddressReg("S-42", "portal.customer.example", false, "Customer School");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TestRegistry.ClientKey))
            {
                if (value == null)
                {
                    key.DeleteValue(name);
                }
                else
                {
                    key.SetValue(name, value);
                }
            }

            Assert.Equal(doesExist, RegistryWorker.GetLocalMachineMagellanAddressReg().doesExist);
        }

        [Fact]
        public void LeftOverShares_AreRememberedOncePerIdAndForgotten()
        {
            // Clears both the stored records and the in-memory list, so the single result below
            // comes from this test alone.
            TestRegistry.DeleteKey(Registry.CurrentUser, SharesKey);
            CoreGlobalVari.MySharesLeftOver.Clear();

            RegistryWorker.SetLeftOverShare(new ShareMapped { ShareID = 7, Letter = "M", Path = @"\\srv\old" });
            // Same ShareID as the line before, so this record is expected to replace the first
            // one.
            RegistryWorker.SetLeftOverShare(new ShareMapped { ShareID = 7, Letter = "M", Path = @"\\srv\docs", redirectDocuments = true });
            RegistryWorker.SetLeftOverShare(new ShareMapped { ShareID = 8, Letter = "N", Path = @"\\srv\music" });
            RegistryWorker.RemoveLeftOverShare(new ShareMapped { ShareID = 8 });
            // ID 9 was never stored; removing it must not throw.
            RegistryWorker.RemoveLeftOverShare(new ShareMapped { ShareID = 9 });
            RegistryWorker.GetLeftOverShares();

            ShareMapped share = Assert.Single(CoreGlobalVari.MySharesLeftOver);
            Assert.Equal(@"\\srv\docs", share.Path);
            Assert.True(share.redirectDocuments);
        }

        [Fact]
        public void SetIEAppBrowserEmulation_WritesIE11ModeOnceWhereTheKeyCanBeOpened()
        {
            // With neither hive holding the key, the first call is expected to write into the
            // current user's hive.
            TestRegistry.DeleteKey(Registry.LocalMachine, EmulationKey);
            TestRegistry.DeleteKey(Registry.CurrentUser, EmulationKey);

            RegistryWorker.SetIEAppBrowserEmulation();
            Assert.Equal(0x2AF8, TestRegistry.GetValue(Registry.CurrentUser, EmulationKey, "RalviDex.exe"));

            // Once the machine key holds a value, a second call must leave it as 7.
            TestRegistry.SetValues(Registry.LocalMachine, EmulationKey, "RalviDex.exe", 7);
            RegistryWorker.SetIEAppBrowserEmulation();
            Assert.Equal(7, TestRegistry.GetValue(Registry.LocalMachine, EmulationKey, "RalviDex.exe"));
        }
    }
}
