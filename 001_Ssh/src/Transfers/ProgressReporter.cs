/*
 * Keeps one shared instance, created with the class, that stores the last value passed to
 * SetProgress; GetInstance always returns that same instance.
 */
namespace Transfers
{
    /// <summary>
    /// Application-wide transfer progress.
    /// </summary>
    public class ProgressReporter
    {
        private static readonly ProgressReporter instance = new ProgressReporter();

        private int progress;

        public static ProgressReporter GetInstance()
        {
            return instance;
        }

        public void SetProgress(int value)
        {
            progress = value;
        }
    }
}
