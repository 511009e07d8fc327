// Stand-in for the Windows API Code Pack (not served here): the taskbar members that GalbeTor's
// ShellHelper calls. It draws no overlay, so it reports the platform as unsupported and callers
// skip the overlay; on Windows the real library takes its place.
using System.Drawing;

namespace Microsoft.WindowsAPICodePack.Taskbar
{
    public class TaskbarManager
    {
        private static readonly TaskbarManager instance = new TaskbarManager();

        private TaskbarManager()
        {
        }

        public static TaskbarManager Instance
        {
            get { return instance; }
        }

        public static bool IsPlatformSupported
        {
            get { return false; }
        }

        public void SetOverlayIcon(Icon icon, string accessibilityText)
        {
        }
    }
}
