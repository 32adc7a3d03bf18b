/*
 * Watches network availability and keeps CoreGlobalVari.networkIsAvailable and the tray icon in
 * step with it. The constructor subscribes to NetworkChange; when an adapter comes up, the handler
 * waits until wininet reports a connection, marks the app online and may open a re-authentication
 * window. A separate 10-second timer polls for a connection and, once one is found, stops itself
 * and runs the same re-authentication check. Both paths rely on ApplicationGlobalVari.Notification
 * and MyMainWindow being set first.
 */
using DorriLor.Core.Library.Classes;
using RalviDex.Windows;
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace RalviDex.Classes
{
    public class NetworkChecker
    {
        /// <summary>
        /// Null until StartOfflineTimerCheck first runs; each later start replaces it with a new
        /// timer.
        /// </summary>
        private System.Timers.Timer checkOfflineTimer;

        /// <summary>
        /// Reports whether wininet sees an internet connection; the description flags it returns
        /// are discarded by checkInternet.
        /// </summary>
        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int connDescription, int reservedValue);

        /// <summary>
        /// constructor ini events
        /// </summary>
        public NetworkChecker()
        {
            // NetworkChange raises this event on a thread-pool thread, not the UI thread, which is
            // why window work below goes through a Dispatcher.
            NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
        }

        /// <summary>
        /// Stricter than checkConnectionStatus, which is true as soon as any network interface is
        /// up.
        /// </summary>
        public static bool checkInternet()
        {
            int Description;
            return InternetGetConnectedState(out Description, 0);
        }

        /// <summary>
        /// A static void to check network availability
        /// </summary>
        public static bool checkConnectionStatus()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// When the Network availability changes this is fired and the network flag and tray icon are updated.
        /// </summary>
        void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            try
            {
                if (e.IsAvailable)
                {
                    // The adapter is up but no connection is reported yet, so this event's thread
                    // blocks in the loop below.
                    if (!checkInternet())
                    {
                        // NO ACCESS TO INTERNET CHECK CONTINUALLY.
                        while (!checkInternet())
                        {
                            // Once the adapter is gone again, the next availability change takes over.
                            if (!checkConnectionStatus())
                            {
                                // Leaves networkIsAvailable and the tray as they were.
                                return;
                            }
                            // Example: a connection that appears after 7 s is seen by the check at
                            // about 9 s, after three failed checks and three 3-second sleeps.
                            Thread.Sleep(3000);
                        }
                        CoreGlobalVari.networkIsAvailable = true;
                        ApplicationGlobalVari.Notification.SetNotificationOnline();
                        ApplicationGlobalVari.Notification.OpenBalloonTip("Internet", "Internet is available.", ToolTipIcon.Info);
                        LogWriter.writeDebugMessageToLog("Internet Connectin", "GlobalVari_NetworkAvailabilityChanged");
                        checkLoginStatusOfline();
                    }
                    else
                    {
                        CoreGlobalVari.networkIsAvailable = true;
                        ApplicationGlobalVari.Notification.SetNotificationOnline();
                        ApplicationGlobalVari.Notification.OpenBalloonTip("Internet", "Internet is available.", ToolTipIcon.Info);
                        LogWriter.writeDebugMessageToLog("Internet Connectin", "GlobalVari_NetworkAvailabilityChanged");
                        checkLoginStatusOfline();
                    }
                }
                else
                {
                    // Going offline does not start the offline timer here.
                    CoreGlobalVari.networkIsAvailable = false;
                    ApplicationGlobalVari.Notification.SetNotificationOffline();
                    ApplicationGlobalVari.Notification.OpenBalloonTip("Internet disconnected", "Click here to reconnect manually.", ToolTipIcon.Warning);
                    LogWriter.writeDebugMessageToLog("Internet Connectin is no longer available.", "GlobalVari_NetworkAvailabilityChanged");
                }
            }
            catch (Exception x)
            {
                // Errors from the tray, balloon or log calls are logged and swallowed, so the flag
                // may already have been changed when this runs.
                LogWriter.writeDebugMessageToLog("Internet Connectin, connection fail:" + x.Message, "GlobalVari_NetworkAvailabilityChanged");
            }
        }

        private void checkLoginStatusOfline()
        {
            // Only these two statuses prompt re-authentication; BUSY, NEEDTOSIGNIN and the others
            // are left alone.
            if (CoreGlobalVari.LoginStatus == AppStatus.FINISHED || CoreGlobalVari.LoginStatus == AppStatus.NOTSIGNEDIN)
            {
                // The window is created on the UI thread through Invoke, because both callers run
                // on background threads.
                ApplicationGlobalVari.MyMainWindow.Dispatcher.Invoke(() => new IsStillAuthWindow("Looks like you need to authenticate again."));
            }
        }

        public void StartOfflineTimerCheck()
        {
            // The old timer is stopped before being replaced, so two timers do not keep firing.
            if (this.checkOfflineTimer != null)
            {
                this.checkOfflineTimer.Stop();
            }

            // 10000 ms is 10 seconds; AutoReset keeps its default of true, so it fires repeatedly
            // until stopped.
            checkOfflineTimer = new System.Timers.Timer(10000);
            checkOfflineTimer.Elapsed += new System.Timers.ElapsedEventHandler(checkOfflineTimer_Elapsed);
            checkOfflineTimer.Start();
        }

        public void stopOfflineTimer()
        {
            if (this.checkOfflineTimer != null)
            {
                this.checkOfflineTimer.Stop();
            }
        }

        private void checkOfflineTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (checkInternet())
            {
                // Stopped before the status check, so a found connection runs the
                // re-authentication check once per start.
                stopOfflineTimer();
                checkLoginStatusOfline();
            }
        }
    }
}
