/*
 * Wraps an AutoUpdater controller in a state machine that it exposes as UpdateStatus, raising
 * UpdateStatusChanged on every assignment so a view can follow progress. The controller's events
 * drive the transitions. UpdateFoundHandler compares the running assembly's version with the
 * offered one and records the display data. The check-completed handler then starts a download
 * only if status is already UpdateFound, and download completion moves to ReadyToApply.
 * ApplyUpdate hands over to the controller, and UpdateStarting starts a background poll of the
 * assembly file until it reports the expected version. Failures from any stage pass through
 * SetException, which picks a user message and sets Error.
 */
using DorriLor.Core.Library;
using DorriLor.Core.Library.Classes;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Collections.Generic;
using RalviDex.Classes;
using AutoUpdateUi;

namespace RalviDex.AutoUpdateClient
{
    public class AutoUpdateModel
    {
        /// <summary>
        /// Display strings filled by the handlers below: errorMsg by SetException, version,
        /// publishDate and size by UpdateFoundHandler; updateDetails is only set through the public
        /// UpdateInfo setter.
        /// </summary>
        private string errorMsg;
        private string publishDate;
        private string size;
        private string updateDetails;
        private string version;
        /// <summary>
        /// Backing delegate for the custom UpdateStatusChanged event; it stays null until the first
        /// subscriber is added, which is why the setter checks it.
        /// </summary>
        private PropertyChangedEventHandler updateStatusChangedDelegate;

        /// <summary>
        /// Number of polls in CheckUpdateFinished; with a 60-second sleep before each one, the wait
        /// for a new version lasts about ten minutes at most.
        /// </summary>
        private const int APPLY_UPDATE_RETRY_TIMEOUT = 10;

        private Exception updateException;
        private ErrorType exceptionType;

        //controller
        private readonly AutoUpdater controller;
        private Status updateStatus;

        /// <summary>
        /// The four controller subscriptions are made once here and are not removed anywhere in
        /// this class, so the handlers run for as long as the controller raises events.
        /// </summary>
        public AutoUpdateModel(AutoUpdater controller)
        {
            this.controller = controller;
            this.controller.CheckForUpdateCompleted += CheckForUpdateCompletedHandler;
            this.controller.DownloadUpdateCompleted += DownloadUpdateCompletedHandler;
            this.controller.UpdateFound += UpdateFoundHandler;
            this.controller.UpdateStarting += UpdateStartingHandler;
        }

        public enum ErrorType
        {
            /// <summary>
            /// Describes an error that occurred while checking for updates.
            /// </summary>
            CheckError,

            /// <summary>
            /// Describes an error that occurred while downloading an update.
            /// </summary>
            DownloadError,

            /// <summary>
            /// Describes an error that occurred while applying an update.
            /// </summary>
            UpdateError
        }

        public enum Status
        {
            /// <summary>
            /// Describes a stopped state.
            /// </summary>
            Idle,

            /// <summary>
            /// Describes an asynchronous check for update.
            /// </summary>
            Checking,

            /// <summary>
            /// Describes an update being found.
            /// </summary>
            UpdateFound,

            /// <summary>
            /// Describes an update being not found.
            /// </summary>
            NoUpdateAvailable,

            /// <summary>
            /// Describes an asynchronous download of an update package.
            /// </summary>
            Downloading,

            /// <summary>
            /// Describes a ready state to apply update.
            /// </summary>
            ReadyToApply,

            /// <summary>
            /// Describes an update is applying.
            /// </summary>
            Updating,

            /// <summary>
            /// Describes an update is done applying.
            /// </summary>
            UpdateFinished,

            /// <summary>
            /// Describes an error occurred.
            /// </summary>
            Error
        }

        public string CurrentVersion
        {
            get
            {
                //Convert the version with ToString(4), which includes the revision number.
                return controller.CurrentVersion.ToString(4);
            }
        }

        public string ErrorMsg
        {
            get { return errorMsg; }
            private set { errorMsg = value; }
        }

