using System.Windows;

namespace RalviDex
{
    public partial class App : Application
    {
        public App() { }
        /// <summary>
        /// Both handlers are empty, so startup and session end add nothing.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e) { }
        private void App_SessionEnding(object sender, SessionEndingCancelEventArgs e) { }
    }
}
