using RalviDex.AutoUpdateClient;
using RalviDex.Classes;
using System.ComponentModel;
using System.Timers;
using System.Windows;

namespace RalviDex
{
    /// <summary>
    /// The splash window: the customer's name, the version, the animated tile, the loading animation
    /// and the auto update display. The app lives in the tray, so closing it only hides it.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Wait before a sign-in that failed while online is tried again.
        /// </summary>
        private const int LOGIN_RETRY_INTERVAL = 30000;

        private readonly AutoUpdateNotify autoUpdateNotify = new AutoUpdateNotify();

        private Timer loginTimer;

        public MainWindow()
        {
            InitializeComponent();

            // Both obtain the updater on a pool thread and come back to this, the UI thread.
            autoUpdateDisplay.SetVisible();
            autoUpdateNotify.CheckUpdateStatus();
        }

        /// <summary>
        /// Starts the sign-in again once the wait has passed; a new call starts the wait anew. Safe to
        /// call from any thread.
        /// </summary>
        public void StartLoginProcessFromTimer()
        {
            if (loginTimer != null)
            {
                loginTimer.Stop();
            }

            loginTimer = new Timer(LOGIN_RETRY_INTERVAL) { AutoReset = false };
            loginTimer.Elapsed += (sender, e) => ApplicationGlobalVari.MyMain.StartLoginWorkFromTimer();
            loginTimer.Start();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // The flow shows and hides this window again later, so it must stay open.
            e.Cancel = true;
            Hide();
        }
    }
}
