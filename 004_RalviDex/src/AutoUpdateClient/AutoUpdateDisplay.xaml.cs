/*
 * Shows the auto-update state on one button, with its icon, text and tooltip, and lets that button
 * drive checking for and applying updates. SetVisible creates the updater in the background, wraps
 * it in an AutoUpdateModel on the caller's synchronization context, subscribes to status changes,
 * starts a first check and only then shows the control. Status changes and download progress
 * arrive as events and are moved onto the UI thread before controls are touched. A click reads the
 * same status to decide whether to check again, apply the update and shut down, or do nothing
 * while work is in progress.
 */
using AutoUpdateUi;
using DorriLor.Core.Library;
using DorriLor.Core.Library.Classes;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;
using Visibility = System.Windows.Visibility;

namespace RalviDex.AutoUpdateClient
{
    /// <summary>
    ///     Interaction logic for AutoUpdateDisplay.xaml
    /// </summary>
    public partial class AutoUpdateDisplay : UserControl
    {
        /// <summary>
        /// Passed as the tag for every log message written here.
        /// </summary>
        private const string TAG = "AutoUpdateDisplay";

        /// <summary>
        /// Stays null until the first updater is created in SetVisible, and is assigned only while
        /// it is still null, so one model serves the control from then on.
        /// </summary>
        private AutoUpdateModel updateModel;

        public AutoUpdateDisplay()
        {
            InitializeComponent();
        }

        #region UI 操作

        #region 提示文本

        /// <summary>
        ///     Ui 更新提示文字内容
        /// </summary>
        private string UpdateText
        {
            // The setter is write-only. Off the UI thread it re-posts the same assignment through
            // BeginInvoke and returns at once, so the text changes later rather than before the
            // caller continues.
            set
            {
                if (Dispatcher.CheckAccess())
                    m_button.Content = value;
                else
                    Dispatcher.BeginInvoke(new Action(() => { UpdateText = value; }));
            }
        }

        #endregion 提示文本

        #region 提示图片

        /// <summary>
        ///     Ui 更新提示图片
        /// </summary>
        private Bitmap UpdateIcon
        {
            set
            {
                // The conversion runs inside the UI-thread branch, so the WPF image is built on
                // the thread that owns m_imgIcon.
                if (Dispatcher.CheckAccess())
                    m_imgIcon.Source = ConvertToBitmapImage(value);
                else
                    Dispatcher.BeginInvoke(new Action(() => { UpdateIcon = value; }));
            }
        }

        /// <summary>
        ///     Bitmap 转 BitmapImage
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private System.Windows.Media.Imaging.BitmapImage ConvertToBitmapImage(Bitmap value)
        {
            // Bitmap and BitmapImage belong to different imaging stacks, so the bitmap is encoded
            // to PNG bytes in memory and decoded back as a WPF image.
            var ms = new MemoryStream();
            value.Save(ms, ImageFormat.Png);
            var image = new System.Windows.Media.Imaging.BitmapImage();
            // StreamSource must be set between BeginInit and EndInit. The rewind below is needed
            // because Save leaves the stream positioned after the last byte written.
            image.BeginInit();
            //根据图片的Bitmap实例对象从内存赋值到BitmapImage对象
            ms.Seek(0, SeekOrigin.Begin);
            image.StreamSource = ms;
            image.EndInit();
            return image;
        }
        #endregion

        /// <summary>
        ///     更新下载进度
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DownloadProgressChanged(object sender, AutoUpdater.DownloadProgressEventArgs e)
        {
            // Progress is shown only while the model says Downloading, so a progress event that
            // arrives after the status has moved on cannot overwrite that state's text.
            if (updateModel.UpdateStatus == AutoUpdateModel.Status.Downloading)
            {
                // The percentage is passed as the format argument. For example, 42 is inserted
                // into the localized downloading text, and the same string goes into both the
                // label and the tooltip.
                var text = string.Format(UpdateStrings.UPDATE_DISPLAY_DOWNING, e.ProgressPercentage);
                UpdateText = text;
                m_button.ToolTip = text;
            }
        }
        #endregion UI 操作

        #region 接口方法

