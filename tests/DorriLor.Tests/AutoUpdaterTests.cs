using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DorriLor.Core.Library;
using DorriLor.Core.Library.Classes;
using RalviDex.AutoUpdateClient;
using Xunit;

namespace DorriLor.Tests
{
    /// <summary>
    /// The auto update (C11) against an update location in a temporary folder: Director.Xml and
    /// packages {version}.exe that leave a mark when started. The service and UI strategies run
    /// through the core example as a child process, as the service and the desktop app run them.
    /// </summary>
    public class AutoUpdaterTests : IClassFixture<PortalStandInFixture>
    {
        private readonly ChildRegistry m_registry = new ChildRegistry();
        private readonly string m_location = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dorrilor-update-" + Guid.NewGuid().ToString("N"))).FullName;

        private string Mark => Path.Combine(m_location, "started.txt");

        /// <summary>
        /// Writes the manifest with one Version element per "number|customData" entry, a package for
        /// each version in packages, and points the setting at the location.
        /// </summary>
        private void Publish(int strategy, string[] versions, params string[] packages)
        {
            XNamespace ns = "urn:dorrilor:update";
            new XElement(ns + "Versions", versions.Select(v => new XElement(ns + "Version",
                new XAttribute("number", v.Split('|')[0]), new XAttribute("postdate", "2026-12-01"), new XAttribute("fileSize", "3072"),
                new XAttribute("customData", v.Split('|')[1])))).Save(Path.Combine(m_location, "Director.Xml"));
            string source = Path.Combine(m_location, "mark.cs");
            File.WriteAllText(source, "class Mark { static void Main() { System.IO.File.WriteAllText(@\"" + Mark + "\", \"started\"); } }");
            foreach (string package in packages)
            {
                using (Process mcs = Process.Start(new ProcessStartInfo("mcs", "-out:" + Path.Combine(m_location, package + ".exe") + " " + source) { UseShellExecute = false }))
                {
                    mcs.WaitForExit();
                }
            }
            m_registry.Seed(true, TestRegistry.ClientKey, "defaultAutoUpdateLocation", new Uri(m_location + "/").AbsoluteUri,
                "AutoUpdate.Version", strategy, "AutoUpdate.DownloadProgressCheckIntervalSeconds", 1);
        }

        private bool MarkAppears()
        {
            for (int i = 0; i < 50 && !File.Exists(Mark); i++)
            {
                Thread.Sleep(200);
            }
            return File.Exists(Mark);
        }

        private string Downloaded(string version)
        {
            return Path.Combine(m_registry.Folder, "tmp", "ZENMEZOAutoUpdate", version + ".exe");
        }

        [Fact]
        public void ServiceUpdate_V1FindsDownloadsAndStartsTheNewerPackage()
        {
            Publish(0, new[] { "2.0.0.0|RalviDex x64 x86" }, "2.0.0.0");

            string output = m_registry.Run("CoreExample.exe", "update");

            Assert.Contains("Update found: 2.0.0.0, posted 2026-12-01, 3072 bytes", output);
            Assert.Contains("Update started", output);
            Assert.True(MarkAppears());
        }

        [Fact]
        public void ServiceUpdate_V1LeavesAPackageForAnotherBrand()
        {
            Publish(0, new[] { "2.0.0.0|OtherBrand x64 x86" }, "2.0.0.0");

            string output = m_registry.Run("CoreExample.exe", "update");

            Assert.Contains("Update found: 2.0.0.0", output);
            Assert.DoesNotContain("Update started", output);
            Assert.False(File.Exists(Mark));
        }

        [Fact]
        public void ServiceUpdate_V2DownloadsThePackageAndStopsAtTheSignatureCheck()
        {
            Publish(2, new[] { "2.0.0.0|RalviDex x64 x86" }, "2.0.0.0");
            string log = CoreExampleTests.EmptyLog();

            string output = m_registry.Run("CoreExample.exe", "update");

            Assert.Contains("Download completed", output);
            Assert.True(File.Exists(Downloaded("2.0.0.0")));
            Assert.Contains("Failed to update by DorriLor.Core.Library.AutoUpdater+InstallerUpdateForServiceStrategy. Error: System.DllNotFoundException: wintrust.dll", File.ReadAllText(log));
            Assert.DoesNotContain("Update started", output);
            Assert.False(File.Exists(Mark));
        }

