using System;
using System.Reflection;
using System.Security;
using System.Text;
using System.Windows.Forms;
using DorriLor.Core.Library;
using DorriLor.Core.Library.Classes;
using RalviDex.AutoUpdateClient;
using RalviDex.Classes;
using Xunit;

namespace DorriLor.Tests
{
    /// <summary>
    /// RalviDex's sign-in side that touches no WPF type: the SharePoint sign-in cookie and the update
    /// details dialog (Windows Forms, under xvfb-run). The login and still-authenticated windows and the
    /// user's pipe (PipeSecurity) don't exist under Mono, so they are not called here.
    /// </summary>
    public class RalviDexLoginTests
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        [Fact]
        public void AccessSharePoint_KeepsTheWholeSpoidcrlValue()
        {
            SecureString password = new SecureString();
            Array.ForEach("s3cret".ToCharArray(), password.AppendChar);

            // The stand-in's value is Base64 of "user|site|ticks", so a user name that starts with a D
            // gives a value that starts with an R, one of the letters of "SPOIDCRL=".
            new SharePointAuth().AccessSharePoint("David@customer.example", password, "https://customer.sharepoint.com/");
            string value = CoreGlobalVari.Office365SPOIDCRLValue;
            CoreGlobalVari.Office365SPOIDCRLValue = "";

            Assert.StartsWith("David@customer.example|customer.sharepoint.com|", Encoding.UTF8.GetString(Convert.FromBase64String(value)));
        }

        [Theory]
        [InlineData(CloseReason.UserClosing, true)]
        [InlineData(CloseReason.WindowsShutDown, false)]
        public void UpdateDetailsDialog_HidesOnTheUsersCloseOnlyAndLetsShutdownClose(CloseReason reason, bool cancelled)
        {
            AutoUpdateModel model = new AutoUpdateModel(AutoUpdater.GetForProxyUI());
            typeof(AutoUpdater).GetField("m_singleton", Private).SetValue(null, null);
            using (UpdateDetailsDialog dialog = new UpdateDetailsDialog(model))
            {
                FormClosingEventArgs e = new FormClosingEventArgs(reason, false);
                typeof(Form).GetMethod("OnFormClosing", Private).Invoke(dialog, new object[] { e });

                Assert.Equal(cancelled, e.Cancel);
            }
        }
    }
}
