using DorriLor.Core.Library.Classes;
using RalviDex.Classes;
using System.Windows;

namespace RalviDex
{
    public partial class App : Application
    {
        public App() { }
        /// <summary>
        /// The start: the tray icon, the splash window and the worker, whose flow runs from MyWorkerStart.
        /// </summary>
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            ApplicationGlobalVari.Notification = new NotificationArea();
            ApplicationGlobalVari.MyMainWindow = new MainWindow();
            MainWorkerClass myMain = new MainWorkerClass(ApplicationGlobalVari.MyMainWindow);
            await myMain.MyWorkerStart();
        }

        /// <summary>
        /// The application shuts down after this, and its Exit removes the mappings and redirects
        /// (MainWorkerClass.MyApplication_Exit).
        /// </summary>
        private void App_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            LogWriter.writeDebugMessageToLog("Session ending: " + e.ReasonSessionEnding, "App");
        }
    }
}
