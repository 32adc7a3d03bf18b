/*
 * Owns the Windows tray icon for the app: it builds the icon, its right-click menu and the
 * double-click handler, and swaps the icon image to show state. Each state icon is loaded from an
 * .ico file in a Resources folder next to the running assembly, so a missing file throws from
 * whichever call loads it. setIconWorkingAnimation starts a background thread that cycles three
 * icons until StopAnimationThread clears keepAnimating and ends it. When the splash screen setting
 * is on, that thread also mirrors each frame into the main window's iconAnimationTile. Menu clicks
 * reach into ApplicationGlobalVari, CoreGlobalVari and PipeClient.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Drawing;
using System.Windows.Forms.Integration;
using DorriLor.Core.Library.Classes;
using RalviDex.Windows;

namespace RalviDex.Classes
{
    public class NotificationArea
    {
        /// <summary>
        /// Null until setIconWorkingAnimation runs, and null again after StopAnimationThread.
        /// StopAnimationThread reads null as "no animation running".
        /// </summary>
        public Thread setupAnimationThread;
        public NotifyIcon TrayIcon = new NotifyIcon();
        public MenuItem myExit = new MenuItem();
        public MenuItem myAbout = new MenuItem();
        public MenuItem myAuth = new MenuItem();
        public MenuItem myRestart = new MenuItem();
        public MenuItem myOpenMagellan = new MenuItem();
        public ContextMenu mymenu = new ContextMenu();

        /// <summary>
        /// Loop condition of AnimateIcon. The caller's thread writes it, and the animation thread
        /// reads it once per frame.
        /// </summary>
        public bool keepAnimating;

        public NotificationArea()
        {
            // Any failure is logged and swallowed, and the steps after it are skipped. For
            // example, a missing icon file at the first load leaves no visible icon, no menu and
            // no handlers, while the object still exists.
            try
            {
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Resources/blueMatrix.ico";
                TrayIcon.Icon = new System.Drawing.Icon(path);
                LogWriter.writeDebugMessageToLog("is was Created!", "NotificationArea");
                TrayIcon.Visible = true;
                TrayIcon.Text = "Magellan";

                myExit.Index = 0;
                // The ampersand makes x the keyboard access key of this item.
                myExit.Text = "E&xit";

                myRestart.Index = 0;
                myRestart.Text = "Restart Connector";

                myOpenMagellan.Index = 0;
                myOpenMagellan.Text = "Start Magellan";

                myAbout.Index = 0;
                myAbout.Text = "About";

                myAuth.Index = 0;
                myAuth.Text = "Auth Required";

                // Items appear in the order of these Add calls: Start Magellan, Auth Required,
                // About, a separator (WinForms draws a "-" caption as one), Restart Connector,
                // Exit.
                mymenu.MenuItems.Add(myOpenMagellan);
                mymenu.MenuItems.Add(myAuth);
                mymenu.MenuItems.Add(myAbout);
                mymenu.MenuItems.Add("-");
                mymenu.MenuItems.Add(myRestart);
                mymenu.MenuItems.Add(myExit);

                myOpenMagellan.Click += MyOpenMagellan_Click;
                myAuth.Click += MyAuth_Click;
                myAbout.Click += MyAbout_Click;
                myRestart.Click += MyRestart_Click;
                myExit.Click += MyExit_Click;

                TrayIcon.DoubleClick += TrayIcon_DoubleClick;
                TrayIcon.ContextMenu = this.mymenu;
                LogWriter.writeDebugMessageToLog("Completed", "NotificationArea");
                
            }
            catch(Exception ex)
            {
                LogWriter.writemessageToLog("Notifcation Area Error: " + ex.Message, "NotificationArea");
            }
        }
        //Taskbar icon states
        public void SetNotificationOffline()
        {
            // blueMatrixAlt.ico is used only for this offline state.
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Resources/blueMatrixAlt.ico";
            TrayIcon.Icon = new System.Drawing.Icon(path);
        }

        public void SetNotificationNotSignedIn()
        {
            // Same icon as the constructor's startup icon and the animation's rest frame.
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Resources/blueMatrix.ico";
            TrayIcon.Icon = new System.Drawing.Icon(path);
        }

        public void SetNotificationOnline()
        {
            var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // A failed login keeps the plain signed-out icon even when the network is back. For
            // example, PeriodicCheck calls this after the internet returns; with LoginStatus
            // LoginNotSuccessfully the tray still shows blueMatrix.ico.
            if(CoreGlobalVari.LoginStatus == AppStatus.LoginNotSuccessfully)
            {
                string plainIconPath = directory + "/Resources/blueMatrix.ico";
                TrayIcon.Icon = new System.Drawing.Icon(plainIconPath);
                return;
            }
            // Same file as the animation's second frame and SetFinishedWork, so the online and
            // finished states look alike.
            string onlineIconPath = directory + "/Resources/blueMatrixSample0003.ico";
            TrayIcon.Icon = new System.Drawing.Icon(onlineIconPath);
        }

        public void setIconWorkingAnimation()
        {
            // Set before Start, so the new thread's first loop test sees true.
            keepAnimating = true;
            // A new Thread is a foreground thread by default, so while it runs it keeps the
            // process alive.
            setupAnimationThread = new Thread(AnimateIcon);
            setupAnimationThread.Start();
        }

        public void StopAnimationThread()
        {
            if (setupAnimationThread != null)
            {
                // Clearing the flag first lets the loop leave on its own at its next check. The
                // 500 ms wait is longer than one 340 ms frame pause, which gives it that chance
                // before Abort forces the end. Join then waits until the thread has finished, so
                // the field can be cleared.
                keepAnimating = false;
                Thread.Sleep(500);
                setupAnimationThread.Abort();
                setupAnimationThread.Join();
                setupAnimationThread = null;
            }
        }

        private void AnimateIcon()
        {
            try
            {
                // Each frame loads a new Icon, so the one it replaces is disposed, else a GDI
                // icon handle is left behind every 340 ms.
                System.Drawing.Icon replacedIcon;
                // action names the next frame: png1 shows 0002, png2 shows 0003, png3 shows
                // blueMatrix, then back to png1. No pause comes before the loop's first frame, so
                // 0002 replaces the first plain icon at once. After that each frame lasts 340 ms,
                // making a full cycle about 1.02 s.
                string action = "png1";
                string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string iconPath = directory + "/Resources/blueMatrix.ico";
                replacedIcon = TrayIcon.Icon;
                TrayIcon.Icon = new System.Drawing.Icon(iconPath);
                replacedIcon?.Dispose();
                // displaySplashScreen is read again at every frame, so a changed setting takes
                // effect on the next frame.
                if (CoreGlobalVari.desktopSettings.displaySplashScreen)
                {
                    // Dispatcher.Invoke runs the update on the main window's UI thread and blocks
                    // this thread until it is done, because WPF controls may only be touched from
                    // their own thread. Frames.Last picks the final image stored in the .ico file.
                    ApplicationGlobalVari.MyMainWindow.Dispatcher.Invoke(delegate
                    {
                        IconBitmapDecoder iconBitmapDecoder = new IconBitmapDecoder(new Uri(iconPath), BitmapCreateOptions.None, BitmapCacheOption.Default);
                        ApplicationGlobalVari.MyMainWindow.iconAnimationTile.Source = iconBitmapDecoder.Frames.Last<BitmapFrame>();
                    });
                }
                while (keepAnimating)
                {
                    if (action == "png1")
                    {
                        string firstIconPath = directory + "/Resources/blueMatrixSample0002.ico";
                        replacedIcon = TrayIcon.Icon;
                        TrayIcon.Icon = new System.Drawing.Icon(firstIconPath);
                        replacedIcon?.Dispose();
                        if (CoreGlobalVari.desktopSettings.displaySplashScreen)
                        {
                            ApplicationGlobalVari.MyMainWindow.Dispatcher.Invoke(delegate
                            {
                                IconBitmapDecoder iconBitmapDecoder = new IconBitmapDecoder(new Uri(firstIconPath), BitmapCreateOptions.None, BitmapCacheOption.Default);
                                ApplicationGlobalVari.MyMainWindow.iconAnimationTile.Source = iconBitmapDecoder.Frames.Last<BitmapFrame>();
                            });
                        }
                        action = "png2";
                    }
                    else if(action == "png2")
                    {
                        string secondIconPath = directory + "/Resources/blueMatrixSample0003.ico";
                        replacedIcon = TrayIcon.Icon;
                        TrayIcon.Icon = new System.Drawing.Icon(secondIconPath);
                        replacedIcon?.Dispose();
                        if (CoreGlobalVari.desktopSettings.displaySplashScreen)
                        {
                            ApplicationGlobalVari.MyMainWindow.Dispatcher.Invoke(delegate
                            {
                                IconBitmapDecoder iconBitmapDecoder = new IconBitmapDecoder(new Uri(secondIconPath), BitmapCreateOptions.None, BitmapCacheOption.Default);
                                ApplicationGlobalVari.MyMainWindow.iconAnimationTile.Source = iconBitmapDecoder.Frames.Last<BitmapFrame>();
                            });
                        }
                        action = "png3";
                    }
                    else if(action == "png3")
                    {
                        iconPath = directory + "/Resources/blueMatrix.ico";
                        replacedIcon = TrayIcon.Icon;
                        TrayIcon.Icon = new System.Drawing.Icon(iconPath);
                        replacedIcon?.Dispose();
                        if (CoreGlobalVari.desktopSettings.displaySplashScreen)
                        {
                            ApplicationGlobalVari.MyMainWindow.Dispatcher.Invoke(delegate
                            {
                                IconBitmapDecoder iconBitmapDecoder = new IconBitmapDecoder(new Uri(iconPath), BitmapCreateOptions.None, BitmapCacheOption.Default);
                                ApplicationGlobalVari.MyMainWindow.iconAnimationTile.Source = iconBitmapDecoder.Frames.Last<BitmapFrame>();
                            });
                        }
                        action = "png1";
                    }
                    // Besides pacing the frames, this pause sets how long a cleared keepAnimating
                    // can go unnoticed: up to 340 ms plus one frame's work.
                    Thread.Sleep(340);
                }
            }
            catch(Exception ex)
            {
                // An exception whose Message equals CoreGlobalVari.closeThread is not logged. Any
                // other exception, such as a missing icon file or a failed tile update, is logged
                // once, and the animation stops.
                if(CoreGlobalVari.closeThread != ex.Message)
                {
                    LogWriter.writemessageToLog("Notifcation Area Error: " + ex.Message, "NotificationArea");
                }
            }
        }

        public void SetFinishedWork()
        {
            // Same icon as the online state of SetNotificationOnline, but without its login check.
            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            path = path + "/Resources/blueMatrixSample0003.ico";
            TrayIcon.Icon = new System.Drawing.Icon(path);
        }

        public void OpenBalloonTip(string Title, string Message, ToolTipIcon MyIcon)
        {
            // The Title argument is replaced, so every balloon is titled with
            // CoreGlobalVari.CustomerName followed by ": Notification Area". Only Message and
            // MyIcon come from the caller.
            Title = CoreGlobalVari.CustomerName + ": Notification Area";
            TrayIcon.ShowBalloonTip(5000, Title, Message, MyIcon);
        }

        /// <summary>
        /// Brings the splash window, with its auto update display, back up.
        /// </summary>
        private void TrayIcon_DoubleClick(object sender, EventArgs e)
        {
            ApplicationGlobalVari.MyMainWindow.Show();
            ApplicationGlobalVari.MyMainWindow.Activate();
        }

        private void MyOpenMagellan_Click(object sender, EventArgs e)
        {
            Process.Start("https://" + CoreGlobalVari.CustomerURL);
        }

        private void MyAuth_Click(object sender, EventArgs e)
        {
            // This item stays in the menu whatever the login status, so login can be started again
            // at any time.
            ApplicationGlobalVari.MyMain.StartLoginProcess();
        }

        private void MyAbout_Click(object sender, EventArgs e)
        {
            // The number shown is the assembly's four-part AssemblyName.Version.
            System.Windows.Forms.MessageBox.Show("Magellan v" + Assembly.GetExecutingAssembly().GetName().Version, "About");
        }

        /// <summary>
        /// Starts a new instance and ends this one, whose Exit removes its mappings first.
        /// </summary>
        private void MyRestart_Click(object sender, EventArgs e)
        {
            Process.Start(Assembly.GetExecutingAssembly().Location);
            // Process.Start returns once the new process is launched, so the two instances briefly
            // run side by side while this one shuts down.
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Tells the service that the user exits on purpose, so it does not start the app again.
        /// </summary>
        private void MyExit_Click(object sender, EventArgs e)
        {
            // This waits for the service's one-line reply, with up to 3 s to connect, before
            // shutdown. A pipe failure is only logged, so the app still closes.
            PipeClient.SendApplicationExitedbyUser();
            System.Windows.Application.Current.Shutdown();
        }
    }
}
