/*
 * A WinForms panel that shows an update error, offers retry, cancel and close, and saves a text
 * report of the error. The error text reaches the read-only box through data binding to the
 * model's ErrorMsg. The panel listens to the model's UpdateStatusChanged event and, when the
 * status becomes Error, switches the buttons back to their error layout. Retry and cancel only
 * switch buttons locally; the host attaches its own work through the Set...ClickEvent methods.
 * Saving builds the whole report in memory before writing it to the chosen file.
 */
using AutoUpdateUi;
using Magellan.Client;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RalviDex.AutoUpdateClient
{
    /// <summary>
    /// エラー情報を表示するコンポーネント
    /// </summary>
    public class ErrorInfoPanel : UserControl
    {
        // モデル
        private readonly AutoUpdateModel model;

        /// <summary>
        /// Owns the BindingSource, which is released through Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Its DataSource is set to the model in the constructor, after InitializeComponent has
        /// already bound the text box's Text to ErrorMsg through it.
        /// </summary>
        private BindingSource BindingSource;
        private TableLayoutPanel tableLayoutPanel;
        private Label errorLabel;
        private RichTextBox errorDetailTextBox;
        private Button saveSettingButton;
        private Button closeButton;
        private Button retryButton;
        private Button cancelButton;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="model">モデル</param>
        public ErrorInfoPanel(AutoUpdateModel model)
        {
            // Must run first, because it creates the BindingSource and the buttons that the lines
            // below use.
            this.InitializeComponent();

            // モデルのプロパティ変更通知イベントを設定する。
            this.model = model;
            this.model.UpdateStatusChanged += this.OnPropertyChanged;

            // データバインディングを行う。
            this.BindingSource.DataSource = model;
        }

        // モデルインスタンスのプロパティ値変更時のリスナー
        private void OnPropertyChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only "UpdateStatus" is acted on; any other property name falls through the switch
            // without effect.
            switch (e.PropertyName)
            {
                // アップデート状況
                case "UpdateStatus":
                    // エラーの場合
                    if (this.model.UpdateStatus == AutoUpdateModel.Status.Error)
                    {
                        // This is the reverse of the locked state set by Click_retryButton, so a
                        // new error after a retry unlocks the panel again.
                        this.cancelButton.Visible = false;
                        this.retryButton.Enabled = true;
                        this.saveSettingButton.Visible = true;
                    }
                    // Statuses other than Error leave the buttons unchanged, so the locked state
                    // after a retry stays until an error or a cancel.
                    break;
            }
        }

        // リトライボタン押下
        private void Click_retryButton(object sender, EventArgs e)
        {
            // 画面ロックを行う。
            this.retryButton.Enabled = false;
            // This handler was added in InitializeComponent, before any host handler, so the
            // buttons are locked before the host's retry work runs.
            this.cancelButton.Visible = true;
            this.saveSettingButton.Visible = false;
        }

        // 画面詳細ボタン押下
        private void Click_saveSettingButton(object sender, EventArgs e)
        {
            // The using block disposes the dialog whether or not a file is chosen.
            using (SaveFileDialog saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                saveFileDialog.Filter = String.Format("{0}|*.txt|{1}|*.*", UpdateStrings.UPDATE_DISPLAY_ERROR_DETAIL_TEXT_FILE_TYPE, UpdateStrings.UPDATE_DISPLAY_ERROR_DETAIL_ALL_FILE_TYPE);
                saveFileDialog.FilterIndex = 0;
                saveFileDialog.RestoreDirectory = true;
                // The timestamp has 14 digits (year, month, day, hour, minute, second), so saved
                // names sort by time.
                saveFileDialog.FileName = String.Format(AutoUpdateConst.ERROR_FILE_NAME_FORMAT, DateTime.Now.ToString("yyyyMMddHHmmss"));
                // If the dialog is not confirmed, nothing is written.
                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    // 書込みストリーミング
                    MemoryStream tmpStream = new MemoryStream();
                    // StreamWriter on a stream without an encoding argument writes UTF-8.
                    StreamWriter tmpStreamWriter = new StreamWriter(tmpStream);
                    // Version of the executing assembly, written at the head of the report.
                    Version tmpSourceVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

                    tmpStreamWriter.WriteLine(string.Empty);
                    tmpStreamWriter.WriteLine(String.Format(UpdateStrings.UPDATE_LOG_OUTPUT_DATE, tmpSourceVersion.ToString(), DateTime.Now.ToString()));
                    tmpStreamWriter.WriteLine(string.Empty);
                    tmpStreamWriter.WriteLine(String.Format(UpdateStrings.UPDATE_LOG_OUTPUT_OS, Environment.OSVersion.ToString()));
                    tmpStreamWriter.WriteLine(String.Format(UpdateStrings.UPDATE_LOG_OUTPUT_NET_VERSION, Environment.Version.ToString()));
                    // Process pointer width in bits: 4-byte pointers give 32 and 8-byte pointers
                    // give 64.
                    tmpStreamWriter.WriteLine(String.Format(UpdateStrings.UPDATE_LOG_OUTPUT_BIT_VERSION, ((IntPtr.Size * 8))));
                    tmpStreamWriter.WriteLine(String.Format(UpdateStrings.UPDATE_LOG_OUTPUT_DOTNET_CULTRUER, System.Threading.Thread.CurrentThread.CurrentCulture.DisplayName));
                    tmpStreamWriter.WriteLine(String.Format(UpdateStrings.UPDATE_LOG_OUTPUT_DOTNET_UICULTRUER, System.Threading.Thread.CurrentThread.CurrentUICulture.DisplayName));
                    tmpStreamWriter.WriteLine(String.Format(UpdateStrings.UPDATE_LOG_OUTPUT_USER_HOSTNAME, Environment.UserDomainName));
                    tmpStreamWriter.WriteLine(String.Format(UpdateStrings.UPDATE_LOG_OUTPUT_USER_LOGINNAME, Environment.UserName));

                    tmpStreamWriter.WriteLine(string.Empty);
                    // Blank lines split the report into sections: environment, update location,
                    // package details, error category, then the exception.
                    tmpStreamWriter.WriteLine(String.Format(UpdateStrings.UPDATE_LOG_OUTPUT_FILE_LOCATION, model.UpdateLocation));

                    tmpStreamWriter.WriteLine(string.Empty);
                    tmpStreamWriter.WriteLine(String.Format(UpdateStrings.ERROR_LOG_OUTPUT_VERSION, model.Version));
                    tmpStreamWriter.WriteLine(String.Format(UpdateStrings.ERROR_LOG_OUTPUT_SIZE, model.Size));
                    tmpStreamWriter.WriteLine(String.Format(UpdateStrings.ERROR_LOG_OUTPUT_PUBLISHED, model.Published));

                    tmpStreamWriter.WriteLine(string.Empty);
                    // Each known error type writes one category line; any other value, including
                    // ones added later, writes the generic line.
                    switch (model.ExceptionType)
                    {
                        // チェック失敗
                        case AutoUpdateModel.ErrorType.CheckError:
                            tmpStreamWriter.WriteLine(UpdateStrings.UPDATE_LOG_CHECK_ERROR);
                            break;
                        // ダウンロード失敗
                        case AutoUpdateModel.ErrorType.DownloadError:
                            tmpStreamWriter.WriteLine(UpdateStrings.UPDATE_LOG_DOWNLOAD_ERROR);
                            break;
                        // 更新失敗
                        case AutoUpdateModel.ErrorType.UpdateError:
                            tmpStreamWriter.WriteLine(UpdateStrings.UPDATE_LOG_UPDATE_ERROR);
                            break;
                        // その他の場合
                        default:
                            tmpStreamWriter.WriteLine(UpdateStrings.UPDATE_LOG_OTHER_ERROR);
                            break;
                    }

                    tmpStreamWriter.WriteLine(string.Empty);
                    // The exception text is written as it is, paths included. Throws if
                    // UpdateException is null, so saving assumes an error has been recorded.
                    tmpStreamWriter.WriteLine(String.Format(UpdateStrings.UPDATE_ERROR_OUTPUT_EXCEPTION, model.UpdateException.ToString()));
                    // The writer buffers its text, so it is flushed before Length is read;
                    // otherwise the copied buffer could be short or empty.
                    tmpStreamWriter.Flush();
                    // Rewind so the Read below starts at the first byte.
                    tmpStream.Position = 0;
                    // FileMode.Create replaces an existing file of the same name.
                    using (FileStream tmpFileStream = new FileStream(saveFileDialog.FileName, FileMode.Create))
                    {
                        // The whole report is copied through one buffer the size of the memory
                        // stream.
                        int tmpBufSize = (int)tmpStream.Length;
                        byte[] tmpBuffer = new byte[tmpBufSize];
                        tmpStream.Read(tmpBuffer, 0, tmpBufSize);
                        tmpStream.Position = 0;
                        tmpFileStream.Write(tmpBuffer, 0, tmpBufSize);
                        tmpFileStream.Flush();
                    }
                }
            }
        }

        // キャンセルボタン押下
        private void Click_cancelButton(object sender, EventArgs e)
        {
            // Undoes the lock from Click_retryButton; any cancel handler the host attached runs
            // after this one.
            this.retryButton.Enabled = true;
            this.cancelButton.Visible = false;
            this.saveSettingButton.Visible = true;
        }

        /// <summary>
        /// キャンセルボタンクリック時のイベントハンドラを設定する。
        /// </summary>
        /// <param name="clickEvent">キャンセルボタンクリック時のイベントハンドラ</param>
        public void SetCancelButtonClickEvent(EventHandler clickEvent)
        {
            // Each call adds another handler with +=, so calling twice makes the handler run twice
            // per click.
            this.cancelButton.Click += clickEvent;
        }

        /// <summary>
        /// 閉じるボタンクリック時のイベントハンドラを設定する。
        /// </summary>
        /// <param name="clickEvent">閉じるボタンクリック時のイベントハンドラ</param>
        public void SetCloseButtonClickEvent(EventHandler clickEvent)
        {
            this.closeButton.Click += clickEvent;
        }

        /// <summary>
        /// リトライボタンクリック時のイベントハンドラを設定する。
        /// </summary>
        /// <param name="clickEvent">リトライボタンクリック時のイベントハンドラ</param>
        public void SetRetryButtonClickEvent(EventHandler clickEvent)
        {
            this.retryButton.Click += clickEvent;
        }

        /// <summary>
        /// Disposing the components container also disposes the BindingSource it holds.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The table has 4 columns: the buttons sit in row 2 as save (0), cancel (1), retry (2) and
        /// close (3), and column 1 takes the spare width, which pushes retry and close to the
        /// right.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.BindingSource = new BindingSource(this.components);
            this.tableLayoutPanel = new TableLayoutPanel();
            this.errorLabel = new Label();
            this.errorDetailTextBox = new RichTextBox();
            this.saveSettingButton = new Button();
            this.closeButton = new Button();
            this.retryButton = new Button();
            this.cancelButton = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.BindingSource)).BeginInit();
            this.tableLayoutPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel
            // 
            this.tableLayoutPanel.AutoSize = true;
            this.tableLayoutPanel.ColumnCount = 4;
            this.tableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel.Controls.Add(this.errorLabel, 0, 0);
            this.tableLayoutPanel.Controls.Add(this.errorDetailTextBox, 0, 1);
            this.tableLayoutPanel.Controls.Add(this.saveSettingButton, 0, 2);
            this.tableLayoutPanel.Controls.Add(this.closeButton, 3, 2);
            this.tableLayoutPanel.Controls.Add(this.retryButton, 2, 2);
            this.tableLayoutPanel.Controls.Add(this.cancelButton, 1, 2);
            this.tableLayoutPanel.Location = new Point(0, 0);
            this.tableLayoutPanel.Margin = new Padding(0);
            this.tableLayoutPanel.Name = "tableLayoutPanel";
            this.tableLayoutPanel.RowCount = 4;
            this.tableLayoutPanel.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            this.tableLayoutPanel.Size = new Size(360, 118);
            this.tableLayoutPanel.TabIndex = 0;
            // 
            // errorLabel
            // 
            this.errorLabel.AutoSize = true;
            this.tableLayoutPanel.SetColumnSpan(this.errorLabel, 3);
            this.errorLabel.Location = new Point(3, 0);
            this.errorLabel.Name = "errorLabel";
            this.errorLabel.Size = new Size(81, 13);
            this.errorLabel.TabIndex = 0;
            this.errorLabel.Text = "Error details";
            // 
            // errorDetailTextBox
            // 
            this.tableLayoutPanel.SetColumnSpan(this.errorDetailTextBox, 4);
            this.errorDetailTextBox.Location = new Point(3, 16);
            this.errorDetailTextBox.Name = "errorDetailTextBox";
            this.errorDetailTextBox.ReadOnly = true;
            this.errorDetailTextBox.ScrollBars = RichTextBoxScrollBars.Vertical;
            this.errorDetailTextBox.Size = new Size(354, 50);
            this.errorDetailTextBox.TabIndex = 1;
            this.errorDetailTextBox.Text = "";
            this.errorDetailTextBox.DataBindings.Add(new Binding("Text", this.BindingSource, "ErrorMsg", true));
            // 
            // saveSettingButton
            // 
            this.saveSettingButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.saveSettingButton.Location = new Point(3, 72);
            this.saveSettingButton.Name = "saveSettingButton";
            this.saveSettingButton.Size = new Size(75, 23);
            this.saveSettingButton.TabIndex = 2;
            this.saveSettingButton.Text = "Save details";
            this.saveSettingButton.UseVisualStyleBackColor = true;
            this.saveSettingButton.Click += new EventHandler(this.Click_saveSettingButton);
            // 
            // closeButton
            // 
            this.closeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.closeButton.Location = new Point(282, 72);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new Size(75, 23);
            this.closeButton.TabIndex = 5;
            this.closeButton.Text = "Close";
            this.closeButton.UseVisualStyleBackColor = true;
            // 
            // retryButton
            // 
            this.retryButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.retryButton.Location = new Point(201, 72);
            this.retryButton.Name = "retryButton";
            this.retryButton.Size = new Size(75, 23);
            this.retryButton.TabIndex = 4;
            this.retryButton.Text = "Retry";
            this.retryButton.UseVisualStyleBackColor = true;
            this.retryButton.Click += new EventHandler(this.Click_retryButton);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.cancelButton.Location = new Point(84, 72);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(75, 23);
            this.cancelButton.TabIndex = 3;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new EventHandler(this.Click_cancelButton);
            // 
            // ErrorInfoPanel
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.Controls.Add(this.tableLayoutPanel);
            this.Name = "ErrorInfoPanel";
            this.Size = new Size(360, 118);
            ((System.ComponentModel.ISupportInitialize)(this.BindingSource)).EndInit();
            this.tableLayoutPanel.ResumeLayout(false);
            this.tableLayoutPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
