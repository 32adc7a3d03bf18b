using System;
using System.IO;
using DorriLor.Core.Library.Classes;
using Xunit;

namespace DorriLor.Tests
{
    /// <summary>
    /// The core jobs that need an entry assembly (log, native-messaging paths, extensions), run
    /// through the core example as a child process.
    /// </summary>
    public class CoreExampleTests
    {
        private static readonly string s_log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "CoreExample.txt");

        /// <summary>
        /// Empties the example's log (the debug log needs its folder to exist), so a test reads only
        /// what its own runs wrote; gives the log's path.
        /// </summary>
        internal static string EmptyLog()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(s_log));
            File.WriteAllText(s_log, "");
            return s_log;
        }

        [Fact]
        public void Startup_DoesTheDesktopRegistryWork()
        {
            EmptyLog();
            ChildRegistry registry = new ChildRegistry();
            registry.Seed(true, TestRegistry.ClientKey, "Debug", "true", "MagellanIDP", "https://idp.test.example");
            registry.Seed(false, @"SOFTWARE\SyncEngines\Providers\OneDrive\Lib1", "MountPoint", "/home/u/Library", "UrlNamespace", "https://tenant.example/Sites/A");
            registry.Seed(true, @"SOFTWARE\Clients\StartMenuInternet\Firefox-1\shell\open\command", "", "firefox.exe");
            registry.Run("CoreExample.exe", "shares", "add", "3", "X:", @"\\srv\docs", "Docs");

            string output = registry.Run("CoreExample.exe", "startup");

            Assert.Contains("Debug: True", output);
            Assert.Contains("IDP: https://idp.test.example", output);
            Assert.Contains(@"Chrome native messaging: " + AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + @"\com.google.chrome.magellan.json", output);
            Assert.Contains("Original Personal: " + Path.Combine(registry.Home, "Documents"), output);
            Assert.Contains("OneDrive lib1: /home/u/Library = https://tenant.example/sites/a/", output);
            Assert.Contains("Browser firefox-1: firefox.exe", output);
            Assert.Contains(@"Left-over share 3: X: = \\srv\docs (Docs)", output);
            Assert.Contains("RegistryWorker : DorriLor Application is in DEBUG Mode", File.ReadAllText(s_log));
        }

        [Theory]
        [InlineData(1024 * 1024 + 1024, false)]
        [InlineData(1024 * 1024 + 1023, true)]
        public void Log_StartsANewFileOnceTheOldOnePassesOneMegabyte(int size, bool kept)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(s_log));
            File.WriteAllText(s_log, new string('x', size));

            new ChildRegistry().Run("CoreExample.exe", "log", "after the roll-over");

            string log = File.ReadAllText(s_log);
            Assert.Equal(kept, log.StartsWith("xxx"));
            Assert.Contains("  :CoreExample : after the roll-over", log);
        }

        /// <summary>
        /// Mono keeps registry key names in lower case, so GetInstalledBrowsers finds "google chrome"
        /// here; the example runs in an application domain of its own (its entry assembly set)
        /// with the browser list as Windows names them.
        /// </summary>
        [Fact]
        public void Extensions_AreRegisteredForTheInstalledBrowsers()
        {
            AppDomain domain = AppDomain.CreateDomain("extensions", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                domain.DoCallBack(SeedBrowsersAndCaptureOutput);
                domain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CoreExample.exe"), new[] { "extensions" });
                domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("output", s_output.ToString()));
                string output = (string)domain.GetData("output");

                string folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
                Assert.Contains(@"Chrome extension: " + folder + @"\Extensions\Chrome\ZENMEZO Magellan Browser Extension.crx version 1.0", output);
                Assert.Contains(@"Firefox extension: " + folder + @"\Extensions\Firefox\zenmezo_magellan_browser_extension.xpi", output);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static readonly StringWriter s_output = new StringWriter();

        private static void SeedBrowsersAndCaptureOutput()
        {
            CoreGlobalVari.InstalledBrowers.Add(new InstalledBrowsers { Name = "Google Chrome", Path = "chrome.exe" });
            CoreGlobalVari.InstalledBrowers.Add(new InstalledBrowsers { Name = "Firefox-308046B0AF4A39CB", Path = "firefox.exe" });
            Console.SetOut(s_output);
        }
    }
}