        /// <summary>
        ///     设置可见
        /// </summary>
        public void SetVisible()
        {
            // The call does nothing if the control is already visible or a model already exists. A
            // second call made before the first background task finishes starts another creation
            // loop.
            if (!IsVisible)
            {
                if (updateModel == null)
                {
                    // Keeps trying to create the updater until it succeeds, waiting the
                    // "AUTOUPDATE_DISPLAY_DELAY" setting (default 5000 ms) between attempts, so
                    // the continuation below never sees a faulted task and updaterTask.Result does not
                    // throw.
                    Task.Run(async () =>
                    {
                        while (true)
                        {
                            try
                            {
                                var updater = AutoUpdater.GetForProxyUI();
                                // The progress handler is attached before the updater is returned,
                                // so progress from the first download is seen.
                                updater.DownloadUpdateProgressChanged += DownloadProgressChanged;
                                return updater;
                            }
                            catch (Exception ex)
                            {
                                LogWriter.writeDebugMessageToLog($"Create Updater Error:{ex}", TAG);
                            }

                            await Task.Delay(Settings.GetInt("AUTOUPDATE_DISPLAY_DELAY", 5000));
                        }
                    }).ContinueWith(updaterTask =>
                    {
                        // Checked again here because a second SetVisible call may have started its
                        // own task. The first continuation to run builds the model, and later ones
                        // do nothing.
                        if (updateModel == null)
                        {
                            // This runs on the synchronization context captured when SetVisible
                            // was called, normally the UI thread, so the context menu and
                            // Visibility can be set directly.
                            updateModel = new AutoUpdateModel(updaterTask.Result);
                            m_button.ContextMenu = new UpdateContextMenu(updateModel);
                            // The handler is subscribed before CheckForUpdateAsync so the switch
                            // to Checking is not missed. Visibility is set last, so the control
                            // appears only once it is wired up.
                            updateModel.UpdateStatusChanged += UpdateStatusChanged;
                            updateModel.CheckForUpdateAsync();
                            Visibility = Visibility.Visible;
                        }
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }
            }
        }

        #endregion 接口方法

        #region listener 区

        /// <summary>
        ///     更新界面
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateStatusChanged(object sender, PropertyChangedEventArgs e)
        {
            // Called from the model's threads as well as the UI thread. Off the UI thread the
            // whole handler is re-posted with the same arguments, as in the else branch.
            if (Dispatcher.CheckAccess())
            {
                LogWriter.writeDebugMessageToLog($"UpdateStatusChanged Update UI IsVisible: {updateModel.UpdateStatus}",
                    TAG);

                switch (updateModel.UpdateStatus)
                {
                    case AutoUpdateModel.Status.Idle:
                    {
                        UpdateIcon = UpdateStrings.UPDATE_DISPLAY_ICON_IDEL;
                        UpdateText = UpdateStrings.UPDATE_DISPLAY_CLICK_TO_CHECK_UPDATE;
                        m_button.ToolTip = UpdateStrings.UPDATE_DISPLAY_CLICK_TO_CHECK_UPDATE;
                        break;
                    }

                    case AutoUpdateModel.Status.Checking:
                    {
                        UpdateIcon = UpdateStrings.UPDATE_DISPLAY_ICON_LOADING;
                        UpdateText = UpdateStrings.UPDATE_DISPLAY_CHECKING_UPDATE;
                        m_button.ToolTip = UpdateStrings.UPDATE_DISPLAY_CHECKING_UPDATE;
                        break;
                    }

                    case AutoUpdateModel.Status.NoUpdateAvailable:
                    {
                        UpdateIcon = UpdateStrings.UPDATE_DISPLAY_ICON_NOUPDATE;
                        UpdateText = UpdateStrings.UPDATE_DETAIL_TITLE_UP_TO_DATE;
                        m_button.ToolTip = UpdateStrings.UPDATE_DETAIL_TITLE_UP_TO_DATE;
                        break;
                    }

                    // Only the icon changes here; the label and tooltip for this state come from
                    // DownloadProgressChanged.
                    case AutoUpdateModel.Status.Downloading:
                    {
                        UpdateIcon = UpdateStrings.UPDATE_DISPLAY_ICON_LOADING;
                        break;
                    }

                    case AutoUpdateModel.Status.ReadyToApply:
                    {
                        UpdateIcon = UpdateStrings.UPDATE_DISPLAY_ICON_READY_TO_UPDATE;
                        UpdateText = UpdateStrings.UPDATE_DISPLAY_READY_TO_APPLY;
                        m_button.ToolTip = UpdateStrings.UPDATE_DISPLAY_READY_TO_APPLY;
                        break;
                    }

                    case AutoUpdateModel.Status.Updating:
                    {
                        UpdateIcon = UpdateStrings.UPDATE_DISPLAY_ICON_LOADING;
                        UpdateText = UpdateStrings.UPDATE_DISPLAY_UPDATEING;
                        m_button.ToolTip = UpdateStrings.UPDATE_DISPLAY_UPDATEING;
                        break;
                    }

                    case AutoUpdateModel.Status.UpdateFinished:
                    {
                        UpdateIcon = UpdateStrings.UPDATE_DISPLAY_ICON_NOUPDATE;
                        UpdateText = UpdateStrings.UPDATE_DISPLAY_UPDATE_FINISH;
                        m_button.ToolTip = UpdateStrings.UPDATE_DISPLAY_UPDATE_FINISH;
                        break;
                    }

                    case AutoUpdateModel.Status.Error:
                    {
                        UpdateIcon = UpdateStrings.UPDATE_DISPLAY_ICON_ERROR;
                        // The model's error message is the default tooltip, while the label
                        // reflects only the error type.
                        var toolTip = updateModel.ErrorMsg;
                        // CheckError with Error status means the check failed, DownloadError
                        // means the download failed, and any other type gets the generic error
                        // text.
                        if (updateModel.ExceptionType ==
                            AutoUpdateModel.ErrorType.CheckError)
                            UpdateText = UpdateStrings.UPDATE_DISPLAY_FAIL_TO_CHECK;
                        else if (updateModel.ExceptionType ==
                                 AutoUpdateModel.ErrorType.DownloadError)
                            UpdateText = UpdateStrings.UPDATE_DISPLAY_FAIL_TO_DOWNLOAD;
                        else UpdateText = UpdateStrings.UPDATE_DISPLAY_ERROR;

                        var ex = updateModel.UpdateException;
                        if (ex != null)
                        {
                            // A WebException as the inner exception replaces the tooltip with a
                            // message that names UpdateLocation, in place of the raw error text.
                            if (ex.InnerException != null)
                                if (ex.InnerException is System.Net.WebException)
                                    toolTip = string.Format(UpdateStrings.UPDATE_DISPLAY_FAIL_TO_GET_UPDATE,
                                        updateModel.UpdateLocation);
                        }

                        m_button.ToolTip = toolTip;
                        break;
                    }

                    // No display change is made for UpdateFound, so the previous state's icon and
                    // text stay until the next status.
                    case AutoUpdateModel.Status.UpdateFound:
                    {
                        break;
                    }
                }
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() => { UpdateStatusChanged(sender, e); }));
            }
        }
        #endregion listener 区

