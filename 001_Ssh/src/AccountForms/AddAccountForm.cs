/*
 * A modal dialog that lists the provider keys from the registry and lets the user pick one. The
 * caller shows the dialog and then reads GetSelectedProvider. Only the OK handler stores a value;
 * it copies the highlighted item and closes with DialogResult.OK. Cancel, or Escape through
 * CancelButton, closes with DialogResult.Cancel and never touches the stored field.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ViewModels;

namespace AccountForms
{
    /// <summary>
    /// Lists the provider keys the provider registry finds. After the dialog closes,
    /// GetSelectedProvider returns the chosen key, or "" when it was cancelled.
    /// </summary>
    internal class AddAccountForm : Form
    {
        private string selectedProvider = "";

        private System.Windows.Forms.ListBox listBoxProviders;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;

        public AddAccountForm()
        {
            this.InitializeComponent();
            foreach (string name in AppServices.Instance().GetProviders().GetProviderNames())
            {
                this.listBoxProviders.Items.Add(name);
            }
            // Selecting the first entry lets Enter (AcceptButton) confirm at once. An empty list
            // leaves nothing selected.
            if (this.listBoxProviders.Items.Count > 0)
            {
                this.listBoxProviders.SelectedIndex = 0;
            }
            this.Text = Localization.Localizer.Instance.GetResource("ADDACCOUNT");
            this.buttonOK.Text = Localization.Localizer.Instance.GetResource("OK");
            this.buttonCancel.Text = Localization.Localizer.Instance.GetResource("CANCEL");
        }

        public string GetSelectedProvider()
        {
            return this.selectedProvider;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // With no item selected, OK returns early and the dialog stays open.
            if (this.listBoxProviders.SelectedItem == null)
            {
                return;
            }
            // Every item was added from GetProviderNames as a string, so this cast holds.
            this.selectedProvider = (string)this.listBoxProviders.SelectedItem;
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void InitializeComponent()
        {
            this.listBoxProviders = new System.Windows.Forms.ListBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this.listBoxProviders.Location = new Point(12, 12);
            this.listBoxProviders.Size = new Size(260, 160);
            this.buttonOK.Location = new Point(116, 182);
            this.buttonOK.Size = new Size(75, 23);
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(197, 182);
            this.buttonCancel.Size = new Size(75, 23);
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new Size(284, 217);
            this.Controls.Add(this.listBoxProviders);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ResumeLayout(false);
        }
    }
}
