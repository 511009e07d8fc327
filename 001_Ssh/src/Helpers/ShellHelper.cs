/*
 * Static Windows shell helpers used across the app. They cover registering the shell extension
 * DLL, either directly or through an elevated relaunch of the executable, and blocking message
 * boxes marshalled to the UI thread. They also pick free drive letters, launch media with VLC or
 * the registered open command, manage the per-user Run entry, restore the main window and set the
 * taskbar overlay. Most methods touch the registry and turn failures into false, null, an empty
 * string or a message box rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvteVanDrive;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Documents;
using Microsoft.Win32;
using GalaSoft.MvvmLight.Threading;
using GalaSoft.MvvmLight;
using System.Windows.Media.Animation;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using GalaSoft.MvvmLight.Messaging;
using Application;
using Native;
using ViewModels;


namespace Helpers
{
    internal static class ShellHelper
    {
        #region SHELLEX

        public static Boolean IsShellExtensionRegistered() {
            
            return SollaDor.RegisterExtension.IsRegistered();

        }
        
        /// <summary>
        /// Install and uninstall both resolve SollaDor.dll in the executing assembly's folder, so
        /// the DLL must sit next to the executable.
        /// </summary>
        public static void InstallShellExtension()
        {

            SollaDor.RegisterExtension.InstallServer(
            Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SollaDor.dll"));
        }

        public static void UninstallShellExtension()
        {

            SollaDor.RegisterExtension.UninstallServer(
                                                                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SollaDor.dll"));

        }

        /// <summary>
        /// Relaunches the running executable through the runas verb with /registerShellEx or
        /// /unRegisterShellEx and blocks until that process exits; UseShellExecute must be true for
        /// the verb to take effect.
        /// </summary>
        public static void ElevateShellExtensionChange(Boolean install)
        {

            ProcessStartInfo si = new ProcessStartInfo();
            si.UseShellExecute = true;
            si.WorkingDirectory = Environment.CurrentDirectory;
            si.FileName = System.Reflection.Assembly.GetExecutingAssembly().Location;
            si.Verb = "runas";
            si.Arguments = install ? "/registerShellEx" : "/unRegisterShellEx";
           
            // Any failure to start, including a refused elevation prompt, is ignored, so callers
            // learn the outcome only by checking IsShellExtensionRegistered afterwards.
            try           
                { Process.Start(si).WaitForExit(); } catch { }

        }


        #endregion


        /// <summary>
        /// The box is shown synchronously on the UI dispatcher, so a background caller blocks until
        /// it is dismissed. The result is true only when Yes is chosen; an OK box always yields
        /// false, and alert only swaps the Information icon for Warning.
        /// </summary>
        public static Boolean ShowMessage(string message, string title, bool yesno, bool alert = false)
       {
            var res = false;
            DispatcherHelper.UIDispatcher.Invoke(() =>
            {                                
                MessageBoxResult r;
                if (yesno)
                    r = MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question);
                else
                    r = MessageBox.Show(message, title, MessageBoxButton.OK, alert ? MessageBoxImage.Warning : MessageBoxImage.Information);

                if (r == System.Windows.MessageBoxResult.Yes)
                {
                    res = true;
                }
                else { res = false; }
            });

            
            return res;
        }

        /// <summary>
        /// Returns free letters in alphabetical order. The candidates are D through Z, minus the
        /// letters of existing logical drives and of the app's own mount points. With drives C:\
        /// and D:\ and a mount point "E:", the list begins with F.
        /// </summary>
        public static List<char> GetAvailableDriveLetters()
        {
            List<char> letters = new List<char>();

            // Character codes 68 to 90 convert to 'D' through 'Z', so A, B and C are never
            // offered.
            for (int i = 68; i < 91; i++)
                letters.Add(Convert.ToChar(i));

            foreach (String drive in Directory.GetLogicalDrives())
            {
                // Logical drive roots look like "C:\", so the first character is the letter;
                // List.Remove quietly ignores a letter already removed.
                letters.Remove(drive[0]);
            }

            foreach (var drive in AppServices.Instance().GetDiskRegistry().GetMountPoints())
            {
                if (drive.Length > 0)
                    letters.Remove(drive[0]);
            }

            return letters;
        }

        /// <summary>
        /// Returns the lowest free letter as a one-character string, or an empty string when every
        /// candidate is taken.
        /// </summary>
        public static string GetFirstAvailableDriveLetter()
        {
            List<char> letters = GetAvailableDriveLetters();
            if (letters.Count > 0)
            {
                return letters[0].ToString();
            }
            else
                return "";
            

        }


        public static BitmapImage ToBitmapImage(this System.Drawing.Bitmap bitmap)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                bitmap.Save(memory, ImageFormat.Png);
                memory.Position = 0;
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                // OnLoad reads the whole stream during EndInit, which lets the MemoryStream be
                // disposed when the using block ends.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                // Freezing makes the image read-only so it can be used from threads other than the
                // one that built it.
                bitmapImage.Freeze();

                return bitmapImage;
            }
        }

        

        /// <summary>
        /// Tries the 32-bit registry view under Wow6432Node first, then the native VideoLAN key,
        /// and returns that key's default value; null when neither key exists.
        /// </summary>
        internal static string GetVlcInstallPath()
        {
            RegistryKey lm = Registry.LocalMachine;

            RegistryKey VLCReg = lm.OpenSubKey(@"SOFTWARE\Wow6432Node\VideoLAN\VLC", false);
            if (VLCReg == null)
                VLCReg = lm.OpenSubKey(@"SOFTWARE\VideoLAN\VLC", false);

            if (VLCReg != null)
                using (VLCReg) return (string)VLCReg.GetValue("");
            else return null;
        }

        /// <summary>
        /// Resolves the command in two registry hops. The extension key's default value names a
        /// class, and that class's shell\open\command default value holds the command line. For
        /// "mp4" the dot is added first, giving ".mp4"; a missing key, an empty extension or any
        /// other failure yields "".
        /// </summary>
        internal static string GetDefaultOpenCommand(string ext)
        {
            // Get the root record of the registry
            RegistryKey rootKey = Registry.ClassesRoot;
            RegistryKey appKey = Registry.ClassesRoot;

            string appName = "";
            try
            {
                if (ext.Substring(0, 1) != ".")
                    ext = "." + ext;
                using (rootKey = rootKey.OpenSubKey(ext))
                    appName = (string)rootKey.GetValue("");
                using (appKey = appKey.OpenSubKey(appName + @"\shell\open\command"))
                    return Convert.ToString(appKey.GetValue(null));
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Path.GetExtension can throw on paths with invalid characters. The fallback then takes
        /// everything from the last dot, so "a.b.mkv" gives ".mkv", and a path without a dot gives
        /// "".
        /// </summary>
        internal static string GetExtension(string path)
        {
            string extension = "";

            try
            {
                extension = System.IO.Path.GetExtension(path);
            }
            catch
            {
                if (path.Contains('.'))
                    extension = path.Substring(path.LastIndexOf('.'));
            }
            return extension;
        }

        /// <summary>
        /// pathtoplay is what the player opens, while fullPath only supplies the extension used to
        /// find the registered handler. VLC is preferred whenever its registry key yields a
        /// non-empty path.
        /// </summary>
        public static void OpenInDefaultPlayer(String pathtoplay, String fullPath)
        {

            try
            {

                string app,args;

                string vlc = GetVlcInstallPath();
                if (!String.IsNullOrEmpty(vlc))
                {
                    app = vlc;
                    args = "--network-caching 10000 --started-from-file \"" + pathtoplay + "\"";
                }

                else
                {    

                    string opencommand = GetDefaultOpenCommand(GetExtension(fullPath));
                    opencommand = opencommand.Replace("%1", pathtoplay);
                    opencommand = opencommand.Replace("%L", pathtoplay);
                    
                    // For a command such as "C:\P\app.exe" "X", app becomes C:\P\app.exe and args
                    // keeps everything after the closing quote, leading space included; unquoted
                    // commands split at the first space found from index 1.
                    if (opencommand.StartsWith("\""))
                    {
                        app = opencommand.Substring(1, opencommand.IndexOf('"', 1) - 1);
                        args = opencommand.Substring(opencommand.IndexOf('"', 1) + 1);
                    }
                    else
                    {
                        // A command with no space makes IndexOf return -1, so Substring throws and
                        // the catch shows the warning; an empty command fails the same way.
                        app = opencommand.Substring(0, opencommand.IndexOf(' ', 1));
                        args = opencommand.Substring(opencommand.IndexOf(' ', 1) + 1);
                    }
                }

                args = args.Replace("--started-from-file ", "");
                    
                Process.Start(app,args);
            }
            catch
            {
                ShowMessage("Could not open default player, we recommend to install VideoLAN player", AppInfo.ProductName(), false, true);

            }

        }

        /// <summary>
        /// Writes a per-user Run value, named after the product plus "AutoRun", that points at the
        /// executing assembly's location, after removing any old value. CreateSubKey opens the Run
        /// key or creates it. Returns false if any step throws.
        /// </summary>
        public static Boolean AddToStartup()
        {
            try
            {
                RemoveFromStartup();

                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
                


                key.SetValue(AppInfo.ProductName()+"AutoRun", Assembly.GetExecutingAssembly().Location);

                key.Close();
            }
            catch
            {
                return false;
            }

            return true;


        }

        public static Boolean RemoveFromStartup()
        {
            try
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");



                // throwOnMissingValue is false, so removing an entry that does not exist still
                // returns true.
                key.DeleteValue(AppInfo.ProductName() + "AutoRun",false);

                key.Close();
            }
            catch
            {
                return false;
            }

            return true;

        }

        /// <summary>
        /// True only when the Run value exists and matches the current executable path
        /// case-insensitively, so an entry pointing at another install location gives false.
        /// Reading through CreateSubKey creates the Run key if it is absent.
        /// </summary>
        public static Boolean IsInStartup()
        {
            try
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");



                string m_val = (string)key.GetValue(AppInfo.ProductName() + "AutoRun");

                key.Close();

                if (m_val != null && m_val.ToLower() == Assembly.GetExecutingAssembly().Location.ToLower())
                    return true;
                else
                    return false;


            }
            catch
            {
                return false;
            }
        }

        public static void ActivateMainWindow()
        {
            // Runs at once on the UI thread or is queued there. A hidden window is shown and a
            // minimized one restored before Activate, so activation never targets a window the
            // user cannot see.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                if (!System.Windows.Application.Current.MainWindow.IsVisible)
                    System.Windows.Application.Current.MainWindow.Show();
                if (System.Windows.Application.Current.MainWindow.WindowState == WindowState.Minimized)
                    System.Windows.Application.Current.MainWindow.WindowState = WindowState.Normal;

                System.Windows.Application.Current.MainWindow.Activate();
            });
        }

        #region Taskbar Functions



        /// <summary>
        /// On OS major version 6 and later the shield comes from the stock icon call. The struct
        /// passed to that call carries its own size, and a failing HRESULT is raised as an
        /// exception. The icon handle is destroyed once the BitmapSource has been built; older
        /// versions use the SystemIcons shield.
        /// </summary>
        internal static BitmapSource GetShieldIcon()
        {
            BitmapSource shield = null;
            if (Environment.OSVersion.Version.Major >= 6)
            {
                var info = new FileOperations.StockIconInfo();
                info.Size = (uint)Marshal.SizeOf(typeof(FileOperations.StockIconInfo));
                Marshal.ThrowExceptionForHR(FileOperations.GetStockIconInfo(FileOperations.StockIconId.Shield, 
                                                                             FileOperations.StockIconFlags.Icon | FileOperations.StockIconFlags.LargeIcon,
                                                                             ref info));

                shield = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(info.IconHandle,
                    Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                FileOperations.DestroyIcon(info.IconHandle);
            }
            else
            {
                shield = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(System.Drawing.SystemIcons.Shield.Handle,
                    Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }

            return shield;
        }

        /// <summary>
        /// Stores a DWORD under the per-user FEATURE_BROWSER_EMULATION key, named by the running
        /// executable's file name taken from the first command-line argument, and creates the key
        /// when missing. If FeatureControl itself is absent or any write fails, the method returns
        /// silently.
        /// </summary>
        internal static void EnableBrowserEmulation()
        {
            try
            {
                var p = System.IO.Path.GetFileName(Environment.GetCommandLineArgs()[0]);


                RegistryKey browserKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION", true);
                if (browserKey == null)
                {
                    // Add Browser Emulation to FeatureControl
                    var k = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl", true);
                    browserKey = k.CreateSubKey("FEATURE_BROWSER_EMULATION");

                }
                // set required version for specified exe to IE10 Standards
                browserKey.SetValue(p, 10000, RegistryValueKind.DWord);
                browserKey.Close();
            }
            catch { }
        }

        /// <summary>
        /// Returns the Id of the first process named explorer, or -1 when none is running.
        /// </summary>
        internal static int GetExplorerProcessId()
        {
            var w = Process.GetProcessesByName("explorer");
            if (w != null && w.Length > 0)
                return w[0].Id;

            return -1;
        }

        internal static string GetProcessName(int processId)
        {
            // A process that has already exited gives null.
            try
            {
                // GetProcessById throws when no process has that Id, and the catch turns that into
                // null.
                Process p = Process.GetProcessById(processId);
                return p == null ? null : p.ProcessName;
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion

        #region TaskbarOverlays

        /// <summary>
        /// Maps each overlay state to an icon resource name and passes it to the taskbar, using the
        /// state's name as the description. None leaves the icon null, which clears the overlay,
        /// and a resource that is missing or not an Icon also ends up null. Nothing happens where
        /// the taskbar API is unsupported, and exceptions are ignored.
        /// </summary>
        public static void SetTaskbarOverlay(TaskbarStates.OverlayState state)
        {
            try
            {
                if (Microsoft.WindowsAPICodePack.Taskbar.TaskbarManager.IsPlatformSupported)
                {
                    string ovlIcon = "";
                    Icon icon = null;

                    switch (state)
                    {
                        case TaskbarStates.OverlayState.None:
                            ovlIcon = "";
                            break;
                        case TaskbarStates.OverlayState.Saving:
                            ovlIcon = "window_arrow_up";
                            break;
                        case TaskbarStates.OverlayState.Loading:
                            ovlIcon = "window_arrow_down";
                            break;

                        case TaskbarStates.OverlayState.SavingAndLoading:
                            ovlIcon = "window_updown";
                            break;
                    }

                    if (ovlIcon.Length > 0)
                    {
                        icon = EvteVanDrive.Properties.Resources.ResourceManager.GetObject(ovlIcon) as Icon;
                    }
                    Microsoft.WindowsAPICodePack.Taskbar.TaskbarManager.Instance.SetOverlayIcon(icon, state.ToString());
                }
            }catch { }
        }
        #endregion

    }
}