        #region button click 区
        /// <summary>
        /// Decides the action from the model's current status, which the handler above also shows.
        /// Idle, NoUpdateAvailable and Error start a new check; ReadyToApply asks before applying.
        /// </summary>
        private void m_button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            switch (updateModel.UpdateStatus)
            {
                //进行检查更新
                case AutoUpdateModel.Status.Idle:
                {
                    updateModel.CheckForUpdateAsync();
                    break;
                }

                //进行检查更新
                case AutoUpdateModel.Status.NoUpdateAvailable:
                {
                    updateModel.CheckForUpdateAsync();
                    break;
                }

                //应用更新
                case AutoUpdateModel.Status.ReadyToApply:
                {
                    // Any answer other than Yes, including closing the dialog, leaves the update
                    // pending so it can be applied on a later click.
                    if (MessageBox.ShowQuestion(UpdateStrings.UPDATE_DISPLAY_APPLY_UPDATE_QUESTION) !=
                        System.Windows.Forms.DialogResult.Yes) break;
                    updateModel.ApplyUpdate();
                    // The application is shut down right after ApplyUpdate returns, so the running
                    // program is not left open while the update is applied.
                    System.Windows.Application.Current.Shutdown();
                    break;
                }

                //检查更新
                case AutoUpdateModel.Status.Error:
                {
                    updateModel.CheckForUpdateAsync();
                    break;
                }

                //进度中不做操作
                case AutoUpdateModel.Status.Checking:
                // In these states a check, download or install is running or has just ended, so
                // clicks are ignored and cannot start a second operation over the running one.
                case AutoUpdateModel.Status.UpdateFound:
                case AutoUpdateModel.Status.Downloading:
                case AutoUpdateModel.Status.Updating:
                case AutoUpdateModel.Status.UpdateFinished:
                {
                    break;
                }
            }
        }
        #endregion
    }
}
