/*
 * Runs an hourly network and login check on a System.Timers.Timer, whose Elapsed handler runs on a
 * thread-pool thread. When the connection is up but the internet is not, it shows the offline tray
 * icon and waits for the internet to return before restoring the online icon. Then, if the login
 * status is Offline or LoginNotSuccessfully, it opens an IsStillAuthWindow on the main window's UI
 * thread. No check happens before startTimer runs.
 */
using System;
using System.Timers;
using System.Windows;
using DorriLor.Core.Library.Classes;
using RalviDex.Windows;

namespace RalviDex.Classes
{
    public class PeriodicCheck
    {
        private Timer checkTimer;

        public PeriodicCheck()
        {
        }

        public void startTimer()
        {
            if (checkTimer != null)
            {
                checkTimer.Stop();
            }

            // 3,600,000 ms is one hour, so the first check comes an hour after startTimer, not at
            // once.
            checkTimer = new Timer(3600000);

            checkTimer.Elapsed += CheckTimer_Elapsed;
            checkTimer.Start();

        }

        public void stopTimer()
        {
            if (checkTimer != null)
            {
                checkTimer.Stop();
            }
        }

        private void CheckTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            LogWriter.writeDebugMessageToLog("PeriodicCheck", "Processing...");
            // When checkConnectionStatus returns false, this tick does nothing, not even the login
            // check.
            if (NetworkChecker.checkConnectionStatus())
            {
                if (!NetworkChecker.checkInternet())
                {
                    ApplicationGlobalVari.Notification.SetNotificationOffline();
                    // Blocks this timer thread, polling every 3 seconds with no limit, until the
                    // internet is reachable again. The timer is stopped meanwhile, so the hours
                    // that pass add no more waiting threads; it starts again once the wait ends.
                    checkTimer.Stop();
                    while (!NetworkChecker.checkInternet())
                    {
                        System.Threading.Thread.Sleep(3000);
                    }
                    checkTimer.Start();
                    CoreGlobalVari.networkIsAvailable = true;
                    ApplicationGlobalVari.Notification.SetNotificationOnline();             
                }
                // This also runs after a wait above, so a restored internet is followed by the
                // login check in the same tick.
                if(CoreGlobalVari.LoginStatus == AppStatus.Offline || CoreGlobalVari.LoginStatus == AppStatus.LoginNotSuccessfully)
                {
                    // The window is built through the dispatcher because WPF windows must be
                    // created on the UI thread, not on this timer thread.
                    ApplicationGlobalVari.MyMainWindow.Dispatcher.Invoke(() => { 
                        new IsStillAuthWindow("Processing...");
                    });
                }
            }
        }
    }
}
