/*
 * Adds an Explorer context-menu entry for .mp4 files, shown only when exactly one file is selected
 * on a drive-letter volume whose file-system name starts with the constant prefix and whose
 * numeric suffix has bit 2 set. Clicking the entry writes a one-line text command with the file
 * path to a local named pipe.
 */
namespace SollaDor
{
    using SharpShell.Attributes;
    using SharpShell.SharpContextMenu;
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    [ComVisible(true)]
    [COMServerAssociation(AssociationType.FileExtension, new[] { ".mp4" })]
    public class VideoContextMenu : SharpContextMenu
    {
        const string AIRDRIVEFILESYSTEM = "GalbeTor";

        const string PipeName = "6EFA1D55-DAEA-4608-A29A-D84DE18CE5E3";

        protected override bool CanShowMenu()
        {
            try
            {
                if (SelectedItemPaths.Count() > 1)
                {
                    return false;
                }

                // A root length of 3 accepts only drive-letter roots such as "C:\", so UNC and
                // relative paths are rejected before DriveInfo is built.
                if (Path.GetPathRoot(SelectedItemPaths.ElementAt(0)).Length != 3)
                {
                    return false;
                }

                DriveInfo drive = new DriveInfo(SelectedItemPaths.ElementAt(0));

                string driveFormat = drive.DriveFormat;
                if (driveFormat.StartsWith(AIRDRIVEFILESYSTEM))
                {
                    string flagStr = RegexHelper.MatchAndReplace(driveFormat, @"GalbeTor-(\d+)", @"${1}");
                    if (!string.IsNullOrEmpty(flagStr))
                    {
                        // With a format of "GalbeTor-3", 3 & 2 = 2 and the menu shows; with
                        // "GalbeTor-1", 1 & 2 = 0 and it stays hidden.
                        return (int.Parse(flagStr) & 2) > 0;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                // Any failure here, such as a drive that is not ready or a suffix too large for
                // int, hides the menu instead of raising an error in the shell.
                return false;
            }
        }

        /// <summary>
        /// Creates the context menu. This can be a single menu item or a tree of them.
        /// </summary>
        /// <returns>
        /// The context menu for the shell context menu.
        /// </returns>
        protected override ContextMenuStrip CreateMenu()
        {
            //  Create the menu strip.
            var menu = new ContextMenuStrip();

            ToolStripMenuItem itemPlayVideo = new ToolStripMenuItem
            {
                Text = "Play Video Online...",
                Image = Properties.Resources.logo16
            };
            itemPlayVideo.Click += ItemPlayVideo_Click;
            menu.Items.Add(itemPlayVideo);

            return menu;
        }

        private void ItemPlayVideo_Click(object sender, EventArgs e)
        {
            if (SelectedItemPaths.Count() != 1)
            {
                return;
            }

            string file = SelectedItemPaths.ElementAt(0);
            // The command is a two-letter verb, one space, then the unquoted full path, which may
            // itself contain spaces.
            _sendCommand("pl " + file);
        }

        private void ItemShareLink_Click(object sender, EventArgs e)
        {
            if (SelectedItemPaths.Count() != 1)
            {
                return;
            }

            string file = SelectedItemPaths.ElementAt(0);
            _sendCommand("sl " + file);
        }

        private void _sendCommand(string command)
        {
            try
            {
                NamedPipeClientStream pipeStream = new NamedPipeClientStream(PipeName);
                using (StreamWriter sw = new StreamWriter(pipeStream))
                {
                    // Connect waits at most 200 ms; a timeout falls into the catch below and is
                    // shown to the user in a message box.
                    pipeStream.Connect(200);
                    sw.WriteLine(command);
                }
                pipeStream.Dispose();
            }
            catch (Exception e)
            {
                MessageBox.Show("Can not send request to the drive: " + e.ToString());
            }
        }
    }
}