        /// <summary>
        /// Determines the type of error that occurred.
        /// </summary>
        public ErrorType ExceptionType => exceptionType;

        /// <summary>
        /// Indicates if the controller object is busy.
        /// </summary>
        public bool IsBusy => controller.IsBusy;

        public string Published
        {
            get { return publishDate; }
            private set { publishDate = value; }
        }

        public string Size
        {
            get { return size; }
            private set { size = value; }
        }

        /// <summary>
        /// Contains an <see cref="Exception"/> that occurred during update process.
        /// </summary>
        public Exception UpdateException => updateException;

        public string UpdateInfo
        {
            get { return updateDetails; }
            set { updateDetails = value; }
        }

        /// <summary>
        /// Current location of the update checking.
        /// </summary>
        public string UpdateLocation => controller.UpdateLocation;

        /// <summary>
        /// Determines an updater state.
        /// </summary>
        public Status UpdateStatus
        {
            get { return updateStatus; }
            private set
            {
                updateStatus = value;
                // Fires on every assignment, even when the value is unchanged, and on whichever
                // thread assigns, including the background task started by UpdateStartingHandler.
                if (updateStatusChangedDelegate != null)
                {
                    updateStatusChangedDelegate.Invoke(this, new PropertyChangedEventArgs("UpdateStatus"));
                }
            }
        }

        public string Version
        {
            get { return version; }
            private set { version = value; }
        }

        /// <summary>
        /// Detects when <see cref="UpdateStatus"/> change.
        /// </summary>
        public event PropertyChangedEventHandler UpdateStatusChanged
        {
            add { updateStatusChangedDelegate += value; }
            remove { updateStatusChangedDelegate -= value; }
        }

        /// <summary>
        /// Applies an update to the entry assembly.
        /// </summary>
        public void ApplyUpdate()
        {
            // A second call while the controller is busy is ignored; otherwise the pipe notice is
            // sent before the controller applies the update, and a failure in either step is
            // reported as UpdateError.
            if (IsBusy)
            {
                return;
            }

            try
            {
                PipeClient.SendApplicationExitedbyUser();
                controller.ApplyUpdate();
            }
            catch (Exception ex)
            {
                SetException(ex, ErrorType.UpdateError);
            }
        }

        /// <summary>
        /// Cancels any asynchronous operation.
        /// </summary>
        public void CancelAsync()
        {
            // Idle is announced before cancelling, and the completion handlers return early on
            // cancelled results, so this Idle is not overwritten when the cancelled operation
            // reports back.
            UpdateStatus = Status.Idle;
            if (IsBusy)
            {
                controller.CancelAsync();
            }
        }

        /// <summary>
        /// Checks asynchronous for a new version.
        /// </summary>
        public void CheckForUpdateAsync()
        {
            if (IsBusy)
            {
                return;
            }

            // Checking is set before the call, so a synchronous failure moves the status on to
            // Error afterwards.
            UpdateStatus = Status.Checking;

            try
            {
                controller.CheckForUpdateAsync();
            }
            catch (Exception ex)
            {
                // CancelAsync sets Idle, but SetException runs next and overwrites it, so the
                // final status is still Error.
                if (IsBusy)
                {
                    CancelAsync();
                }

                SetException(ex, ErrorType.CheckError);
            }
        }

        private void CheckForUpdateCompletedHandler(object sender, AutoUpdater.CompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                return;
            }

            if (e.Error == null)
            {
                //No updates were available.
                AutoUpdater updater = sender as AutoUpdater;
                if (updater == null || updater.LatestVersion == null || updater.LatestVersion.Equals(updater.CurrentVersion))
                {
                    UpdateStatus = Status.NoUpdateAvailable;
                    return;
                }

                //We have an update waiting to be downloaded.
                if (UpdateStatus == Status.UpdateFound)
                {
                    // Downloads only when UpdateFoundHandler has already set UpdateFound; if it
                    // set NoUpdateAvailable or UpdateFinished, the check simply ends in that
                    // state.
                    UpdateStatus = Status.Downloading;
                    DownloadUpdateAsync();
                }
            }
            else //An error has ocurred.
            {
                SetException(e.Error, ErrorType.CheckError);
            }
        }