        [Fact]
        public void Update_FindsNothingWhenTheLocationHoldsTheRunningVersion()
        {
            Publish(2, new[] { "1.0.0.0|RalviDex x64 x86", "0.9.0.0|RalviDex x64 x86" }, "1.0.0.0");

            string output = m_registry.Run("CoreExample.exe", "update");

            Assert.DoesNotContain("Update found", output);
            Assert.Contains("latest found: " + Environment.NewLine, output);
            Assert.False(File.Exists(Mark));
        }

        [Fact]
        public void ServiceUpdate_V2TakesTheHighestVersionOfTheManifest()
        {
            Publish(2, new[] { "1.5.0.0|RalviDex x64", "3.0.0.0|RalviDex x64", "2.0.0.0|RalviDex x64" }, "3.0.0.0");

            string output = m_registry.Run("CoreExample.exe", "update");

            Assert.Contains("Update found: 3.0.0.0", output);
            Assert.True(File.Exists(Downloaded("3.0.0.0")));
        }

        [Fact]
        public void ServiceUpdate_V2ReportsADownloadErrorThroughTheCompletedEvent()
        {
            Publish(2, new[] { "2.0.0.0|RalviDex x64" });

            string output = m_registry.Run("CoreExample.exe", "update");

            Assert.Contains("Download completed: ", output);
            Assert.False(File.Exists(Downloaded("2.0.0.0")));
        }

        [Theory]
        [InlineData("RalviDex x64", "Downloaded: True")]
        [InlineData("OtherBrand x64", "Downloaded: False")]
        [InlineData("RalviDex x86", "Downloaded: False")]
        [InlineData("", "Downloaded: False")]
        public void UIUpdate_DownloadsOnlyWhenCustomDataNamesTheBrandAndThisBitness(string customData, string downloaded)
        {
            Assert.Equal(8, IntPtr.Size);
            Publish(0, new[] { "2.0.0.0|" + customData }, "2.0.0.0");

            string output = m_registry.Run("CoreExample.exe", "update", "ui");

            Assert.Contains(downloaded, output);
            Assert.True(downloaded.EndsWith("True") ? MarkAppears() : !File.Exists(Mark));
        }

        [Fact]
        public void ServiceUpdate_ACancelledTokenStopsTheChainAfterTheCheck()
        {
            Publish(0, new[] { "2.0.0.0|RalviDex x64 x86" }, "2.0.0.0");

            Assert.Equal("2.0.0.0", InEntryDomain(UpdateWithACancelledToken, "location", new Uri(m_location + "/").AbsoluteUri));
            Assert.False(File.Exists(Mark));
        }

        /// <summary>
        /// A service updater that runs on: a later check finds a newer version than the package
        /// already downloaded, and that newer package is downloaded.
        /// </summary>
        [Fact]
        public void ServiceUpdate_V2DownloadsTheNewerVersionALaterCheckFinds()
        {
            Publish(2, new[] { "2.0.0.0|RalviDex x64 x86" }, "2.0.0.0", "3.0.0.0");

            Assert.Equal("3.0.0.0 True", InEntryDomain(UpdateTwiceWithANewerVersionBetween, "location", new Uri(m_location + "/").AbsoluteUri));
        }

        /// <summary>
        /// The UI's awaited download: a continuation run as the task completes (as an await may)
        /// sees the package on disk, and a cancelled download completes its task with false.
        /// </summary>
        [Theory]
        [InlineData("", "True True")]
        [InlineData("cancel", "False False")]
        public void UIUpdate_V2DownloadTaskCompletesWithThePackageOnDisk(string cancel, string expected)
        {
            Publish(2, new[] { "2.0.0.0|RalviDex x64 x86" }, "2.0.0.0");

            Assert.Equal(expected, InEntryDomain(AwaitTheDownload, "location", new Uri(m_location + "/").AbsoluteUri, "cancel", cancel));
        }

        [Fact]
        public void Update_TakesTheLocationFromThePortalWhenNoneIsSet()
        {
            Assert.Equal("https://localhost/updates/RalviDex/x64/", InEntryDomain(LocationFromThePortal));
        }

        /// <summary>
        /// The desktop app's update display: AutoUpdateModel over AutoUpdater.GetForProxyUI, with the
        /// installer strategy (the brand test runs the UI's AppLife strategy).
        /// </summary>
        [Fact]
        public void UIUpdate_ModelWalksToReadyToApplyOnANewerVersion()
        {
            Publish(2, new[] { "2.0.0.0|RalviDex x64 x86" }, "2.0.0.0");

            Assert.Equal("Checking,UpdateFound,Downloading,Downloading,ReadyToApply 2.0.0.0 0.00", InEntryDomain(WalkTheUpdateModel, "location", new Uri(m_location + "/").AbsoluteUri, "strategy", "2"));
        }

