/*
 * Drives the extension entry points end to end. A shell script registered as the .mp4 opener
 * records each launch, a disk backed by a WebDAV server is connected through the registry, and
 * commands are written one per line to the background worker's named pipe. A second test checks
 * the group-extracting regex helper and that the video context menu refuses several files or paths
 * without a drive letter.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using DiskManager;
using DiskMounting;
using Microsoft.Win32;
using Services;
using SollaDor;
using ViewModels;
using Xunit;

namespace GalbeTor.Tests
{
    public class ExtensionTests
    {
        /// <summary>
        /// Opens a new pipe connection for each line. Connect throws if nothing answers within 2000
        /// ms, and disposing the writer flushes the line before the pipe closes.
        /// </summary>
        private static void Send(string line)
        {
            using (var pipe = new NamedPipeClientStream(BackgroundWorkerService.PipeName))
            {
                pipe.Connect(2000);
                using (var writer = new StreamWriter(pipe))
                    writer.WriteLine(line);
            }
        }

        [Fact]
        public void PlayRequestStartsThePlayerAndShareLinkShowsTheFileAndItsAddress()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ExtensionTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string played = Path.Combine(dir, "played.txt");
            string player = Path.Combine(dir, "player.sh");
            // The script appends its first argument as one line, so played.txt gets one line per
            // launch and shows which path the player was given.
            File.WriteAllText(player, "#!/bin/sh\necho \"$1\" >> '" + played + "'\n");
            Process.Start("chmod", "+x " + player).WaitForExit();
            using (var key = Registry.ClassesRoot.CreateSubKey(".mp4"))
                key.SetValue("", "GalbeTorTestPlayer");
            using (var key = Registry.ClassesRoot.CreateSubKey(@"GalbeTorTestPlayer\shell\open\command"))
                key.SetValue("", "\"" + player + "\" \"%1\"");
            DiskRegistry registry = AppServices.Instance().GetDiskRegistry();
            using (var server = new WebDavServer())
            {
                File.WriteAllText(Path.Combine(server.Root, "clip.mp4"), "video");
                MountedDisk disk = registry.Create(server.Account());
                disk.CacheFolder = Path.Combine(dir, "cache");
                try
                {
                    Assert.True(disk.Connect());
                    Send("xx " + disk.MountPoint + ":/clip.mp4");
                    Send("pl " + disk.MountPoint + ":/clip.mp4");
                    // Polls up to 100 times at 100 ms, about 10 s, for the first launch. The extra
                    // 300 ms gives any launch from the other request time to append, so a second
                    // line would fail the assertion below.
                    for (int i = 0; i < 100 && !File.Exists(played); i++)
                        Thread.Sleep(100);
                    Thread.Sleep(300);
                    // Only the play request started the player, with the file's address on the server.
                    Assert.Equal(new[] { server.Url + "/clip.mp4" }, File.ReadAllLines(played));

                    // A share-link request makes its page for the same file, as the pipe's "sl" does.
                    var link = new Sharing.ShareLinkViewModel(registry.GetRemoteItem(disk.MountPoint + ":/clip.mp4"));
                    Assert.Equal("clip.mp4", link.FileName);
                    // Waits up to 5 s for the link to arrive before comparing it with the server
                    // address.
                    for (int i = 0; i < 50 && link.GettingLink; i++)
                        Thread.Sleep(100);
                    Assert.Equal(server.Url + "/clip.mp4", link.Link);
                    Assert.True(disk.Disconnect());
                }
                finally
                {
                    // Cleanup runs even when an assertion fails, and passing false skips a key
                    // that was never created instead of throwing.
                    registry.Remove(disk);
                    Registry.ClassesRoot.DeleteSubKeyTree(".mp4", false);
                    Registry.ClassesRoot.DeleteSubKeyTree("GalbeTorTestPlayer", false);
                    Directory.Delete(dir, true);
                }
            }
        }

        [Fact]
        public void MenuShowsOnlyForOneFileOnADriveWhoseFileSystemAllowsIt()
        {
            // Input that matches yields the captured group through "${1}", and input that does not
            // match yields an empty string.
            Assert.Equal("2", RegexHelper.MatchAndReplace("GalbeTor-2", @"GalbeTor-(\d+)", "${1}"));
            Assert.Equal("", RegexHelper.MatchAndReplace("NTFS", @"GalbeTor-(\d+)", "${1}"));
            // Two files, or a file outside a lettered drive root, get no menu.
            Assert.Null(new VideoContextMenu().ShowMenu(new[] { "E:\\a.mp4", "E:\\b.mp4" }));
            Assert.Null(new VideoContextMenu().ShowMenu(new[] { "/tmp/a.mp4" }));
        }
    }
}
