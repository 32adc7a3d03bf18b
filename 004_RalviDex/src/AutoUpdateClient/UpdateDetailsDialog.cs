using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using AutoUpdateUi;

namespace RalviDex.AutoUpdateClient
{
    /// <summary>
    /// Dialog, that shows details like error messages or update progress.
    /// </summary>
    public class UpdateDetailsDialog : Form
    {
        /// <summary>
        /// Panel for showing errors. Only visible in case of an error.
        /// </summary>
        private readonly ErrorInfoPanel errorInfoPanel;

        /// <summary>
        /// The update model, whose status is shown by the dialog.
        /// </summary>
        private readonly AutoUpdateModel model;

        /// <summary>
        /// Panel for showing update progress. Only visible, if an update is in progress.
        /// </summary>
        private readonly UpdateInfoPanel updateInfoPanel;

        /// <summary>
        /// Panel, that informs about updates. Only visible, if the application is up to date.
        /// </summary>
        private readonly UpToDateInfoPanel upToDateInfoPanel;

        /// <summary>
        /// see <see cref="UpdateDetailsDialog.Dispose(bool)"/>
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Table panel holding the title label and the custom panel outlet.
        /// </summary>
        private System.Windows.Forms.TableLayoutPanel sharedTablePanel;

        /// <summary>
        /// Table panel holding the current custom panel.
        /// </summary>
        private System.Windows.Forms.TableLayoutPanel customPanelOutlet;

        /// <summary>
        /// Text label on the top of the dialog.
        /// </summary>
        private System.Windows.Forms.Label detailsText;

        /// <summary>
        /// Constructor of the <see cref="UpdateDetailsDialog"/> dialog class.
        /// </summary>
        /// <param name="model">The <see cref="AutoUpdateModel"/> model.</param>
        public UpdateDetailsDialog(AutoUpdateModel model)
        {
            // InitializeComponent must run before the handler is subscribed, because the handler
            // writes to detailsText and customPanelOutlet, which are null until then.
            this.InitializeComponent();
            this.model = model;
            this.model.UpdateStatusChanged += this.ModelOnPropertyChanged;
            // The three panels are built once and then swapped in and out through CustomPanel, so
            // each keeps its state across status changes.
            this.updateInfoPanel = new UpdateInfoPanel(this.model);
            this.updateInfoPanel.SetCloseButtonClickEvent(this.OnClose);
            this.updateInfoPanel.SetUpdateButtonClickEvent(this.OnUpdate);
            this.upToDateInfoPanel = new UpToDateInfoPanel(this.model);
            this.upToDateInfoPanel.SetCancelButtonClickEvent(this.OnCancel);
            this.upToDateInfoPanel.SetCheckUpdateButtonClickEvent(this.OnRetry);
            this.upToDateInfoPanel.SetCloseButtonClickEvent(this.OnClose);
            this.errorInfoPanel = new ErrorInfoPanel(this.model);
            this.errorInfoPanel.SetRetryButtonClickEvent(this.OnRetry);
            this.errorInfoPanel.SetCancelButtonClickEvent(this.OnCancel);
            this.errorInfoPanel.SetCloseButtonClickEvent(this.OnClose);
        }


        private void OnCancel(object sender, EventArgs e)
        {
            this.model.CancelAsync();
        }

        private void OnRetry(object sender, EventArgs e)
        {
            // Any running operation is cancelled before the new check is requested.
            this.model.CancelAsync();
            this.model.CheckForUpdateAsync();
        }

        private void OnClose(object sender, EventArgs eventArgs)
        {
            // The dialog is hidden rather than closed, so the same instance can be shown again
            // with its panels and model subscription intact.
            this.Hide();
        }

        private void OnUpdate(object sender, EventArgs eventArgs)
        {
            this.model.ApplyUpdate();
        }

