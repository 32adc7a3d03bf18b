/*
 * Tracks the auto-update state as an icon and a text for display. CheckUpdateStatus retries on a
 * pool thread until an updater object can be obtained. On the caller's synchronization context it
 * then builds the model, subscribes to its status changes and starts a check. Each later status
 * change is mapped to an icon and a text stored in the two properties. For errors, a title and
 * detail are also derived from the model's exception or message.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Threading.Tasks;
using AutoUpdateUi;
using DorriLor.Core.Library;
using DorriLor.Core.Library.Classes;

namespace RalviDex.AutoUpdateClient
{
    public class AutoUpdateNotify
    {
        /// <summary>
        /// Stays null until the continuation in CheckUpdateStatus creates it, so null means the
        /// update flow has not been started yet.
        /// </summary>
        AutoUpdateModel autoUpdateModel;
        string _UpdateText;
        private Bitmap _UpdateIcon;

        public AutoUpdateNotify()
        {
        }
        public string UpdateText
        {
            get { return _UpdateText; }
            set { _UpdateText = value; }
        }

        public Bitmap UpdateIcon
        {
            get { return _UpdateIcon; }
            set { _UpdateIcon = value; }
        }

        public void CheckUpdateStatus()
        {
            // Initial for the first time auto update button pop up
            // TaskScheduler.FromCurrentSynchronizationContext() -> Correct limitation (Impossible to initialize a thread into the UI when calling it in a thread. With this TaskScheduler you are saying ok I will be on another thread but not more than the UI one
            if (autoUpdateModel == null)
            {
                // The loop has no attempt limit: it ends only when GetForProxyUI returns without
                // throwing, so updater is always assigned when the task returns it. Each failure
                // is logged, then the loop waits the configured delay, 5000 ms when the setting is
                // absent.
                Task.Run(async () =>
                {
                    AutoUpdater updater;
                    while (true)
                    {
                        try
                        {
                            updater = AutoUpdater.GetForProxyUI();
                            break;
                        }
                        catch (Exception e)
                        {
                            LogWriter.writeDebugMessageToLog(string.Format("Failed to retrieve update object retrying. Ex: {0}", e), "AutoUpdateNotify");
                        }

                        // Important to not loop too fast when trying to retrieve the object
                        await Task.Delay(Settings.GetInt("UI_INTERVAL_RETRY_SECOND_STARTUP_OBJECT_IN_MILLSECOND", 5000));
                    }
                    return updater;
                }).ContinueWith(
                    (updaterTask) =>
                    {
                        // Checked again because CheckUpdateStatus can be called a second time
                        // before the first continuation runs, which starts another retry task.
                        // Both continuations run on the same context, so the later one sees the
                        // model already set and skips, leaving one model and one handler
                        // subscription.
                        if (autoUpdateModel == null)
                        {
                            autoUpdateModel = new AutoUpdateModel(updaterTask.Result);
                            // The handler is attached before CheckForUpdateAsync, so status
                            // changes raised by the check are not missed.
                            autoUpdateModel.UpdateStatusChanged += AutoUpdateModel_UpdateStatusChanged;
                            autoUpdateModel.CheckForUpdateAsync();
                        }
                    },
                    TaskScheduler.FromCurrentSynchronizationContext()
                );
            }
        }

        /// <summary>
        /// Reads the status from the model rather than from the event arguments, so it always
        /// reflects the model's current state.
        /// </summary>
        private void AutoUpdateModel_UpdateStatusChanged(object sender, PropertyChangedEventArgs e)
        {
            LogWriter.writeDebugMessageToLog(string.Format("Auto update status {0}", autoUpdateModel.UpdateStatus), "AutoUpdateNotify");
            switch (autoUpdateModel.UpdateStatus)
            {
                case AutoUpdateModel.Status.Idle:
                    UpdateIcon = UpdateStrings.UPDATE_DISPLAY_ICON_IDEL;
                    UpdateText = UpdateStrings.UPDATE_DISPLAY_CLICK_TO_CHECK_UPDATE;
                    break;
                case AutoUpdateModel.Status.Checking:
                    UpdateIcon = UpdateStrings.UPDATE_DISPLAY_ICON_LOADING;
                    UpdateText = UpdateStrings.UPDATE_DISPLAY_CHECKING_UPDATE;
                    break;
                case AutoUpdateModel.Status.NoUpdateAvailable:
                    UpdateIcon = UpdateStrings.UPDATE_DISPLAY_ICON_NOUPDATE;
                    UpdateText = UpdateStrings.UPDATE_DETAIL_TITLE_UP_TO_DATE;
                    break;
                // Only the icon changes here, so the text shown during a download is whatever the
                // previous status left.
                case AutoUpdateModel.Status.Downloading:
                    UpdateIcon = UpdateStrings.UPDATE_DISPLAY_ICON_LOADING;
                    break;
                case AutoUpdateModel.Status.ReadyToApply:
                    UpdateIcon = UpdateStrings.UPDATE_DISPLAY_ICON_READY_TO_UPDATE;
                    UpdateText = UpdateStrings.UPDATE_DISPLAY_READY_TO_APPLY;
                    break;
                case AutoUpdateModel.Status.Updating:
                    UpdateIcon = UpdateStrings.UPDATE_DISPLAY_ICON_LOADING;
                    UpdateText = UpdateStrings.UPDATE_DISPLAY_UPDATEING;
                    break;
                case AutoUpdateModel.Status.UpdateFinished:
                    UpdateIcon = UpdateStrings.UPDATE_DISPLAY_ICON_NOUPDATE;
                    UpdateText = UpdateStrings.UPDATE_DISPLAY_UPDATE_FINISH;
                    break;
                // The text depends on ExceptionType: check and download errors get specific texts,
                // and any other type gets the generic error text.
                case AutoUpdateModel.Status.Error:
                    UpdateIcon = UpdateStrings.UPDATE_DISPLAY_ICON_ERROR;
                    if (autoUpdateModel.ExceptionType == AutoUpdateModel.ErrorType.CheckError)
                    {
                        UpdateText = UpdateStrings.UPDATE_DISPLAY_FAIL_TO_CHECK;
                    }
                    else if (autoUpdateModel.ExceptionType == AutoUpdateModel.ErrorType.DownloadError)
                    {
                        UpdateText = UpdateStrings.UPDATE_DISPLAY_FAIL_TO_DOWNLOAD;
                    }
                    else
                    {
                        UpdateText = UpdateStrings.UPDATE_DISPLAY_ERROR;
                    }
                    String updateErrorTitle;
                    String updateErrorDetail;
                    var updateException = autoUpdateModel.UpdateException;
                    var errorMsg = autoUpdateModel.ErrorMsg;
                    // Title and detail come from one of three sources. An exception wrapping a
                    // WebException gives a title formatted with the update location and the inner
                    // message as detail. Any other exception gives the common title with its own
                    // message. With no exception, the model's ErrorMsg is the detail.
                    if (updateException != null)
                    {
                        if (updateException.InnerException != null && updateException.InnerException is WebException)
                        {
                            updateErrorTitle = String.Format(UpdateStrings.UPDATE_DISPLAY_FAIL_TO_GET_UPDATE, autoUpdateModel.UpdateLocation);
                            updateErrorDetail = updateException.InnerException.Message;
                        }
                        else
                        {
                            updateErrorTitle = UpdateStrings.UPDATE_DISPLAY_COMMON_ERROR;
                            updateErrorDetail = updateException.Message;
                        }
                    }
                    else
                    {
                        updateErrorTitle = UpdateStrings.UPDATE_DISPLAY_COMMON_ERROR;
                        updateErrorDetail = errorMsg;
                    }
                    break;
                // UpdateFound leaves icon and text unchanged, as does any status not listed in
                // this switch.
                case AutoUpdateModel.Status.UpdateFound:
                    break;
            }
        }
    }
}
