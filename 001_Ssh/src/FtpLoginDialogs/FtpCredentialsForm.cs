/*
 * A modal dialog that edits FTP connection settings: server, port, user, password, passive mode,
 * SSL/TLS and character encoding. The full constructor stores the given values in public fields,
 * copies them into the controls and replaces the designer captions with localized text. Clicking
 * OK copies the controls back into the fields before the dialog closes, and the caller then reads
 * the fields. Clicking Cancel leaves the fields as they were passed in.
 */
using App.FtpPlugin;
using System.Windows.Forms;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Drawing;



namespace FtpLoginDialogs
{


    internal class FtpCredentialsForm : Form
    {

        /// <summary>
        /// These public fields hold the edited settings. The OK handler is the only code here that
        /// changes them after construction.
        /// </summary>
        public string userName;
        public string password;
        public string Server;
        public int Port;
        public bool usePassiveMode;
        public bool useSslTls;
        internal FtpProvider.FtpEncodingMode charsetMode;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label labelServer;
        private System.Windows.Forms.TextBox textBoxServer;
        private System.Windows.Forms.Label labelPort;
        private System.Windows.Forms.TextBox textBoxUser;
        private System.Windows.Forms.Label labelUser;
        private System.Windows.Forms.TextBox textBoxPassword;
        private System.Windows.Forms.Label labelPassword;
        private System.Windows.Forms.CheckBox checkBoxPassive;
        private System.Windows.Forms.CheckBox checkBoxSsl;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.NumericUpDown numericUpDownPort;
        private System.Windows.Forms.GroupBox groupBoxEncoding;
        private System.Windows.Forms.RadioButton radioButtonLocalCharset;
        private System.Windows.Forms.RadioButton radioButtonForceUtf8;
        private System.Windows.Forms.RadioButton radioButtonAutodetect;

        /// <summary>
        /// The parameterless constructor leaves every field at its default. The controls keep their
        /// designer values, such as port 21 and passive mode checked, and their English captions.
        /// </summary>
        public FtpCredentialsForm()
        {
            this.InitializeComponent();
        }

        public FtpCredentialsForm(string server, string user, string pass, int port, bool passive, bool sslTls, FtpProvider.FtpEncodingMode encodingMode)
        {
            this.InitializeComponent();
            this.Server = server;
            this.userName = user;
            this.password = pass;
            this.Port = port;
            this.usePassiveMode = passive;
            this.useSslTls = sslTls;
            this.charsetMode = encodingMode;
            // Captions come from the localizer and override the designer's English text. Only this
            // constructor does this.
            this.buttonOK.Text = Localization.Localizer.Instance.GetResource("OK");
            this.buttonCancel.Text = Localization.Localizer.Instance.GetResource("CANCEL");
            this.labelUser.Text = Localization.Localizer.Instance.GetResource("USER");
            this.labelPassword.Text = Localization.Localizer.Instance.GetResource("PASSWORD");
            this.labelServer.Text = Localization.Localizer.Instance.GetResource("SERVER");
            this.labelPort.Text = Localization.Localizer.Instance.GetResource("PORT");
            this.checkBoxPassive.Text = Localization.Localizer.Instance.GetResource("PASSIVEMODE");
            this.checkBoxSsl.Text = Localization.Localizer.Instance.GetResource("USESSLTLS");
            this.Text = Localization.Localizer.Instance.GetResource("FTPCREDENTIALS");
            this.groupBoxEncoding.Text = Localization.Localizer.Instance.GetResource("CHARACTERENCODING");
            this.radioButtonAutodetect.Text = Localization.Localizer.Instance.GetResource("AUTODETECT");
            this.radioButtonForceUtf8.Text = Localization.Localizer.Instance.GetResource("FORCEUTF8");
            this.radioButtonLocalCharset.Text = Localization.Localizer.Instance.GetResource("LOCALCHARSET");
            this.textBoxUser.Text = this.userName;
            this.checkBoxPassive.Checked = this.usePassiveMode;
            this.textBoxPassword.Text = this.password;
            this.textBoxServer.Text = this.Server;
            // Value must lie between the control's minimum of 0 and its maximum of int.MaxValue,
            // so a negative port throws ArgumentOutOfRangeException here.
            this.numericUpDownPort.Value = this.Port;
            this.checkBoxSsl.Checked = this.useSslTls;
            // Each of the three known modes checks exactly one radio button. Any other enum value
            // checks none, and OK then falls back to AUTODETECT.
            this.radioButtonAutodetect.Checked = (this.charsetMode == FtpProvider.FtpEncodingMode.AUTODETECT);
            this.radioButtonForceUtf8.Checked = (this.charsetMode == FtpProvider.FtpEncodingMode.FORCEUTF8);
            this.radioButtonLocalCharset.Checked = (this.charsetMode == FtpProvider.FtpEncodingMode.LOCALCHARSET);
        }

