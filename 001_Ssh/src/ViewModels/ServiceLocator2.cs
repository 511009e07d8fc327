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
    /// <summary>
    /// Holds one shared instance of each app-wide service. Every accessor returns the object
    /// created in the constructor, or null for the language manager when it was skipped.
    /// </summary>
    public class ServiceLocator2
    {
        private static ServiceLocator2 instance;

        private readonly DiskRegistry diskRegistry;
        private UpdateChecker updateChecker;

        private UploadQueueManager uploadQueueManager;
        private BusyStateMonitor busyStateMonitor;

        private MessageHub eventAggregator;
        private BackgroundWorkerService backgroundService;
        private LanguageManager languageManager;
        private readonly Providers.ProviderRegistry providerRegistry;
        private readonly EvteVanDrive.MoveTracker moveTracker;

        public static ServiceLocator2 Instance()
        {
            // Created on the first call; every later call returns that same object.
            if (ServiceLocator2.instance is ServiceLocator2)
                return instance;

            return instance = new ServiceLocator2();
        }


        internal DiskRegistry MainViewModel()
        {
            return diskRegistry;
        }

        internal UpdateChecker NavigationService()
        {
            return updateChecker;
        }

        private void SetNavigationService(UpdateChecker a)
        {
            updateChecker = a;
        }

        internal UploadQueueManager DataService()
        {
            return uploadQueueManager;
        }

        private void SetDataService(UploadQueueManager a)
        {
            uploadQueueManager = a;
        }

        internal BusyStateMonitor DialogService()
        {
            return busyStateMonitor;
        }

        private void SetDialogService(BusyStateMonitor a)
        {
            busyStateMonitor = a;
        }

        public LanguageManager LanguageService()
        {
            return languageManager;
        }

        private void SetLanguageService(LanguageManager a)
        {
            languageManager = a;
        }

        internal MessageHub EventAggregator()
        {
            return eventAggregator;
        }

        internal Providers.ProviderRegistry GetProviders()
        {
            return providerRegistry;
        }

        internal EvteVanDrive.MoveTracker GetMoveTracker()
        {
            return moveTracker;
        }

        private ServiceLocator2()
        {
            providerRegistry = new Providers.ProviderRegistry();
            moveTracker = new EvteVanDrive.MoveTracker();
            diskRegistry = new DiskRegistry();
            eventAggregator = new MessageHub();
            backgroundService = new BackgroundWorkerService();

            SetNavigationService(new UpdateChecker());
            SetDataService(new UploadQueueManager());
            SetDialogService(new BusyStateMonitor());
            // The language manager is only built when MVVM Light's UI dispatcher has been set.
            // Otherwise LanguageService() returns null.
            if (GalaSoft.MvvmLight.Threading.DispatcherHelper.UIDispatcher is System.Windows.Threading.Dispatcher)
            {
                CreateLanguageService();
            }
        }

        // Kept out of the constructor, which then needs no WPF assembly when there is no UI.
        private void CreateLanguageService()
        {
            SetLanguageService(new LanguageManager(System.Windows.Application.Current.Resources, "en-US", null, "Language", "strings"));
            // The saved "Language" setting is applied straight after creation, so the
            // resources carry the user's language before any view reads them.
            LanguageService().ChangeLanguage(AppSettings.GetInstance().SettingsFile.GetValue("Language"), true);
        }

        public void Initialize()
        {
            // The licence state is refreshed on a thread-pool thread, so Initialize continues
            // without waiting for it.
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(
                (o) => {Licensing2.LicenseManager.UpdateState();}
            ));
            Helpers.ShellHelper.IsShellExtensionRegistered();
            diskRegistry.AutoConnectAll();

            NavigationService().Start();
        }

        public void Shutdown()
        {
            DataService().StopPolling();
            backgroundService.Shutdown();
            diskRegistry.DisconnectAll();
            // Save runs after DisconnectAll, so the registry is persisted in whatever state
            // disconnecting leaves it.
            diskRegistry.Save();
            DriveIcons.IconCache.ClearIconCache();
            NavigationService().PromptUpdate();
        }
    }
}
