using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Security.Principal;
using System.Collections.Generic;
using System.ServiceProcess;
using DorriLor.Core.Library;
using DorriLor.Core.Library.Classes;
using MelbeTor.Classes;
using System.Management;

namespace MelbeTor  
{  
    /// <summary>
    /// Windows service that answers logon and logoff by keeping one ActiveUsers entry per logon in
    /// MyUsers, and that stops every Worker in workerlist when the service stops.
    /// </summary>
    public class MelbeTor : ServiceBase  
    {
        private System.ComponentModel.IContainer components;

        //global thread cancellation token
        private CancellationTokenSource _tokenSource = new CancellationTokenSource();
        public MelbeTor()  
        {  
            InitializeComponent();
            // Enable this property
            // to allow detection of logon and logoff events.  
            this.CanHandleSessionChangeEvent = true;
        }

        /// <summary>
        /// store appends without checking for an existing entry for the session, and remove takes
        /// out only the first match.
        /// </summary>
        public List<ActiveUsers> MyUsers = new List<ActiveUsers>();  
        public List<Worker> workerlist = new List<Worker>();
        
        /// <summary>
        /// Steps run in order and a throw skips all later ones. The exception is only logged, so
        /// the service still comes up as running even if the pipe, event source or powershell
        /// service step failed.
        /// </summary>
        protected override void OnStart(string[] args)  
        {
            try
            {
                //fetch all user vars for easier access and debugging
                RegistryWorker.getServiceRegSettings();

                //write debugmod status to log
                LogWriter.writemessageToLog("Debugmod active: " + CoreGlobalVari.IsDebug.ToString(), "MelbeTor");

                //write debug message to log when debugmod is on
                LogWriter.writeDebugMessageToLog("Debugmod on", "MelbeTor");

                //start listing to the magellan pipe
                new PipeClass(this).StartListeningPipes();

                //00-valid check eventlog
                CheckEventSource();

                //01 start posh service if inactive
                StartPoshService();

                //02 start the update task off the start thread, so OnStart does not wait for it, and install the browser extensions
                Task.Run(() => StartUpdateTask());
                StartExtensionInstaller();

                //03 write iebrowseremulation for sent keys into registry
                RegistryWorker.SetIEAppBrowserEmulation();

            }
            catch(Exception ex)
            {
                LogWriter.writemessageToLog("Exception occured: " + ex.Message, "MelbeTor");
            }
            
        }

        /// <summary>
        /// EventLog.CreateEventSource takes the source first and the log second, so this registers
        /// a source named by _sourceName inside a log named "MagellanService". Creating a source
        /// needs administrative rights, which the LocalSystem account from the installer has. The
        /// entry with event id 100 is written on every start, not only on first creation.
        /// </summary>
        private void CheckEventSource()
        {
            // set up values for starting of application
            string _sourceName = "MelbeTor Log Source";
            string _logName = "MagellanService";
            string _TextEntry = "Service start was successful";
            //check if event source already exists, if not it creats it and writes a log entry to MagellanService. 
            if (!EventLog.SourceExists(_sourceName))
            {
                EventLog.CreateEventSource(_sourceName, _logName);

            } // end of source check

            EventLog.WriteEntry(_sourceName, _TextEntry, EventLogEntryType.Information, 100);

        }

        //start automatic updates
        private void StartUpdateTask()
        {
            //starts updatecheck
            try
            {
                AutoUpdater updater = AutoUpdater.Create(_tokenSource.Token);
                updater.Update();

            }
            catch(Exception ex)
            {
                LogWriter.writemessageToLog("Error occured during Updatetask: " + ex.Message, "MelbeTor");
            }
        } //end of updatetask

