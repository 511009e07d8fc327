/*
 * Starts the WPF application. A static constructor sets process-wide UI and networking defaults.
 * OnStartup then handles the shell-extension switches, keeps a single running instance and, when
 * configured, asks for a startup password before it hooks the global exception handlers. A second
 * launch forwards its first argument to the first instance through the SingleInstanceManager and
 * exits, and the first instance answers by activating its main window. Unhandled exceptions from
 * any thread or from the dispatcher go to ReportException, which opens an error-report window on
 * the UI dispatcher.
 */
namespace GalbeTor
{
    using System;
    using System.Net;
    using System.Security.AccessControl;
    using System.Web.Script.Serialization;
    using System.Windows;

    using ErrorReporting;

    using AppShell;

    using FileTransferApp;

    using ViewModels;

    using Application;

    using SingleInstance;

    using Localization;

    using Logging2;

    using Utilities;

    using Helpers;

    using GalaSoft.MvvmLight.Threading;

    using LoginDialogs;

    using Bootstrap;

    using Licensing2;

    using GalaSoft.MvvmLight.Messaging;

    public partial class GalbeTorApp: System.Windows.Application
    {
        /// <summary>
        /// Every launch builds the manager from the same fixed GUID, which is what lets
        /// IsFirstInstance and SendToFirstInstance in separate processes refer to one another.
        /// </summary>
        private static readonly SingleInstanceManager singleInstance =
            new SingleInstanceManager(new Guid("F550BE5F-1128-42C7-9DE6-9A46E077550C"));

        /// <summary>
        /// Re-entry guard shared by both exception handlers: while one report is being shown,
        /// further exceptions return without opening a second window.
        /// </summary>
        private static bool isReporting = false;

        /// <summary>
        /// A static constructor runs once, before GalbeTorApp is first used, so these process-wide
        /// settings exist before any window opens or any web request is made.
        /// </summary>
        static GalbeTorApp()
        {
            // Captures the current thread's dispatcher as DispatcherHelper.UIDispatcher.
            // ReportException later marshals onto it, so this has to run on the UI thread before
            // any exception can be reported.
            DispatcherHelper.Initialize();
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            ShellHelper.EnableBrowserEmulation();
            // The bitwise OR adds TLS 1.1 and 1.2 to the protocols already enabled rather than
            // replacing them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // A failure here is swallowed so the static constructor cannot throw; a throwing type
            // initializer would make GalbeTorApp unusable for the rest of the process.
            try
            {
                ServicePointManager.DefaultConnectionLimit = 300;
            }
            catch { }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Each shell-extension switch is honoured only when it is the sole argument. It
            // performs its action and exits before base.OnStartup, so no window or single-instance
            // listener is ever created.
            if(e.Args.Length == 1 && e.Args[0] == "/registerShellEx")
            {
                ShellHelper.InstallShellExtension();
                Environment.Exit(0);
            }

            if(e.Args.Length == 1 && e.Args[0] == "/unRegisterShellEx")
            {
                ShellHelper.UninstallShellExtension();
                Environment.Exit(0);
            }

            base.OnStartup(e);

            if(singleInstance.IsFirstInstance())
            {
                // The handler is subscribed before StartListening, so a message from a second
                // launch cannot arrive with no handler attached.
                singleInstance.MessageReceived += this.OnSecondInstanceStarted;
                singleInstance.StartListening();
                if(AppSettings.GetInstance().SettingsFile.GetBool("EnablePassword"))
                {
                    string p =
                        AppSettings.GetInstance()
                                   .SettingsFile.GetString("StartupPassword", "");
                    bool licenseFlag;
                    DateTime dt;
                    // The prompt runs only when a stored password is non-empty and the license
                    // check succeeds; otherwise startup continues without asking.
                    if(!string.IsNullOrEmpty(p) && LicenseManager.CheckLicense(out licenseFlag, out dt))
                    {
                        AppLog.GetInstance()
                              .Write(AppLog.LogLevel.Info, AppServices.Instance().GetLanguageManager().CurrentLanguage);
                        p = CryptoAndJsonHelper.Decrypt(p);

                        string pc = "";
                        // pc starts empty, so the loop prompts at least once for a non-empty
                        // password and repeats until the entered text equals the decrypted value.
                        // Cancelling the dialog exits the process, and each wrong entry shows a
                        // warning before the next prompt.
                        while(p != pc)
                        {
                            if(!
                                 BrowserLoginDialog.PromptForPassword(
                                     Localizer.Instance.GetResource("PASSPROTECTED"), AppInfo.ProductName(), ref pc, true))
                            {
                                Environment.Exit(0);
                            }

                            if(p != pc)
                            {
                                MessageBox.Show(Localizer.Instance.GetResource("WRONGPASSWORD"), AppInfo.ProductName(), MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                    }
                }
            }
            else
            {
                // Only the first command-line argument is forwarded, or an empty string when there
                // is none. The process then exits, so only the first instance reaches the handler
                // hookup below.
                string path = "";
                if(e.Args.Length != 0)
                {
                    path = e.Args[0];
                }

                singleInstance.SendToFirstInstance(path);
                Environment.Exit(0);
            }

            // The handlers are attached after the instance and password checks, so only a process
            // that passed both reports errors through ReportException.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
        }

        /// <summary>
        /// On logoff or shutdown, the main window is told it is shutting down before the base
        /// handling runs.
        /// </summary>
        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            (Current.MainWindow as AppShell.MainWindow).SetShuttingDown(true);
            base.OnSessionEnding(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            singleInstance.Dispose();
            ViewModelLocator.Cleanup();
            base.OnExit(e);
        }

        /// <summary>
        /// Runs in the first instance when a later launch sends its message, and brings the
        /// existing main window forward.
        /// </summary>
        private void OnSecondInstanceStarted(object sender, MessageEventArgs<string> e)
        {
            ShellHelper.ActivateMainWindow();
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ReportException((Exception)e.ExceptionObject);
        }

        private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Handled is set after reporting so the dispatcher keeps running instead of ending the
            // application. The AppDomain handler above has no such flag to set.
            ReportException(e.Exception);

            e.Handled = true;
        }

        private static void ReportException(Exception exception)
        {
            if(isReporting)
            {
                return;
            }

            // The flag is set before the synchronous Invoke and cleared after it, so it covers the
            // whole time the report window call takes.
            isReporting = true;
            ErrorReportViewModel vm = new ErrorReportViewModel();
            vm.CapturedException = exception;
            // Invoke marshals to the UI thread because the AppDomain handler can be raised on a
            // worker thread that cannot create windows.
            DispatcherHelper.UIDispatcher
                            .Invoke(
                                 () =>
                                 {
                                     WindowManager.MessageBus.ShowWindowByViewModel(vm, null);
                                 });
            isReporting = false;
        }
    }
}