        /// <summary>
        /// Called, when the <see cref="AutoUpdateModel"/> changes.
        /// </summary>
        /// <param name="sender">The model.</param>
        /// <param name="e">Argument of the event.</param>
        private void ModelOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only "UpdateStatus" is handled. Changes to any other property leave the dialog
            // unchanged.
            switch (e.PropertyName)
            {
                case "UpdateStatus":
                    switch (this.model.UpdateStatus)
                    {
                        case AutoUpdateModel.Status.Checking:
                            this.detailsText.Text = UpdateStrings.UPDATE_DETAIL_TITLE_CHECKING_UPDATE;
                            // UpdateInfo is cleared so the result of an earlier check does not
                            // linger while the new one runs.
                            this.model.UpdateInfo = "";
                            this.CustomPanel = this.upToDateInfoPanel;
                            break;
                        case AutoUpdateModel.Status.NoUpdateAvailable:
                            this.detailsText.Text = UpdateStrings.UPDATE_DETAIL_TITLE_UP_TO_DATE;
                            // UpdateInfo is set to the same text as the title.
                            this.model.UpdateInfo = UpdateStrings.UPDATE_DETAIL_TITLE_UP_TO_DATE;
                            this.CustomPanel = this.upToDateInfoPanel;
                            break;
                        case AutoUpdateModel.Status.Downloading:
                            this.detailsText.Text = UpdateStrings.UPDATE_DETAIL_TITLE_DOWNLOADING_UPDATE;
                            this.CustomPanel = this.updateInfoPanel;
                            break;
                        case AutoUpdateModel.Status.ReadyToApply:
                            this.detailsText.Text = UpdateStrings.UPDATE_DETAIL_TITLE_APPLY_UPDATE;
                            this.CustomPanel = this.updateInfoPanel;
                            break;
                        case AutoUpdateModel.Status.Updating:
                            // Title and panel are left as they were, so the next Show displays
                            // this last state until another status arrives.
                            this.Hide();
                            break;

                        // These statuses leave the title and panel unchanged.
                        case AutoUpdateModel.Status.UpdateFound:
                        case AutoUpdateModel.Status.UpdateFinished:
                            break;
                        case AutoUpdateModel.Status.Error:
                            this.CustomPanel = this.errorInfoPanel;
                            this.detailsText.Text = UpdateStrings.UPDATE_DETAIL_TITLE_ERROR;
                            break;
                    }

                    break;
            }
        }

        /// <summary>
        /// Sets the current, custom panel, that shows information according to the current update status.
        /// </summary>
        private Control CustomPanel
        {
            set
            {
                // Controls.Clear removes the current panel without disposing it, so the same
                // instance can be added again later. Exactly one panel occupies cell (0, 0) at any
                // time.
                this.customPanelOutlet.Controls.Clear();
                this.customPanelOutlet.Controls.Add(value, 0, 0);
            }
        }

        /// <summary>
        /// called, if the user or the program close the form. Makes sure, that the dialog is hidden when the user closes it.
        /// </summary>
        /// <param name="sender">The form.</param>
        /// <param name="e">Argument of the event.</param>
        private void DetailsDialogFormClosing(object sender, FormClosingEventArgs e)
        {
            // A close from the user or from code (Close) is cancelled, so the form is only hidden then.
            // Application exit, the end of the Windows session and the other reasons close it.
            if (e.CloseReason != CloseReason.UserClosing)
            {
                return;
            }
            this.Hide();
            e.Cancel = true;
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.sharedTablePanel = new System.Windows.Forms.TableLayoutPanel();
            this.customPanelOutlet = new System.Windows.Forms.TableLayoutPanel();
            this.detailsText = new System.Windows.Forms.Label();
            this.sharedTablePanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // sharedTablePanel
            // 
            this.sharedTablePanel.AutoSize = true;
            this.sharedTablePanel.ColumnCount = 1;
            this.sharedTablePanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.sharedTablePanel.Controls.Add(this.customPanelOutlet, 0, 1);
            this.sharedTablePanel.Controls.Add(this.detailsText, 0, 0);
            this.sharedTablePanel.Location = new System.Drawing.Point(5, 9);
            this.sharedTablePanel.Name = "sharedTablePanel";
            this.sharedTablePanel.RowCount = 2;
            this.sharedTablePanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.sharedTablePanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.sharedTablePanel.Size = new System.Drawing.Size(360, 23);
            this.sharedTablePanel.TabIndex = 1;
            // 
            // customPanelOutlet
            // 
            this.customPanelOutlet.AutoSize = true;
            this.customPanelOutlet.ColumnCount = 1;
            this.customPanelOutlet.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.customPanelOutlet.Location = new System.Drawing.Point(0, 23);
            this.customPanelOutlet.Margin = new System.Windows.Forms.Padding(0);
            this.customPanelOutlet.Name = "customPanelOutlet";
            this.customPanelOutlet.RowCount = 1;
            this.customPanelOutlet.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.customPanelOutlet.Size = new System.Drawing.Size(0, 0);
            this.customPanelOutlet.TabIndex = 2;
            // 
            // detailsText
            // 
            this.detailsText.AutoSize = true;
            this.detailsText.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.detailsText.Location = new System.Drawing.Point(3, 3);
            this.detailsText.Margin = new System.Windows.Forms.Padding(3);
            this.detailsText.Name = "detailsText";
            this.detailsText.Size = new System.Drawing.Size(228, 17);
            this.detailsText.TabIndex = 0;
            this.detailsText.Text = "";
            // 
            // UpdateDetailsDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(374, 165);
            this.Controls.Add(this.sharedTablePanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UpdateDetailsDialog";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Update Details";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DetailsDialogFormClosing);
            this.sharedTablePanel.ResumeLayout(false);
            this.sharedTablePanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