        //method checks extension presence
        private void StartExtensionInstaller()
        {
            //method checks if extensions are installed and installs them
            try
            {
                LogWriter.writeDebugMessageToLog("entering extension start method" , "MelbeTor");

                //fill the list of installed browsers that the installation methods read
                RegistryWorker.GetInstalledBrowsers();

                //call class extension installation methods for chrome and firefox here
                ExtensionInstaller.InstallChromeExtension();
                ExtensionInstaller.InstallFireExtension();

            }
            catch(Exception ex)
            {
                LogWriter.writeDebugMessageToLog("Exception at start extension installer: "+ ex.Message, "MelbeTor");
            }
        }
        //method starts posh service
        private void StartPoshService()
        {
            try
            {
                LogWriter.writeDebugMessageToLog("Looking for powershell service", "MelbeTor");
                //check if service already running
                using (ServiceController sc = new ServiceController("MagellanPoshService"))
                {
                    // Only a fully stopped service is started; one that is pending or paused is
                    // left as it is. If the service is not installed, reading Status throws and
                    // the catch below logs it.
                    if(sc.Status == ServiceControllerStatus.Stopped)
                    {
                        //start posh service
                        LogWriter.writemessageToLog("Trying to start powershell service", "MelbeTor");

                        sc.Start();
                        // This blocks OnStart for up to 20 seconds; on timeout a TimeoutException
                        // goes to the catch below.
                        sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 20));
                        //check result
                        LogWriter.writemessageToLog("Powershell service status: " + sc.Status.ToString(), "MelbeTor");
                    }

                }

            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Exception starting posh service:  " + ex.Message, "MelbeTor");
            }
        }
        //end of method

        protected override void OnStop()  
        {  
            // Workers are stopped before the shared token is cancelled. workerlist is null
            // afterwards, so any later use needs a null check.
            LogWriter.writemessageToLog("Stopping of MelbeTor.", "MelbeTor");


            //clean up all current jobs
            foreach (var work in workerlist)
            {
                work.StopWork();
            }

            //calls global cancel token to stop threads
            _tokenSource.Cancel();


            this.workerlist = null;  
            
           
        }  
        /// <summary>
        /// Only logon and logoff are handled; lock, unlock and remote connect events are ignored.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)  
        {  
            switch (changeDescription.Reason){  
                case SessionChangeReason.SessionLogon:  
                    store(changeDescription.SessionId);  
                    break;  
                case SessionChangeReason.SessionLogoff:  
                    remove(changeDescription.SessionId);  

                    break;  
            }  
        }  
        /// <summary>
        /// Ids above 80000 are mapped to session 0; remove applies the same mapping so its lookup
        /// matches the stored id.
        /// </summary>
        private void store(int Sid)  
        {
            // Intufacing Session 0 issue (https://docs.microsoft.com/en-us/archive/blogs/winsdk/session-0-isolation-and-the-loader-lock)
            if (Sid > 80000)
                Sid = 0;

            ActiveUsers activeUser = new ActiveUsers()  
            {  
                _SessionID = Sid,  
                _userDomain = SessionIDtoUser.GetUsername(Sid,true),  
                _userNoDomain = SessionIDtoUser.GetUsername(Sid,false)  
            };
            LogWriter.writeDebugMessageToLog("Storing User " + activeUser._userDomain, "MelbeTor");
            MyUsers.Add(activeUser);
            
            
            
            LogWriter.writeDebugMessageToLog("Starting User session", "MelbeTor");
            LogWriter.writeDebugMessageToLog("User session stored", "MelbeTor");
        }  
        private void remove(int Sid)  
        {

            // Intufacing Session 0 issue (https://docs.microsoft.com/en-us/archive/blogs/winsdk/session-0-isolation-and-the-loader-lock)
            if (Sid > 80000)
                Sid = 0;

            try
            {
                // First throws when no entry exists for the session, and the empty catch then ends
                // the method, so a logoff with no stored logon changes nothing.
                ActiveUsers activeUser = MyUsers.Where(c => c._SessionID == Sid).First();  
                MyUsers.Remove(activeUser);
                // FirstOrDefault yields null when no worker has this session, and Remove(null)
                // just returns false. The worker is only dropped from the list; StopWork is not
                // called here.
                this.workerlist.Remove(this.workerlist.FirstOrDefault(c => c.SessionID == Sid));  
                LogWriter.writeDebugMessageToLog(activeUser._userDomain + " removed and cancelled from list.", "MelbeTor");
            }
            catch
            {  
            }  
        }  
        protected override void Dispose(bool disposing)  
        {  
            if (disposing)  
            {  
                if (components != null)  
                {  
                    components.Dispose();  
                }  
            }  
            base.Dispose(disposing);  
        }  

        private void InitializeComponent()
        {
            this.CanHandleSessionChangeEvent = true;
            this.ServiceName = "MelbeTor";
        }
    }  
}  