        /// <summary>
        /// The button's DialogResult is Cancel, so the dialog closes with that result and the
        /// fields keep the values passed in.
        /// </summary>
        private void buttonCancel_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// When the form is shown modally, it closes with DialogResult.OK after this handler has
        /// copied the controls into the fields.
        /// </summary>
        private void buttonOK_Click(object sender, System.EventArgs e)
        {
            this.userName = this.textBoxUser.Text;
            this.usePassiveMode = this.checkBoxPassive.Checked;
            this.password = this.textBoxPassword.Text;
            this.Server = this.textBoxServer.Text;
            // The control's range is 0 to int.MaxValue, so the cast to int cannot overflow.
            this.Port = (int)this.numericUpDownPort.Value;
            this.useSslTls = this.checkBoxSsl.Checked;
            // The buttons are tested in order: local charset, then forced UTF-8. If neither is
            // checked, including when no button is checked, the mode becomes AUTODETECT.
            if (this.radioButtonLocalCharset.Checked)
            {
                this.charsetMode = FtpProvider.FtpEncodingMode.LOCALCHARSET;
                return;
            }
            if (this.radioButtonForceUtf8.Checked)
            {
                this.charsetMode = FtpProvider.FtpEncodingMode.FORCEUTF8;
                return;
            }
            this.charsetMode = FtpProvider.FtpEncodingMode.AUTODETECT;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed-size layout. BeginInit and SuspendLayout hold back property and layout
        /// processing until the matching EndInit and ResumeLayout at the end. AcceptButton and
        /// CancelButton map Enter and Esc to OK and Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FtpCredentialsForm));
            this.labelServer = new System.Windows.Forms.Label();
            this.textBoxServer = new System.Windows.Forms.TextBox();
            this.labelPort = new System.Windows.Forms.Label();
            this.textBoxUser = new System.Windows.Forms.TextBox();
            this.labelUser = new System.Windows.Forms.Label();
            this.textBoxPassword = new System.Windows.Forms.TextBox();
            this.labelPassword = new System.Windows.Forms.Label();
            this.checkBoxPassive = new System.Windows.Forms.CheckBox();
            this.checkBoxSsl = new System.Windows.Forms.CheckBox();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonOK = new System.Windows.Forms.Button();
            this.numericUpDownPort = new System.Windows.Forms.NumericUpDown();
            this.groupBoxEncoding = new System.Windows.Forms.GroupBox();
            this.radioButtonAutodetect = new System.Windows.Forms.RadioButton();
            this.radioButtonForceUtf8 = new System.Windows.Forms.RadioButton();
            this.radioButtonLocalCharset = new System.Windows.Forms.RadioButton();
            this.numericUpDownPort.BeginInit();
            this.groupBoxEncoding.SuspendLayout ();
            base.SuspendLayout();
            this.labelServer.Location = new Point(12, 9);
            this.labelServer.Name = "labelServer";
            this.labelServer.Size = new Size(61, 17);
            this.labelServer.TabIndex = 0;
            this.labelServer.Text = "Server:";
            this.textBoxServer.Location = new Point(15, 29);
            this.textBoxServer.Name = "textBoxServer";
            this.textBoxServer.Size = new Size(187, 20);
            this.textBoxServer.TabIndex = 1;
            this.labelPort.AutoSize = true;
            this.labelPort.Location = new Point(215, 9);
            this.labelPort.Name = "labelPort";
            this.labelPort.Size = new Size(26, 13);
            this.labelPort.TabIndex = 2;
            this.labelPort.Text = "Port";
            this.textBoxUser.Location = new Point(15, 77);
            this.textBoxUser.Name = "textBoxUser";
            this.textBoxUser.Size = new Size(131, 20);
            this.textBoxUser.TabIndex = 5;
            this.labelUser.Location = new Point(12, 57);
            this.labelUser.Name = "labelUser";
            this.labelUser.Size = new Size(134, 17);
            this.labelUser.TabIndex = 4;
            this.labelUser.Text = "User";
            this.textBoxPassword.Location = new Point(160, 77);
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.PasswordChar = '*';
            this.textBoxPassword.Size = new Size(131, 20);
            this.textBoxPassword.TabIndex = 7;
            this.textBoxPassword.UseSystemPasswordChar = true;
            this.labelPassword.Location = new Point(157, 57);
            this.labelPassword.Name = "labelPassword";
            this.labelPassword.Size = new Size(134, 17);
            this.labelPassword.TabIndex = 6;
            this.labelPassword.Text = "Password";
            this.checkBoxPassive.AutoSize = true;
            this.checkBoxPassive.Checked = true;
            this.checkBoxPassive.CheckState = CheckState.Checked;
            this.checkBoxPassive.Location = new Point(15, 103);
            this.checkBoxPassive.Name = "checkBoxPassive";
            this.checkBoxPassive.Size = new Size(92, 17);
            this.checkBoxPassive.TabIndex = 8;
            this.checkBoxPassive.Text = "Passive mode";
            this.checkBoxPassive.UseVisualStyleBackColor = true;
            this.checkBoxSsl.AutoSize = true;
            this.checkBoxSsl.Location = new Point(15, 126);
            this.checkBoxSsl.Name = "checkBoxSsl";
            this.checkBoxSsl.Size = new Size(93, 17);
            this.checkBoxSsl.TabIndex = 9;
            this.checkBoxSsl.Text = "Use SSL/TLS";
            this.checkBoxSsl.UseVisualStyleBackColor = true;
            this.buttonCancel.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(216, 248);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(75, 23);
            this.buttonCancel.TabIndex = 10;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            this.buttonOK.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            this.buttonOK.DialogResult = DialogResult.OK;
            this.buttonOK.Location = new Point(135, 248);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(75, 23);
            this.buttonOK.TabIndex = 11;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            this.numericUpDownPort.Location = new Point(218, 28);
            this.numericUpDownPort.Maximum = new decimal(new int[] { int.MaxValue, 0, 0, 0 });
            this.numericUpDownPort.Name = "numericUpDownPort";
            this.numericUpDownPort.Size = new Size(73, 20);
            this.numericUpDownPort.TabIndex = 12;
            this.numericUpDownPort.Value = new decimal(new int[] { 21, 0, 0, 0 });
            this.groupBoxEncoding.Controls.Add(this.radioButtonLocalCharset);
            this.groupBoxEncoding.Controls.Add(this.radioButtonForceUtf8);
            this.groupBoxEncoding.Controls.Add(this.radioButtonAutodetect);
            this.groupBoxEncoding.Location = new System.Drawing.Point(13, 150);
            this.groupBoxEncoding.Name = "groupBoxEncoding";
            this.groupBoxEncoding.Size = new System.Drawing.Size(278, 92);
            this.groupBoxEncoding.TabIndex = 13;
            this.groupBoxEncoding.TabStop = false;
            this.groupBoxEncoding.Text = "Character Encoding";
            this.radioButtonAutodetect.AutoSize = true;
            this.radioButtonAutodetect.Location = new System.Drawing.Point(7, 20);
            this.radioButtonAutodetect.Name = "radioButtonAutodetect";
            this.radioButtonAutodetect.Size = new System.Drawing.Size(77, 17);
            this.radioButtonAutodetect.TabIndex = 0;
            this.radioButtonAutodetect.TabStop = true;
            this.radioButtonAutodetect.Text = "Autodetect";
            this.radioButtonAutodetect.UseVisualStyleBackColor = true;
            this.radioButtonForceUtf8.AutoSize = true;
            this.radioButtonForceUtf8.Location = new System.Drawing.Point(7, 43);
            this.radioButtonForceUtf8.Name = "radioButtonForceUtf8";
            this.radioButtonForceUtf8.Size = new System.Drawing.Size(85, 17);
            this.radioButtonForceUtf8.TabIndex = 1;
            this.radioButtonForceUtf8.TabStop = true;
            this.radioButtonForceUtf8.Text = "Force UTF-8";
            this.radioButtonForceUtf8.UseVisualStyleBackColor = true;
            this.radioButtonLocalCharset.AutoSize = true;
            this.radioButtonLocalCharset.Location = new System.Drawing.Point(6, 66);
            this.radioButtonLocalCharset.Name = "radioButtonLocalCharset";
            this.radioButtonLocalCharset.Size = new System.Drawing.Size(90, 17);
            this.radioButtonLocalCharset.TabIndex = 2;
            this.radioButtonLocalCharset.TabStop = true;
            this.radioButtonLocalCharset.Text = "Local Charset";
            this.radioButtonLocalCharset.UseVisualStyleBackColor = true;
            base.AcceptButton = this.buttonOK;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.CancelButton = this.buttonCancel;
            base.ClientSize = new Size(303, 283);
            base.Controls.Add(this.groupBoxEncoding);
            base.Controls.Add(this.numericUpDownPort);
            base.Controls.Add(this.buttonOK);
            base.Controls.Add(this.buttonCancel);
            base.Controls.Add(this.checkBoxSsl);
            base.Controls.Add(this.checkBoxPassive);
            base.Controls.Add(this.textBoxPassword);
            base.Controls.Add(this.labelPassword);
            base.Controls.Add(this.textBoxUser);
            base.Controls.Add(this.labelUser);
            base.Controls.Add(this.labelPort);
            base.Controls.Add(this.textBoxServer);
            base.Controls.Add(this.labelServer);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.Icon = (Icon)resources.GetObject("$this.Icon");
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            this.Name = "FormLoginFTP";
            base.StartPosition = FormStartPosition.CenterParent;
            this.Text = "FTP Credentials";
            this.numericUpDownPort.EndInit();
            this.groupBoxEncoding.ResumeLayout(false);
            this.groupBoxEncoding.PerformLayout();
            base.ResumeLayout(false);
            base.PerformLayout();
        }
    }
}
