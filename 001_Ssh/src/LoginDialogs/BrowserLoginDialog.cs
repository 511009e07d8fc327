using System.Drawing;
using System.Windows.Forms;

namespace LoginDialogs
{
    /// <summary>
    /// WinForms prompts; they need no WPF window, so they can open before the main window exists.
    /// </summary>
    internal static class BrowserLoginDialog
    {
        /// <summary>
        /// Asks for a text in a modal box, hiding the typed characters when masked. Returns false
        /// and leaves value unchanged when the box is cancelled or closed.
        /// </summary>
        public static bool PromptForPassword(string prompt, string title, ref string value, bool masked)
        {
            using (Form form = new Form())
            {
                Label label = new Label();
                label.Text = prompt;
                label.AutoSize = true;
                label.Location = new Point(12, 12);

                TextBox textBox = new TextBox();
                textBox.Text = value;
                textBox.UseSystemPasswordChar = masked;
                textBox.Location = new Point(12, 36);
                textBox.Width = 300;

                Button okButton = new Button();
                okButton.Text = "OK";
                okButton.DialogResult = DialogResult.OK;
                okButton.Location = new Point(156, 70);

                Button cancelButton = new Button();
                cancelButton.Text = "Cancel";
                cancelButton.DialogResult = DialogResult.Cancel;
                cancelButton.Location = new Point(237, 70);

                form.Text = title;
                form.ClientSize = new Size(324, 105);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.AcceptButton = okButton;
                form.CancelButton = cancelButton;
                form.Controls.AddRange(new Control[] { label, textBox, okButton, cancelButton });

                if (form.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }

                value = textBox.Text;
                return true;
            }
        }
    }
}
