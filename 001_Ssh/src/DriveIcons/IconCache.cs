/*
 * Gives a mounted drive letter a provider-specific icon in Explorer. SaveDriveIcon writes the
 * provider's icon resource once into an Icons folder under the temp directory, then points the
 * drive's DefaultIcon registry value under the current user at that file. RemoveDriveKey deletes
 * that drive's registry key, and ClearIconCache deletes the Icons folder. Every method swallows
 * all exceptions, so callers never see a failure.
 */
using Application;
using Microsoft.Win32;
using System.Drawing;
using System.IO;

namespace DriveIcons
{
    internal class IconCache
    {
        public static void SaveDriveIcon(string providerName, string driveLetter)
        {
            try
            {
                var iconFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), AppInfo.ProductName(), "Icons");
                if (!System.IO.Directory.Exists(iconFolder))
                {
                    System.IO.Directory.CreateDirectory(iconFolder);
                }
                // OneDrive For Business shares the OneDrive icon resource and cached file.
                if (providerName == "OneDrive For Business")
                {
                    providerName = "OneDrive";
                }
                // The cached file name is the lower-cased provider name plus _disk.ico, for
                // example onedrive_disk.ico. An existing file is reused without being rewritten.
                var iconPath = System.IO.Path.Combine(iconFolder, providerName.ToLower() + "_disk.ico");
                if (!System.IO.File.Exists(iconPath))
                {
                    // Resource names swap dots for underscores, unlike the cached file name, which
                    // keeps them; Magenta Cloud and Mail.com have the short names magenta and mailcom.
                    var resourceName = providerName.ToLower().Replace(".", "_").Replace("magenta cloud", "magenta").Replace("mail_com", "mailcom") + "_disk";
                    var sourceIcon = (Icon)EvteVanDrive.Properties.Resources.ResourceManager.GetObject(resourceName);
                    // A file left empty or partial by a missing icon or a failed save is removed,
                    // so the next mount writes it again.
                    try
                    {
                        using (FileStream fileStream = new FileStream(iconPath, FileMode.Create))
                        {
                            sourceIcon.Save(fileStream);
                        }
                    }
                    catch
                    {
                        System.IO.File.Delete(iconPath);
                        throw;
                    }
                }
                // CreateSubKey opens the key if it already exists, so a repeat call for the same
                // letter only overwrites the key's default value with the icon path.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Classes\\Applications\\Explorer.exe\\Drives\\" + driveLetter + "\\DefaultIcon"))
                {
                    key.SetValue("", iconPath);
                }
            }
            catch
            {
            }
        }

        public static void RemoveDriveKey(string driveLetter)
        {
            try
            {
                // Removes the drive letter's whole key, including the DefaultIcon subkey written
                // by SaveDriveIcon. Deleting a key that does not exist throws, and that exception
                // is ignored.
                Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\Applications\\Explorer.exe\\Drives\\" + driveLetter);
            }
            catch
            {
            }
        }

        public static void ClearIconCache()
        {
            try
            {
                var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), AppInfo.ProductName(), "Icons");
                if (System.IO.Directory.Exists(tempPath))
                {
                    // The recursive delete removes every cached icon; SaveDriveIcon recreates the
                    // folder and the needed file on its next call.
                    System.IO.Directory.Delete(tempPath, true);
                }
            }
            catch
            {
            }
        }
    }
}
