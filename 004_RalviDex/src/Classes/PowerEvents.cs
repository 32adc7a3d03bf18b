/*
 * Reacts to system power and session events; the constructor subscribes to the static
 * SystemEvents. When the session ends, known-folder redirects are reset, every mapping in
 * CoreGlobalVari.MyMappings is removed through the main window, the list is cleared and the WPF
 * application is shut down. On resume, it waits for the network and may prompt for a login again.
 */
using DorriLor.Core.Library.Classes;
using RalviDex.Windows;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Forms;

namespace RalviDex.Classes
{
    public class PowerEvents
    {
        public PowerEvents()
        {
            Microsoft.Win32.SystemEvents.PowerModeChanged += new Microsoft.Win32.PowerModeChangedEventHandler(OnPowerChange);
            Microsoft.Win32.SystemEvents.SessionEnding += SystemEvents_SessionEnding;
        }

        private void SystemEvents_SessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            LogWriter.writeDebugMessageToLog("Windows is shutting down", "SystemEventSessionEnding");
            LogWriter.writeDebugMessageToLog("This causes all FileMapification to be removed", "SystemEventSessionEnding");
            // Always remove this Knownfolder redirects first
            KnownFolderRedirect.ResetRedirects();
            // next remove all magellandrives
            foreach (ShareMapped currentMapping in CoreGlobalVari.MyMappings)
            {
                ApplicationGlobalVari.MyMain.removeDriveMapping(currentMapping);
            }
            // cleanup the collection list just in case
            CoreGlobalVari.MyMappings.Clear();
            System.Windows.Application.Current.Shutdown(); //shut down with current message Running
        }

        private void OnPowerChange(object s, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case Microsoft.Win32.PowerModes.Resume:
                    // Waits 10 seconds after resume before probing the network, blocking the
                    // thread that raised the event.
                    Thread.Sleep(10000);
                    LogWriter.writeDebugMessageToLog("Power mode set to resume", "PowermodeResume");
                    if (NetworkChecker.checkConnectionStatus())
                    {
                        if (!NetworkChecker.checkInternet())
                        {
                            ApplicationGlobalVari.Notification.SetNotificationOffline();
                            // Polls every 3 seconds, with no limit, until internet access returns.
                            while (!NetworkChecker.checkInternet())
                            {
                                Thread.Sleep(3000);
                            }
                        }

                        // For example, a last login at 08:00 followed by a resume at 09:30 passes
                        // this check, while a resume at 08:45 does not.
                        if (DateTime.Now > CoreGlobalVari.LastLoggedIn.AddHours(1))
                        {
                            //logout
                            if (CoreGlobalVari.LoginStatus == AppStatus.NotConnected || CoreGlobalVari.LoginStatus == AppStatus.LoginAuthFailed)
                            {
                                ApplicationGlobalVari.Notification.OpenBalloonTip("Magellan", "More then 1hour Logged out, try to login again...", ToolTipIcon.Info);
                                // The window is created through the main window's dispatcher, so
                                // it is built on that window's thread whichever thread raised the
                                // event.
                                ApplicationGlobalVari.MyMainWindow.Dispatcher.Invoke(() =>
                                {
                                    new IsStillAuthWindow("/Magellan/Login/GetMagellanLoginStatus");
                                });
                            }
                        }
                    }
                    break;

            }
        }

    }
}