        /// <summary>
        /// Runs callback in an application domain whose entry assembly is the core example, since
        /// AutoUpdater reads the running version from the entry assembly, as in the service and the
        /// desktop app; data goes in, and the result ("result") comes out, through the domain's data.
        /// </summary>
        private static object InEntryDomain(CrossAppDomainDelegate callback, params string[] data)
        {
            AppDomain domain = AppDomain.CreateDomain("update", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                domain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CoreExample.exe"), new[] { "encrypt", "sets the entry assembly" });
                for (int i = 0; i < data.Length; i += 2)
                {
                    domain.SetData(data[i], data[i + 1]);
                }
                domain.DoCallBack(callback);
                return domain.GetData("result");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void UseSettings(string location, int strategy)
        {
            Settings.DefaultAutoUpdateLocation = location;
            Settings.UseManualWebProxy = false;
            Settings.SetInt("AutoUpdate.Version", strategy);
            Settings.SetInt("AutoUpdate.DownloadAsyncProgressCheckIntervalSeconds", 1);
        }

        private static void UpdateWithACancelledToken()
        {
            UseSettings((string)AppDomain.CurrentDomain.GetData("location"), 0);
            AutoUpdater updater = AutoUpdater.Create(new CancellationToken(true));
            updater.Update();
            AppDomain.CurrentDomain.SetData("result", updater.LatestVersion?.ToString());
        }

        /// <summary>
        /// The installer strategy downloads into the temporary folder of this process; packages left
        /// there by other tests are removed first.
        /// </summary>
        private static string EmptyDownloads()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ZENMEZOAutoUpdate");
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            return folder;
        }

        private static void UpdateTwiceWithANewerVersionBetween()
        {
            string location = (string)AppDomain.CurrentDomain.GetData("location");
            UseSettings(location, 2);
            Settings.SetInt("AutoUpdate.DownloadProgressCheckIntervalSeconds", 1);
            string folder = EmptyDownloads();
            AutoUpdater updater = AutoUpdater.Create(CancellationToken.None);
            updater.Update();
            string manifest = Path.Combine(new Uri(location).LocalPath, "Director.Xml");
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("2.0.0.0", "3.0.0.0"));
            updater.Update();
            AppDomain.CurrentDomain.SetData("result", updater.LatestVersion + " " + File.Exists(Path.Combine(folder, "3.0.0.0.exe")));
        }

        private static void AwaitTheDownload()
        {
            UseSettings((string)AppDomain.CurrentDomain.GetData("location"), 2);
            string folder = EmptyDownloads();
            AutoUpdater updater = AutoUpdater.GetForProxyUI();
            updater.CheckForUpdateAsync().Wait();
            if ((string)AppDomain.CurrentDomain.GetData("cancel") == "cancel")
            {
                updater.CancelAsync();
            }
            Task<string> awaited = ((Task<bool>)updater.DownloadUpdateAsync()).ContinueWith(t => t.Result + " " + File.Exists(Path.Combine(folder, "2.0.0.0.exe")), TaskContinuationOptions.ExecuteSynchronously);
            AppDomain.CurrentDomain.SetData("result", awaited.Wait(10000) ? awaited.Result : "still pending");
        }

        private static void LocationFromThePortal()
        {
            UseSettings(null, 0);
            RegistryWorker.SetLocalMachineMagellanAddressReg("HARB01", "localhost", true, "Harbour Academy");
            AppDomain.CurrentDomain.SetData("result", AutoUpdater.Create(CancellationToken.None).UpdateLocation);
        }

        private static void WalkTheUpdateModel()
        {
            UseSettings((string)AppDomain.CurrentDomain.GetData("location"), int.Parse((string)AppDomain.CurrentDomain.GetData("strategy")));
            AutoUpdateModel model = new AutoUpdateModel(AutoUpdater.GetForProxyUI());
            List<string> walk = new List<string>();
            model.UpdateStatusChanged += (sender, e) => walk.Add(model.UpdateStatus.ToString());
            model.CheckForUpdateAsync();
            for (int i = 0; i < 100 && !walk.Contains("ReadyToApply") && !walk.Contains("NoUpdateAvailable") && !walk.Contains("Error"); i++)
            {
                Thread.Sleep(100);
            }
            AppDomain.CurrentDomain.SetData("result", string.Join(",", walk) + " " + model.Version + " " + model.Size);
        }
    }
}
