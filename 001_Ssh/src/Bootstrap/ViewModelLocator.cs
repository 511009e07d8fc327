/*
 * Serves six view models to views through properties, each resolved from the MvvmLight SimpleIoc
 * default container that the static constructor sets up as the service locator. The static
 * constructor runs once, before the first instance or static member is used, so every getter can
 * rely on the registrations already being in place.
 */
using System.Windows;
using GalaSoft.MvvmLight.Threading;
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
using AppShell;
using CloudDriveViewModels;
using Uploads;
using Settings;
using AboutViewModels;
using Licensing;

namespace Bootstrap
{
    internal class ViewModelLocator
    {
        static ViewModelLocator()
        {

            // ServiceLocator.Current is pointed at SimpleIoc.Default before registering, because
            // the getters below resolve through ServiceLocator.Current and would otherwise not
            // reach these registrations.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
            SimpleIoc.Default.Register<AppTitleViewModel>();
            SimpleIoc.Default.Register<CloudAccountsViewModel>();
            SimpleIoc.Default.Register<UploadsViewModel>();
            SimpleIoc.Default.Register<SettingsViewModel>();
            SimpleIoc.Default.Register<AboutViewModel>();
            SimpleIoc.Default.Register<LicenseViewModel>();
            
        }

        /// <summary>
        /// Each getter asks the container by type without a key, so repeated reads hand back the
        /// one instance SimpleIoc keeps for that type.
        /// </summary>
        public AppTitleViewModel Main
        {            
            get
            {
                return ServiceLocator.Current.GetInstance<AppTitleViewModel>();               
            }
        }

        public CloudAccountsViewModel DisksControl
        {
            get
            {
                return ServiceLocator.Current.GetInstance<CloudAccountsViewModel>();
            }
        }

        public UploadsViewModel UploadsControl
        {
            get
            {
                return ServiceLocator.Current.GetInstance<UploadsViewModel>();
            }
        }

        public SettingsViewModel OptionsControl
        {
            get
            {
                return ServiceLocator.Current.GetInstance<SettingsViewModel>();
            }
        }

        public AboutViewModel HelpControl
        {
            get
            {
                return ServiceLocator.Current.GetInstance<AboutViewModel>();
            }
        }

        public LicenseViewModel ProControl
        {
            get
            {
                return ServiceLocator.Current.GetInstance<LicenseViewModel>();
            }
        }

        public static void Cleanup()
        {
        }
    }
}
