using DorriLor.Core.Library.Classes;
using RalviDex.Classes;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace RalviDex
{
    /// <summary>
    /// Finds the customer's portal site: from the machine's registry, else by the user's sign-in name,
    /// looked up at the portal and told to the service. It asks the user for that name only when the
    /// computer is not on a domain or the domain name finds no site.
    /// </summary>
    public partial class ValnotixSiteDetector : Window
    {
        private const int NameUserPrincipal = 8;

        [DllImport("secur32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetUserNameEx(int nameFormat, StringBuilder userName, ref int size);

        private readonly MainWorkerClass MyMain;
        private readonly ValnotixWebRequest MyWebRequests = new ValnotixWebRequest(true);

        public ValnotixSiteDetector(MainWorkerClass MyMain)
        {
            InitializeComponent();
            this.MyMain = MyMain;
        }

        /// <summary>
        /// True when the site was found without asking. Otherwise this window asks the user, and the
        /// flow goes on through MainWorkerClass.CarryOnSetupProcessAfterDetect once a site is found.
        /// </summary>
        public bool DetectSiteFromRegOrDom()
        {
            RegistryWorker.MyRegReturn fromRegistry = RegistryWorker.GetLocalMachineMagellanAddressReg();
            if (fromRegistry.doesExist)
            {
                LogWriter.writeDebugMessageToLog("Site from the registry: " + fromRegistry.address, "ValnotixSiteDetector");
                CoreGlobalVari.CustomerID = fromRegistry.sageID;
                CoreGlobalVari.CustomerURL = fromRegistry.address;
                CoreGlobalVari.CustomerName = fromRegistry.custName;
                return true;
            }

            if (CoreGlobalVari.IsPCOnADomain && LookUpSite(GetDomainUserName()))
            {
                return true;
            }

            Show();
            return false;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            if (LookUpSite(userNameBox.Text.Trim()))
            {
                MyMain.CarryOnSetupProcessAfterDetect(this);
            }
            else
            {
                messageText.Text = "No site was found for this user name. Check it and try again.";
            }
        }

        /// <summary>
        /// The user's SageID, then the customer's site; a site found is kept and sent to the service,
        /// which stores it for the machine.
        /// </summary>
        private bool LookUpSite(string userName)
        {
            if (string.IsNullOrEmpty(userName))
            {
                return false;
            }

            string sageID = MyWebRequests.GetSageIDwithUserName(userName);
            if (string.IsNullOrEmpty(sageID))
            {
                return false;
            }

            MagellanCustomer customer = MyWebRequests.GetCustomerCentral(sageID);
            if (customer == null || string.IsNullOrEmpty(customer.CustomerURL))
            {
                return false;
            }

            LogWriter.writeDebugMessageToLog("Site looked up for " + userName + ": " + customer.CustomerURL, "ValnotixSiteDetector");
            CoreGlobalVari.CustomerID = sageID;
            CoreGlobalVari.CustomerURL = customer.CustomerURL;
            CoreGlobalVari.CustomerName = customer.CustomerName;
            PipeClient.SendRegSettings(customer.CustomerURL, sageID, customer.CustomerName, (customer.IsMagPremium == true).ToString());
            return true;
        }

        /// <summary>
        /// The signed-in user's principal name (user@domain), or null when Windows does not give one.
        /// </summary>
        private static string GetDomainUserName()
        {
            try
            {
                int size = 256;
                StringBuilder userName = new StringBuilder(size);
                return GetUserNameEx(NameUserPrincipal, userName, ref size) ? userName.ToString() : null;
            }
            catch (System.Exception ex)
            {
                LogWriter.writemessageToLog("Could not read the domain user name: " + ex.Message, "ValnotixSiteDetector");
                return null;
            }
        }
    }
}
