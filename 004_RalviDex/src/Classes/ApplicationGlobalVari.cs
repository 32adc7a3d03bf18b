/*
 * Keeps static references to the main window, worker, network checker and tray notification area,
 * and turns an AppStatus value into a login status plus matching tray icon changes. The fields
 * must be assigned before SetStatusTo runs, since the NOTSIGNEDIN, BUSY, NEEDTOSIGNIN and FINISHED
 * branches use Notification, and FINISHED also uses MyMainWindow, without null checks.
 */
using DorriLor.Core.Library.Classes;
using System;
using System.Linq;
using System.Windows;

namespace RalviDex.Classes
{
    public static class ApplicationGlobalVari
    {
        /// <summary>
        /// Null until assigned elsewhere; the FINISHED branch hides this window through its
        /// Dispatcher.
        /// </summary>
        public static MainWindow MyMainWindow;
        public static MainWorkerClass MyMain;
        public static NetworkChecker NetworkChecker;
        /// <summary>
        /// Tray area whose animation, icons and text every icon-changing branch below updates.
        /// </summary>
        public static NotificationArea Notification;

        /// <summary>
        /// public function to set status of program and modifies the notification area icon.
        /// </summary>
        /// <param name="_Status">AppStatus enum</param>
        public static void SetStatusTo(AppStatus _Status)
        {
            switch (_Status)
            {
                case AppStatus.NOTSIGNEDIN:
                    {
                        CoreGlobalVari.LoginStatus = AppStatus.NOTSIGNEDIN;
                        // The running animation is stopped before the not-signed-in icon is set.
                        Notification.StopAnimationThread();
                        Notification.SetNotificationNotSignedIn();
                        break;
                    }

                case AppStatus.BUSY:
                    {
                        Notification.setIconWorkingAnimation();
                        CoreGlobalVari.LoginStatus = AppStatus.BUSY;
                        break;
                    }

                case AppStatus.NEEDTOSIGNIN:
                    {
                        // The working animation starts only when none is running and no setup
                        // thread exists, so repeated NEEDTOSIGNIN calls do not start a second
                        // animation.
                        if (!Notification.keepAnimating && Notification.setupAnimationThread == null)
                        {
                            Notification.setIconWorkingAnimation();
                        }
                        CoreGlobalVari.LoginStatus = AppStatus.NEEDTOSIGNIN;
                        break;
                    }

                // This case and the next three only record the status; the tray icon is left as it
                // is.
                case AppStatus.SIGNINFAIL:
                    {
                        CoreGlobalVari.LoginStatus = AppStatus.SIGNINFAIL;
                        break;
                    }

                case AppStatus.SIGNINSUCCESS:
                    {

                        CoreGlobalVari.LoginStatus = AppStatus.SIGNINSUCCESS;
                        break;
                    }

                case AppStatus.PROBLEM:
                    {
                        CoreGlobalVari.LoginStatus = AppStatus.PROBLEM;
                        break;
                    }

                case AppStatus.OFFLINE:
                    {
                        CoreGlobalVari.LoginStatus = AppStatus.OFFLINE;
                        break;
                    }

                case AppStatus.FINISHED:
                    {
                        Notification.StopAnimationThread();
                        if (CoreGlobalVari.desktopSettings.displaySplashScreen)
                        {
                            // Hide is sent through the window's Dispatcher and waits for it, since
                            // the window belongs to the UI thread and this method can be reached
                            // from other threads.
                            MyMainWindow.Dispatcher.Invoke(() => MyMainWindow.Hide());
                        }
                        Notification.SetFinishedWork();
                        // NotifyIcon.Text throws when longer than 63 characters, so a long
                        // customer name or share count is cut to fit.
                        string trayText = CoreGlobalVari.CustomerName + " - Mapped: " + CoreGlobalVari.MyMappings.Count().ToString() + " shares";
                        // Example: a 40-character name plus " - Mapped: 12 shares" (20 characters)
                        // gives 60 and is kept whole; a 45-character name gives 65, so the last
                        // two characters are dropped.
                        Notification.TrayIcon.Text = trayText.Length > 63 ? trayText.Substring(0, 63) : trayText;
                        CoreGlobalVari.LoginStatus = AppStatus.FINISHED;
                        break;
                    }
                // Any other value leaves LoginStatus and the tray unchanged.
                default:
                    break;
            }

        }
    }
}
