/*
 * The panel shows the model's Version, Published and Size through a BindingSource and enables
 * Update only while the model's UpdateStatus is ReadyToApply. The constructor builds the controls,
 * subscribes to UpdateStatusChanged and then binds the model. Each status change sets the button
 * and rereads all three values. Update starts disabled, so it stays off until a status change
 * reports ReadyToApply. Clicks go to handlers the owner passes in through the two setter methods.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RalviDex.AutoUpdateClient
{
    /// <summary>
    /// Shows the update being downloaded or ready to apply: its version, publishing date and size,
    /// with an Update button that is enabled once the update is ready to apply.
    /// </summary>
    public class UpdateInfoPanel : UserControl
    {
        private readonly AutoUpdateModel model;

        private System.ComponentModel.IContainer components;
        private BindingSource BindingSource;
        private TableLayoutPanel tableLayoutPanel;
        private Label versionLabel;
        private Label versionValue;
        private Label publishedLabel;
        private Label publishedValue;
        private Label sizeLabel;
        private Label sizeValue;
        private Button updateButton;
        private Button closeButton;

        public UpdateInfoPanel(AutoUpdateModel model)
        {
            // Must come first, because the BindingSource and the button the handler uses are created here.
            this.InitializeComponent();

            this.model = model;
            this.model.UpdateStatusChanged += this.OnPropertyChanged;

            this.BindingSource.DataSource = model;
        }

        private void OnPropertyChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "UpdateStatus":
                    // Every status other than ReadyToApply disables the button again.
                    this.updateButton.Enabled = this.model.UpdateStatus == AutoUpdateModel.Status.ReadyToApply;
                    // The model raises no change event of its own for Version, Published and Size.
                    this.BindingSource.ResetBindings(false);
                    break;
            }
        }

        public void SetCloseButtonClickEvent(EventHandler clickEvent)
        {
            this.closeButton.Click += clickEvent;
        }

        /// <summary>
        /// Handlers add up, so calling this twice runs the handler twice per click.
        /// </summary>
        public void SetUpdateButtonClickEvent(EventHandler clickEvent)
        {
            this.updateButton.Click += clickEvent;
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
        /// Column 1 takes the spare width so the values can grow; captions sit in column 0, and
        /// both buttons sit in row 3 under columns 1 and 2.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.BindingSource = new BindingSource(this.components);
            this.tableLayoutPanel = new TableLayoutPanel();
            this.versionLabel = new Label();
            this.versionValue = new Label();
            this.publishedLabel = new Label();
            this.publishedValue = new Label();
            this.sizeLabel = new Label();
            this.sizeValue = new Label();
            this.updateButton = new Button();
            this.closeButton = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.BindingSource)).BeginInit();
            this.tableLayoutPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel
            // 
            this.tableLayoutPanel.AutoSize = true;
            this.tableLayoutPanel.ColumnCount = 3;
            this.tableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel.Controls.Add(this.versionLabel, 0, 0);
            this.tableLayoutPanel.Controls.Add(this.versionValue, 1, 0);
            this.tableLayoutPanel.Controls.Add(this.publishedLabel, 0, 1);
            this.tableLayoutPanel.Controls.Add(this.publishedValue, 1, 1);
            this.tableLayoutPanel.Controls.Add(this.sizeLabel, 0, 2);
            this.tableLayoutPanel.Controls.Add(this.sizeValue, 1, 2);
            this.tableLayoutPanel.Controls.Add(this.updateButton, 1, 3);
            this.tableLayoutPanel.Controls.Add(this.closeButton, 2, 3);
            this.tableLayoutPanel.Location = new Point(0, 0);
            this.tableLayoutPanel.Margin = new Padding(0);
            this.tableLayoutPanel.Name = "tableLayoutPanel";
            this.tableLayoutPanel.RowCount = 4;
            this.tableLayoutPanel.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel.Size = new Size(360, 90);
            this.tableLayoutPanel.TabIndex = 0;
            // 
            // captions and values
            // 
            this.versionLabel.AutoSize = true;
            this.versionLabel.Name = "versionLabel";
            this.versionLabel.Text = "Version";
            this.versionValue.AutoSize = true;
            this.versionValue.Name = "versionValue";
            this.versionValue.DataBindings.Add(new Binding("Text", this.BindingSource, "Version", true));
            this.publishedLabel.AutoSize = true;
            this.publishedLabel.Name = "publishedLabel";
            this.publishedLabel.Text = "Published";
            this.publishedValue.AutoSize = true;
            this.publishedValue.Name = "publishedValue";
            this.publishedValue.DataBindings.Add(new Binding("Text", this.BindingSource, "Published", true));
            this.sizeLabel.AutoSize = true;
            this.sizeLabel.Name = "sizeLabel";
            this.sizeLabel.Text = "Size (MB)";
            this.sizeValue.AutoSize = true;
            this.sizeValue.Name = "sizeValue";
            this.sizeValue.DataBindings.Add(new Binding("Text", this.BindingSource, "Size", true));
            // 
            // updateButton
            // 
            this.updateButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.updateButton.Enabled = false;
            this.updateButton.Name = "updateButton";
            this.updateButton.Size = new Size(75, 23);
            this.updateButton.TabIndex = 1;
            this.updateButton.Text = "Update";
            this.updateButton.UseVisualStyleBackColor = true;
            // 
            // closeButton
            // 
            this.closeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new Size(75, 23);
            this.closeButton.TabIndex = 2;
            this.closeButton.Text = "Close";
            this.closeButton.UseVisualStyleBackColor = true;
            // 
            // UpdateInfoPanel
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.Controls.Add(this.tableLayoutPanel);
            this.Name = "UpdateInfoPanel";
            this.Size = new Size(360, 90);
            ((System.ComponentModel.ISupportInitialize)(this.BindingSource)).EndInit();
            this.tableLayoutPanel.ResumeLayout(false);
            this.tableLayoutPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
