/*
 * Registers browser extensions for the whole machine through registry entries under
 * HKEY_LOCAL_MACHINE, pointing each browser at an extension package in an Extensions folder beside
 * the entry assembly. Each method acts only when CoreGlobalVari.InstalledBrowers lists a matching
 * browser, so that list must be filled before these methods are called. Errors are caught, logged
 * through LogWriter and not rethrown, so callers cannot tell success from failure.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Reflection;
using System.IO;

namespace DorriLor.Core.Library.Classes {
    public static class ExtensionInstaller {
        public static void InstallChromeExtension() {
            //Set up the update service in Chrome
            try {
                // Any browser whose name contains the text counts as a match. A browser with a
                // null Name throws, and the exception lands in the catch below.
                if (CoreGlobalVari.InstalledBrowers.FirstOrDefault(p => p.Name.Contains("Google Chrome")) != null) {
                    RegistryKey chromeKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Google\Chrome\Extensions\dhpakmahcjnimdcdkohedncjcngofbni\");
                    if (chromeKey != null) {
                        LogWriter.writeDebugMessageToLog(
                            "Setting up Chrome Extension: path = " +
                            Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) +
                            @"\Extensions\Chrome\ZENMEZO Magellan Browser Extension.crx", "ExtensionInstaller");

                        // Writes the package path, and below it the version read from Version.txt
                        // beside the package. If Version.txt is missing, the read throws after
                        // path has been written, so path stays set without a version.
                        chromeKey.SetValue("path",
                            Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) +
                            @"\Extensions\Chrome\ZENMEZO Magellan Browser Extension.crx", RegistryValueKind.String);

                        string sCurrentExtensionVersion =
                            File.ReadAllText(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) +
                                          @"\Extensions\Chrome\Version.txt");
                        LogWriter.writeDebugMessageToLog("Setting up Chrome Extension: version = " +
                                                         sCurrentExtensionVersion, "ExtensionInstaller");

                        chromeKey.SetValue("version", sCurrentExtensionVersion, RegistryValueKind.String);
                        chromeKey.Close();
                    }
                }
            }
            catch (Exception ex) {
                LogWriter.writemessageToLog("Error Setting up Chrome Extension: " + ex.Message,
                    "ExtensionInstaller");
            }
        }

        public static void InstallFireExtension() {
            try {
                // Firefox is matched by prefix, while the Chrome check matches by substring.
                if (CoreGlobalVari.InstalledBrowers.FirstOrDefault(p => p.Name.StartsWith("Firefox")) != null) {
                    //Update the update service in FireFox
                    RegistryKey fireKey = Registry.LocalMachine.CreateSubKey(@"Software\Mozilla\Firefox\Extensions\");
                    if (fireKey != null) {
                        LogWriter.writeDebugMessageToLog(
                            "Setting up FireFox Extension: BrowserExtension@portal.example = " +
                            Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) +
                            @"\Extensions\Firefox\zenmezo_magellan_browser_extension.xpi", "ExtensionInstaller");

                        // Under this key the value name is the extension id and its data is the
                        // path to the .xpi; no version is written.
                        fireKey.SetValue("BrowserExtension@portal.example",
                            Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) +
                            @"\Extensions\Firefox\zenmezo_magellan_browser_extension.xpi", RegistryValueKind.String);
                        fireKey.Close();
                    }
                }
            }
            catch (Exception ex) {
                LogWriter.writemessageToLog("Error Setting up Firefox Extension: " + ex.Message, "ExtensionInstaller");
            }
        }
    }
}
