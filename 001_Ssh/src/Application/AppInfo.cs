/*
 * Holds the program's fixed identity data: its version string, its product name and the web
 * addresses and support mailbox that other code calls. It also holds small stateless helpers:
 * reordering an item in an observable list, turning a unit and count into a TimeSpan, formatting
 * transfer progress, computing a lowercase hex MD5 digest and spotting throwaway system or editor
 * files. Nothing is cached or shared between calls; each result depends only on the arguments or
 * the current culture. The licensing code builds on ComputeMd5Hex and the license and activation
 * addresses, and the update checker matches server replies against WebsiteUrl and DownloadUrl as
 * prefixes.
 */
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Windows;
using System.Runtime.Serialization.Json;
using IOPath = System.IO.Path;


namespace Application
{
    /// <summary>
    /// Utility class for global static methods.
    /// </summary>
    internal static class AppInfo
    {
        /// <summary>
        /// Left and Right shift an item one index down or up; Top and Bottom send it to the first
        /// or last index.
        /// </summary>
        internal enum MoveDirection
        {
            Left,
            Right,
            Top,
            Bottom
        }

        internal enum TimeUnit
        {
            Seconds,
            Minutes,
            Hours
        }

        /// <summary>
        /// Sent to the server as the "v" query value in VerifyCheckUrl's address.
        /// </summary>
        public static string Version
        {
            get
            {
                return "1.4.1";
            }
        }

        public static string ProductName() { return "GalbeTor"; }
        /// <summary>
        /// The query carries the version and the current culture name, e.g. "?v=1.4.1&amp;l=en-US"
        /// under an English (US) culture.
        /// </summary>
        public static string VersionCheckUrl() { return @"https://www.vendor-site.example/checkversion/" + "?v=" + AppInfo.Version + "&l=" + CultureInfo.CurrentCulture.Name; }

        public static string WebsiteUrl() { return @"https://www.vendor-site.example/"; }
        public static string DownloadUrl() { return @"https://download.vendor-site.example/"; }
        public static string HelpUrl() { return @"https://www.vendor-site.example/links/help.php"; }
        public static string HelpCacheUrl() { return @"https://www.vendor-site.example/links/helpcache.php"; }
        public static string ContactFormUrl() { return @"https://www.vendor-site.example/links/contactform/"; }
        public static string LicenseCheckUrl() { return @"https://www.vendor-site.example/store/checklic.php"; }
        public static string ActivationUrl() { return @"https://www.vendor-site.example/store/activate.php" ; }
        public static string ProVersionUrl() { return @"https://www.vendor-site.example/links/proversion.php"; }
        public static string BugReportUrl() { return @"https://www.vendor-site.example/links/bugReport/sendbug.php"; }
        public static string TranslateUrl() { return @"https://www.vendor-site.example/en/translate/"; }
        public static string DokanUrl() { return @"https://www.vendor-site.example/links/dokan.php"; }

        public static string SupportEmail() { return "contact@vendor-site.example";}

        /// <summary>
        /// Returns the item's index after the call; the item must already be in the list. Example
        /// with three items: item at 0 and Left gives -1, which is out of range, so nothing moves
        /// and 0 is returned; item at 2 and Bottom gives 2, equal to its position, so no Move is
        /// made.
        /// </summary>
        internal static int MoveItem<T>(ObservableCollection<T> list, T item, MoveDirection direction)
        {
            int position = list.IndexOf(item);
            int new_position = position;
            switch (direction)
            {
                case MoveDirection.Left:
                    new_position = position - 1;
                    break;
                case MoveDirection.Right:
                    new_position = position + 1;
                    break;
                case MoveDirection.Top:
                    new_position = 0;
                    break;
                case MoveDirection.Bottom:
                    new_position = list.Count - 1;
                    break;
            }
            // Moves that would leave the bounds are ignored rather than clamped, so pressing Left
            // on the first item is a no-op.
            if (new_position >= 0 && new_position < list.Count)
            {
                // Skipping a same-index Move avoids a needless collection change notification.
                if (new_position != position)
                {
                    list.Move(position, new_position);
                    return new_position;
                }
            }
            return position;
        }

        /// <summary>
        /// Any unit other than Minutes or Hours is read as seconds. TimeSpan normalises overflow,
        /// so Minutes with 90 yields 1 hour 30 minutes.
        /// </summary>
        internal static TimeSpan ToTimeSpan(TimeUnit unit, int value)
        {
            if (unit == TimeUnit.Minutes)
            {
                return new TimeSpan(0, value, 0);
            }
            if (unit == TimeUnit.Hours)
            {
                return new TimeSpan(value, 0, 0);
            }
            return new TimeSpan(0, 0, value);
        }

        /// <summary>
        /// The unit is chosen from total alone so both numbers share it. Example: done 512, total
        /// 2048 gives "0.5/2 KB"; total 1048576 is not below the KB limit, so done 524288 gives
        /// "0.5/1 MB". GB values keep two decimals, and the decimal separator follows the current
        /// culture.
        /// </summary>
        internal static string FormatByteProgress(long done, long total)
        {
            if (total < 1048576)
            {
                string doneKb = (done / 1024f).ToString("##0.#");
                string totalKb = (total / 1024f).ToString("##0.#");
                return doneKb + "/" + totalKb + " KB";
            }
            if (total < 1073741824)
            {
                string doneMb = (done / 1048576f).ToString("##0.#");
                string totalMb = (total / 1048576f).ToString("##0.#");
                return doneMb + "/" + totalMb + " MB";
            }
            string doneGb = (done / 1073741824f).ToString("##0.##");
            string totalGb = (total / 1073741824f).ToString("##0.##");
            return doneGb + "/" + totalGb + " GB";
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the text. BitConverter yields uppercase pairs joined by
        /// dashes; removing the dashes and lowering gives 32 lowercase hex characters, the form the
        /// license server requests are signed with.
        /// </summary>
        internal static string ComputeMd5Hex(string text)
        {
            byte[] bytes = new UTF8Encoding().GetBytes(text);
            HashAlgorithm hash = (HashAlgorithm)CryptoConfig.CreateFromName("MD5");
            byte[] digest = hash.ComputeHash(bytes);
            return BitConverter.ToString(digest).Replace("-", string.Empty).ToLower();
        }

        /// <summary>
        /// Expects a bare file name, since the prefixes are tested at the start of the string.
        /// Prefix tests are case-sensitive, while the fixed names and the ".tmp" suffix are
        /// compared after lowercasing, so "Thumbs.db" matches but a name beginning "~" must also
        /// end in ".tmp".
        /// </summary>
        internal static bool IsTempFile(string fileName)
        {
            if (fileName.StartsWith("~$"))
            {
                return true;
            }
            if (fileName.StartsWith(".~"))
            {
                return true;
            }
            if (fileName.StartsWith("~") && fileName.ToLower().EndsWith(".tmp"))
            {
                return true;
            }
            if (fileName.ToLower() == "desktop.ini")
            {
                return true;
            }
            if (fileName.ToLower() == "thumbs.db")
            {
                return true;
            }
            if (fileName.ToLower() == ".ds_store")
            {
                return true;
            }
            return false;
        }

    }
}
