using DorriLor.Core.Library.Classes;
using RalviDex.Classes;
using System.Threading.Tasks;
using System.Windows;

namespace RalviDex.Windows
{
    /// <summary>
    /// Runs the still-authenticated check for one caller, reports its outcome with the caller's tag to
    /// MainWorkerClass.IsStillAuthenticatedReturn, and closes.
    /// </summary>
    public partial class IsStillAuthWindow : Window
    {
        private readonly string calledFrom;
        private readonly IsStillAuthenticated authCheck = new IsStillAuthenticated();

        public IsStillAuthWindow(string calledFrom)
        {
            InitializeComponent();
            this.calledFrom = calledFrom;
            LogWriter.writeDebugMessageToLog("Checking authentication for " + calledFrom, "IsStillAuthWindow");
            authCheck.StillAuthEvent += AuthCheck_StillAuthEvent;
            Show();
            authCheck.StartMagellanAuthCheck();
        }

        /// <summary>
        /// Only the first outcome is reported. whichCheck carries the reason of a failure, such as the
        /// title "Unauthorized" of the page reached. The report runs on a pool thread because a failure
        /// can wait there before it tries again.
        /// </summary>
        private void AuthCheck_StillAuthEvent(object sender, AuthenticatedEventArgs e)
        {
            authCheck.StillAuthEvent -= AuthCheck_StillAuthEvent;
            Close();
            Task.Run(() => ApplicationGlobalVari.MyMain.IsStillAuthenticatedReturn(e.Result, calledFrom, e.whichCheck));
        }
    }
}
