/*
 * Wraps three Windows API entry points: reading a shell stock icon into StockIconInfo, freeing
 * that icon's handle, and moving a file. The move falls back to managed File calls on other
 * platforms. A caller that gets an IconHandle back from GetStockIconInfo owns it and must pass it
 * to DestroyIcon when done.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Native
{
    /// <summary>
    /// Windows calls: the shell's stock icons and moving a file over another.
    /// </summary>
    internal static class FileOperations
    {
        public enum StockIconId : uint
        {
            Shield = 77
        }

        [Flags]
        public enum StockIconFlags : uint
        {
            LargeIcon = 0x0,
            /// <summary>
            /// Icon asks for IconHandle to be filled in. LargeIcon is zero, so large size is the
            /// default when no size bit is set.
            /// </summary>
            Icon = 0x100
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct StockIconInfo
        {
            /// <summary>
            /// Must be set to the struct's marshalled size before the call, or the shell rejects
            /// it.
            /// </summary>
            public uint Size;
            public IntPtr IconHandle;
            public int SystemImageIndex;
            public int IconIndex;
            /// <summary>
            /// Marshalled as a fixed inline buffer of 260 characters, matching the path field of
            /// the native struct.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string Path;
        }

        /// <summary>
        /// Returns an HRESULT, where zero means success.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHGetStockIconInfo")]
        public static extern int GetStockIconInfo(StockIconId id, StockIconFlags flags, ref StockIconInfo info);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool DestroyIcon(IntPtr handle);

        [DllImport("kernel32.dll", EntryPoint = "MoveFileExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileExW(string existing, string newName, int flags);

        /// <summary>
        /// Moves a file (flags as MoveFileEx takes them; 1 replaces the target). Outside Windows
        /// a target to replace is deleted first.
        /// </summary>
        public static bool MoveFileEx(string existing, string newName, int flags)
        {
            // On Windows NT the native call applies all the flags itself, and its result is passed
            // through.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                return MoveFileExW(existing, newName, flags);
            try
            {
                // Only the replace bit (1) is emulated, and other flag bits are ignored. Without
                // that bit, File.Move throws when the target exists, and the method then returns
                // false.
                if ((flags & 1) != 0 && File.Exists(newName))
                    File.Delete(newName);
                File.Move(existing, newName);
                return true;
            }
            catch
            {
                // Any exception from the delete or the move becomes false rather than propagating.
                return false;
            }
        }
    }
}
