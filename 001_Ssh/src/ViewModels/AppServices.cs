/*
 * Builds the program's shared services once, behind a lazily created single instance, and runs
 * their start-up and shut-down steps in a fixed order. Instance() creates the object on its first
 * call; the constructor builds every service, and Initialize then starts license, disk and update
 * work. Shutdown stops uploads and background work before disconnecting and saving the disks, and
 * leaves the update prompt for last.
 */
using System.Windows;
using System.Threading;

using DiskManager;
using Updates;
using UploadManagement;
using BusyStateTracking;
using LanguageManagement;
using FileTransferApp;
using Messaging;
using Services;

namespace ViewModels
{
    public class AppServices
    {
        /// <summary>
        /// Null until the first Instance() call; after that, the same object is returned for every
        /// later call.
        /// </summary>
        private static AppServices instance;

        private readonly DiskRegistry diskRegistry;
        private UpdateChecker updateChecker;

        private UploadQueueManager uploadQueueManager;
        private BusyStateMonitor busyStateMonitor;

        private MessageHub messageHub;
        private BackgroundWorkerService backgroundService;
        private LanguageManager languageManager;
        private readonly Providers.ProviderRegistry providerRegistry;
        private readonly EvteVanDrive.MoveTracker moveTracker;

        /// <summary>
        /// There is no locking here, so the only guarantee is the null check on the static field.
        /// </summary>
        public static AppServices Instance()
        {
            if (instance != null)
                return instance;

            return instance = new AppServices();
        }


        internal DiskRegistry GetDiskRegistry()
        {
            return diskRegistry;
        }

        internal UpdateChecker GetUpdateChecker()
        {
            return updateChecker;
        }

        /// <summary>
        /// The private setters are called only from the constructor, so these services are fixed
        /// once the object is built.
        /// </summary>
        private void SetUpdateChecker(UpdateChecker value)
        {
            updateChecker = value;
        }

        internal UploadQueueManager GetUploadQueue()
        {
            return uploadQueueManager;
        }

        private void SetUploadQueue(UploadQueueManager value)
        {
            uploadQueueManager = value;
        }

        internal BusyStateMonitor GetBusyStateMonitor()
        {
            return busyStateMonitor;
        }

        private void SetBusyStateMonitor(BusyStateMonitor value)
        {
            busyStateMonitor = value;
        }

        public LanguageManager GetLanguageManager()
        {
            return languageManager;
        }

        private void SetLanguageManager(LanguageManager value)
        {
            languageManager = value;
        }

        internal MessageHub GetMessageHub()
        {
            return messageHub;
        }

        internal Providers.ProviderRegistry GetProviders()
        {
            return providerRegistry;
        }

        internal EvteVanDrive.MoveTracker GetMoveTracker()
        {
            return moveTracker;
        }

        private AppServices()
        {
            providerRegistry = new Providers.ProviderRegistry();
            moveTracker = new EvteVanDrive.MoveTracker();
            diskRegistry = new DiskRegistry();
            messageHub = new MessageHub();
            backgroundService = new BackgroundWorkerService();

            SetUpdateChecker(new UpdateChecker());
            SetUploadQueue(new UploadQueueManager());
            SetBusyStateMonitor(new BusyStateMonitor());
            // The language manager is only built when MVVM Light's UI dispatcher has been set.
            // Otherwise GetLanguageManager() returns null.
            if (GalaSoft.MvvmLight.Threading.DispatcherHelper.UIDispatcher is System.Windows.Threading.Dispatcher)
            {
                CreateLanguageManager();
            }
        }

        // Kept out of the constructor, which then needs no WPF assembly when there is no UI.
        private void CreateLanguageManager()
        {
            SetLanguageManager(new LanguageManager(System.Windows.Application.Current.Resources, "en-US", null, "Language", "strings"));
            // Applies the saved "Language" setting as soon as the manager exists, before any
            // caller can fetch it.
            GetLanguageManager().ChangeLanguage(AppSettings.GetInstance().SettingsFile.GetValue("Language"), true);
        }

        /// <summary>
        /// The license state is updated on a thread-pool thread so it does not hold up this method;
        /// shell registration, drive auto-connect and the update checker run on the caller's
        /// thread, in that order.
        /// </summary>
        public void Initialize()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(
                (o) => {Licensing2.LicenseManager.UpdateState();}
            ));
            Helpers.ShellHelper.IsShellExtensionRegistered();
            diskRegistry.AutoConnectAll();

            GetUpdateChecker().Start();
        }

        /// <summary>
        /// Polling and background work are stopped before the drives are disconnected and the
        /// registry is saved; the update prompt runs only after everything else has been shut down.
        /// </summary>
        public void Shutdown()
        {
            GetUploadQueue().StopPolling();
            backgroundService.Shutdown();
            diskRegistry.DisconnectAll();
            diskRegistry.Save();
            DriveIcons.IconCache.ClearIconCache();
            GetUpdateChecker().PromptUpdate();
        }
    }
}