        /// <summary>
        /// Runs on the task started by UpdateStartingHandler. It re-reads the version stamped in
        /// the assembly file once a minute until it reaches the Version recorded from the update
        /// offer, or the tries run out.
        /// </summary>
        private void CheckUpdateFinished(object state)
        {
            string assemblyLocation = state as string;
            if (assemblyLocation == null)
            {
                // A null or non-string state falls back to the location of the executing assembly.
                assemblyLocation = Assembly.GetExecutingAssembly().Location;
            }
          
            LogWriter.writeDebugMessageToLog(String.Format("Next version will be updated [" + assemblyLocation), "AutoUpdateModel");

            int triesLeft = APPLY_UPDATE_RETRY_TIMEOUT;
            String current_version = null;
            while (triesLeft > 0)
            {
                try
                {
                    // The sleep comes before each read, so the first read happens a minute after
                    // the update starts.
                    Thread.Sleep(60000);

                    AssemblyName aName = AssemblyName.GetAssemblyName(assemblyLocation);
                    current_version = aName.Version.ToString();

                    int? compare_result = CompareVersion(current_version, this.Version);
                    if (compare_result != null && compare_result >= 0)
                    {
                        UpdateStatus = Status.UpdateFinished;
                        // Break leaves triesLeft at 1 or more, so the timeout branch below runs only when
                        // every try has failed.
                        break; 
                    }
                }
                catch (Exception ex)
                {
                    // A failed read still costs one try, but it does not end the loop.
                    LogWriter.writeDebugMessageToLog(String.Format("Error while waiting for update check: {0}", ex.ToString()), "AutoUpdateModel");
                }
                triesLeft--;
            }

            if (triesLeft == 0)
            {
                LogWriter.writeDebugMessageToLog(String.Format("Timeout to update client"), "AutoUpdateModel");
                LogWriter.writeDebugMessageToLog(String.Format("Expected version {0}, current version {1}", this.Version, current_version), "AutoUpdateModel");
                // After a timeout, a missing expected or observed version is still reported as
                // finished, while two known but different versions return the model to Idle.
                if (this.Version == null || current_version == null)
                {
                    UpdateStatus = Status.UpdateFinished;
                }
                else
                {
                    UpdateStatus = Status.Idle;
                }
            }
        }
        /// <summary>
        /// Asynchronous for a download update.
        /// </summary>
        private void DownloadUpdateAsync()
        {
            // Returning here leaves whatever status the caller set, which is Downloading when
            // called from the check-completed handler.
            if (IsBusy)
            {
                return;
            }

            UpdateStatus = Status.Downloading;

            try
            {
                // The returned task is not awaited, so only exceptions thrown before the call
                // returns reach the catch below; the download's outcome arrives through
                // DownloadUpdateCompletedHandler.
                controller.DownloadUpdateAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                if (IsBusy)
                {
                    CancelAsync();
                }

                SetException(ex, ErrorType.DownloadError);
            }
        }

        private void DownloadUpdateCompletedHandler(object sender, AutoUpdater.CompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                return;
            }

