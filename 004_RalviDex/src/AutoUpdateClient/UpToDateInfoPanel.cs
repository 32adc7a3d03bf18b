/*
 * The panel binds its label to the model's UpdateInfo through a BindingSource and keeps its
 * buttons in step with the model's UpdateStatus. The constructor builds the controls, subscribes
 * to UpdateStatusChanged and then points the BindingSource at the model. On each status change,
 * Cancel shows and Check for updates is disabled while the status is Checking, then every binding
 * is reread. The panel acts on no click itself: the owner wires each button through the
 * Set...ClickEvent methods.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RalviDex.AutoUpdateClient
{
    /// <summary>
    /// Shows a check for updates and its outcome (the model's UpdateInfo): Cancel while the check runs,
    /// Check for updates otherwise.
    /// </summary>
    public class UpToDateInfoPanel : UserControl
    {
        private readonly AutoUpdateModel model;

        private System.ComponentModel.IContainer components;
        private BindingSource BindingSource;
        private TableLayoutPanel tableLayoutPanel;
        private Label infoLabel;
        private Button cancelButton;
        private Button checkUpdateButton;
        private Button closeButton;

        public UpToDateInfoPanel(AutoUpdateModel model)
        {
            // Must come first, because the BindingSource and the buttons the handler uses are created here.
            this.InitializeComponent();

            this.model = model;
            this.model.UpdateStatusChanged += this.OnPropertyChanged;

            this.BindingSource.DataSource = model;
        }

        private void OnPropertyChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only UpdateStatus is handled; any other property name leaves the buttons and
            // bindings as they are.
            switch (e.PropertyName)
            {
                case "UpdateStatus":
                    bool checking = this.model.UpdateStatus == AutoUpdateModel.Status.Checking;
                    this.cancelButton.Visible = checking;
                    this.checkUpdateButton.Enabled = !checking;
                    // The model raises no change event of its own for UpdateInfo.
                    this.BindingSource.ResetBindings(false);
                    break;
            }
        }

        /// <summary>
        /// Handlers add up, so calling a setter twice runs that handler twice per click.
        /// </summary>
        public void SetCancelButtonClickEvent(EventHandler clickEvent)
        {
            this.cancelButton.Click += clickEvent;
        }

        public void SetCheckUpdateButtonClickEvent(EventHandler clickEvent)
        {
            this.checkUpdateButton.Click += clickEvent;
        }

        public void SetCloseButtonClickEvent(EventHandler clickEvent)
        {
            this.closeButton.Click += clickEvent;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Row 0 holds the label across all three columns. Row 1 holds Cancel in the stretching
        /// first column and the two fixed-width columns hold the other buttons, so Cancel can hide
        /// without moving them.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.BindingSource = new BindingSource(this.components);
            this.tableLayoutPanel = new TableLayoutPanel();
            this.infoLabel = new Label();
            this.cancelButton = new Button();
            this.checkUpdateButton = new Button();
            this.closeButton = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.BindingSource)).BeginInit();
            this.tableLayoutPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel
            // 
            this.tableLayoutPanel.AutoSize = true;
            this.tableLayoutPanel.ColumnCount = 3;
            this.tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel.Controls.Add(this.infoLabel, 0, 0);
            this.tableLayoutPanel.Controls.Add(this.cancelButton, 0, 1);
            this.tableLayoutPanel.Controls.Add(this.checkUpdateButton, 1, 1);
            this.tableLayoutPanel.Controls.Add(this.closeButton, 2, 1);
            this.tableLayoutPanel.Location = new Point(0, 0);
            this.tableLayoutPanel.Margin = new Padding(0);
            this.tableLayoutPanel.Name = "tableLayoutPanel";
            this.tableLayoutPanel.RowCount = 2;
            this.tableLayoutPanel.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel.Size = new Size(360, 60);
            this.tableLayoutPanel.TabIndex = 0;
            // 
            // infoLabel
            // 
            this.infoLabel.AutoSize = true;
            this.tableLayoutPanel.SetColumnSpan(this.infoLabel, 3);
            this.infoLabel.Name = "infoLabel";
            this.infoLabel.DataBindings.Add(new Binding("Text", this.BindingSource, "UpdateInfo", true));
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(75, 23);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Visible = false;
            // 
            // checkUpdateButton
            // 
            this.checkUpdateButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.checkUpdateButton.AutoSize = true;
            this.checkUpdateButton.Name = "checkUpdateButton";
            this.checkUpdateButton.TabIndex = 2;
            this.checkUpdateButton.Text = "Check for updates";
            this.checkUpdateButton.UseVisualStyleBackColor = true;
            // 
            // closeButton
            // 
            this.closeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new Size(75, 23);
            this.closeButton.TabIndex = 3;
            this.closeButton.Text = "Close";
            this.closeButton.UseVisualStyleBackColor = true;
            // 
            // UpToDateInfoPanel
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.Controls.Add(this.tableLayoutPanel);
            this.Name = "UpToDateInfoPanel";
            this.Size = new Size(360, 60);
            ((System.ComponentModel.ISupportInitialize)(this.BindingSource)).EndInit();
            this.tableLayoutPanel.ResumeLayout(false);
            this.tableLayoutPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
