/*
 * Modal WinForms dialog that asks for server, user name and password, filled in from the caller's
 * values. The OK and Cancel buttons carry DialogResult values, so ShowDialog returns OK or Cancel.
 * Only OK copies the three text boxes into the public fields, which otherwise stay null.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WebDavUi
{
    public class ServerSettingsDialog : Form
    {
        public string UserName;
        public string Password;
        public string Server;

        /// <summary>
        /// When serverText is given, it appears in labelDomain to the right of the server box,
        /// which shrinks to end 5 pixels before it; with the designer positions 195 and 89, its
        /// width becomes 101. isServerFixed disables the server box, yet OK still copies its text.
        /// </summary>
        public ServerSettingsDialog(string server, string username, string password, bool isServerFixed, string providerName, string serverText = null)
        {
            InitializeComponent();

            if (!string.IsNullOrEmpty(serverText))
            {
                labelDomain.Text = serverText;
                labelDomain.Visible = true;
                textBoxServer.Width = labelDomain.Left - textBoxServer.Left - 5;
            }

            Text = providerName + " login";
            buttonOK.Text = Localization.Localizer.Instance.GetResource("OK");
            buttonCancel.Text = Localization.Localizer.Instance.GetResource("CANCEL");
            labelUser.Text = Localization.Localizer.Instance.GetResource("USER");
            labelPassword.Text = Localization.Localizer.Instance.GetResource("PASSWORD");
            labelServer.Text = Localization.Localizer.Instance.GetResource("SERVER");

            if (!string.IsNullOrEmpty(server))
            {
                textBoxServer.Text = server;
            }

            if (!string.IsNullOrEmpty(username))
            {
                textBoxUser.Text = username;
            }

            if (!string.IsNullOrEmpty(password))
            {
                textBoxPassword.Text = password;
            }

            if (isServerFixed)
            {
                textBoxServer.Enabled = false;
            }
        }

        /// <summary>
        /// Close keeps the DialogResult that the OK button already set, so the caller sees OK.
        /// </summary>
        private void OnOkClicked(object sender, EventArgs e)
        {
            UserName = textBoxUser.Text;
            Password = textBoxPassword.Text;
            Server = textBoxServer.Text;
            Close();
        }

        private void OnCancelClicked(object sender, EventArgs e)
        {
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: AcceptButton and CancelButton make Enter and Esc act as OK and Cancel.
        /// The captions set here are replaced by localized strings in the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ServerSettingsDialog));
            this.labelUser = new System.Windows.Forms.Label();
            this.labelPassword = new System.Windows.Forms.Label();
            this.textBoxUser = new System.Windows.Forms.TextBox();
            this.textBoxPassword = new System.Windows.Forms.TextBox();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonOK = new System.Windows.Forms.Button();
            this.textBoxServer = new System.Windows.Forms.TextBox();
            this.labelServer = new System.Windows.Forms.Label();
            this.labelDomain = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelUser
            // 
            this.labelUser.AutoSize = true;
            this.labelUser.Location = new System.Drawing.Point(9, 44);
            this.labelUser.Name = "labelUser";
            this.labelUser.Size = new System.Drawing.Size(32, 13);
            this.labelUser.TabIndex = 0;
            this.labelUser.Text = "User:";
            // 
            // labelPassword
            // 
            this.labelPassword.AutoSize = true;
            this.labelPassword.Location = new System.Drawing.Point(9, 70);
            this.labelPassword.Name = "labelPassword";
            this.labelPassword.Size = new System.Drawing.Size(56, 13);
            this.labelPassword.TabIndex = 1;
            this.labelPassword.Text = "Password:";
            // 
            // textBoxUser
            // 
            this.textBoxUser.Location = new System.Drawing.Point(89, 41);
            this.textBoxUser.Name = "textBoxUser";
            this.textBoxUser.Size = new System.Drawing.Size(196, 20);
            this.textBoxUser.TabIndex = 1;
            // 
            // textBoxPassword
            // 
            this.textBoxPassword.Location = new System.Drawing.Point(89, 67);
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.Size = new System.Drawing.Size(196, 20);
            this.textBoxPassword.TabIndex = 2;
            this.textBoxPassword.UseSystemPasswordChar = true;
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(222, 93);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 4;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.OnCancelClicked);
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(141, 93);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 3;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.OnOkClicked);
            // 
            // textBoxServer
            // 
            this.textBoxServer.Location = new System.Drawing.Point(89, 15);
            this.textBoxServer.Name = "textBoxServer";
            this.textBoxServer.Size = new System.Drawing.Size(196, 20);
            this.textBoxServer.TabIndex = 0;
            // 
            // labelServer
            // 
            this.labelServer.AutoSize = true;
            this.labelServer.Location = new System.Drawing.Point(9, 18);
            this.labelServer.Name = "labelServer";
            this.labelServer.Size = new System.Drawing.Size(41, 13);
            this.labelServer.TabIndex = 6;
            this.labelServer.Text = "Server:";
            // 
            // labelDomain
            // 
            this.labelDomain.AutoSize = true;
            this.labelDomain.Location = new System.Drawing.Point(195, 21);
            this.labelDomain.Name = "labelDomain";
            this.labelDomain.Size = new System.Drawing.Size(19, 13);
            this.labelDomain.TabIndex = 7;
            this.labelDomain.Text = "    ";
            this.labelDomain.Visible = false;
            // 
            // ServerSettingsDialog
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(309, 128);
            this.Controls.Add(this.textBoxServer);
            this.Controls.Add(this.labelServer);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.textBoxPassword);
            this.Controls.Add(this.textBoxUser);
            this.Controls.Add(this.labelPassword);
            this.Controls.Add(this.labelUser);
            this.Controls.Add(this.labelDomain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormLoginWebDav";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "WebDav login";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private IContainer components;
        private Label labelUser;
        private Label labelPassword;
        private TextBox textBoxServer;
        private TextBox textBoxUser;
        private TextBox textBoxPassword;
        private Button buttonCancel;
        private Button buttonOK;
        private Label labelServer;
        private Label labelDomain;
    }
}