            if (e.Error == null)
            {
                // The model then waits in ReadyToApply until ApplyUpdate is called.
                UpdateStatus = Status.ReadyToApply;
            }
            else
            {
                SetException(e.Error, ErrorType.DownloadError);
            }
        }

        /// <summary>
        /// A null exception changes nothing, not even the status. When the real cause is wrapped as
        /// an inner WebException, the message names UpdateLocation. The exception and type are
        /// stored before Error is announced, so subscribers can read them when the event fires.
        /// </summary>
        private void SetException(Exception ex, ErrorType type)
        {
            if (ex == null)
            {
                return;
            }

            switch (type)
            {
                case ErrorType.CheckError:
                    if (ex.InnerException is WebException)
                    {
                        ErrorMsg = String.Format(UpdateStrings.UPDATE_DISPLAY_FAIL_TO_CHECK_UPDATE_MSG, UpdateLocation);
                    }
                    else
                    {
                        ErrorMsg = UpdateStrings.UPDATE_DISPLAY_FAIL_TO_CHECK;
                    }
                    break;
                case ErrorType.DownloadError:
                    if (ex.InnerException is WebException)
                    {
                        ErrorMsg = String.Format(UpdateStrings.UPDATE_DISPLAY_FAIL_TO_DOWNLOAD_UPDATE_MSG, UpdateLocation);
                    }
                    else
                    {
                        ErrorMsg = UpdateStrings.UPDATE_DISPLAY_FAIL_TO_DOWNLOAD;
                    }
                    break;
                case ErrorType.UpdateError:
                    ErrorMsg = UpdateStrings.UPDATE_DISPLAY_FAIL_TO_APPLY_UPDATE;
                    break;
            }

            updateException = ex;
            exceptionType = type;
            UpdateStatus = Status.Error;

        }

        int? CompareVersion(string v1, string v2)
        {
            if (v1==null || v2 == null)
            {
                return null;
            }

            List<String> v1_list = new List<string>();
            List<String> v2_list = new List<string>();

            v1_list.AddRange(v1.Split('.'));
            v2_list.AddRange(v2.Split('.'));

            while (v1_list.Count > v2_list.Count)
            {
                v2_list.Add("0");
            }
            while (v1_list.Count < v2_list.Count)
            {
                v1_list.Add("0");
            }

            for (int i = 0; i < v1_list.Count;i++)
            {
                int i1, i2;

                if (!Int32.TryParse(v1_list[i], out i1))
                {
                    return null;
                }
                if (!Int32.TryParse(v2_list[i], out i2))
                {
                    return null;
                }

                if (i1 > i2)
                {
                    return 1;
                }
                if (i1 < i2)
                {
                    return -1;
                }
            }
            return 0;
        }

        private void UpdateFoundHandler(object sender, AutoUpdater.UpdateFoundEventArgs e)
        {
            // Reads the version stamped in the assembly file on disk, not the controller's
            // CurrentVersion, and skips the offer when that version is equal or newer.
            string assemblyLocation = Assembly.GetExecutingAssembly().Location;

            AssemblyName aName = AssemblyName.GetAssemblyName(assemblyLocation);
            string current_version = aName.Version.ToString();

            string version_available = e.Version.ToString();
            int? compare_result = CompareVersion(current_version, version_available);

            if (compare_result != null && compare_result >=0 )
            {
                //current version is equal or bigger
                UpdateStatus = Status.UpdateFinished;
                return; 
            }

            // A zero or negative file size counts as no package. Otherwise the size is shown in
            // MiB with two decimals; for example, 1572864 bytes gives 1572864 / 1048576 = 1.5,
            // shown as "1.50".
            if (e.FileSize > 0)
            {
                UpdateStatus = Status.UpdateFound;
                // This string is the target version that CheckUpdateFinished later compares
                // against the file's version.
                Version = e.Version.ToString(4);
                Published = e.PostedDate.ToString(CultureInfo.CurrentCulture);
                Size = String.Format("{0:0.00}", e.FileSize / 1048576.0);
            }
            else
            {
                UpdateStatus = Status.NoUpdateAvailable;
                LogWriter.writeDebugMessageToLog(String.Format("Updates not found: Version= {0}, PostedDate= {1}, FileSize= {2}", e.Version, e.PostedDate, e.FileSize), "AutoUpdateModel");
            }
        }

        private void UpdateStartingHandler(object sender, AutoUpdater.UpdateStartingEventArgs e)
        {
            // The assembly location is read here on the event's thread and passed as the task
            // state, so CheckUpdateFinished polls that same file.
            UpdateStatus = Status.Updating;

            string assemblyLocation = Assembly.GetExecutingAssembly().Location;

            // The task runs on the thread pool, so the status changes it makes raise
            // UpdateStatusChanged off the calling thread.
            Task.Factory.StartNew(CheckUpdateFinished, assemblyLocation);

        }
    }
}
