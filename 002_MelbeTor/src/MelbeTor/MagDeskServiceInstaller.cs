using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;

namespace MelbeTor  
{  
    /// <summary>
    /// RunInstaller(true) lets installutil find this class. It installs the service under
    /// LocalSystem with automatic start; the name must stay equal to the ServiceName set in
    /// MelbeTor, or the installed entry will not match the service.
    /// </summary>
    [RunInstaller(true)]  
    public class MagDeskServiceInstaller : Installer  
    {  
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;  
        private System.ServiceProcess.ServiceInstaller serviceInstaller;

        public MagDeskServiceInstaller()  
        {  
            InitializeComponent();  
        }  

        protected override void Dispose(bool disposing)  
        {  
            if (disposing && (components != null))  
            {  
                components.Dispose();  
            }  
            base.Dispose(disposing);  
        }  
        #region Component Designer generated code  
        ///   
        /// Required method for Designer support - do not modify   
        /// the contents of this method with the code editor.   
        ///   
        private void InitializeComponent()  
        {  
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();  
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();  

            this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;  
            this.serviceProcessInstaller.Password = null;  
            this.serviceProcessInstaller.Username = null;  
            this.serviceInstaller.ServiceName = "MelbeTor";  
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;  
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {  
            this.serviceProcessInstaller,  
            this.serviceInstaller});  
        }  
        #endregion  
    }  
}  
