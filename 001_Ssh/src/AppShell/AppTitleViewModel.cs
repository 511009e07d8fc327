/*
 * Builds the window title from the product name, adding " Pro" when the license is activated, and
 * keeps that title current. The loaded command subscribes to license activation and starts the
 * application services. Each later activation re-raises the title and refreshes the shared license
 * view model.
 */
using Application;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Licensing;
using Licensing2;
using ViewModels;

namespace AppShell
{
    public class AppTitleViewModel : ViewModelBase
    {
        private string _Title;
        private RelayCommand _loadedCommand;

        public AppTitleViewModel()
        {
            _Title = "";
        }

        public string Title
        {
            // The title is recomputed on every read, so a value assigned through the setter is
            // replaced the next time a binding reads it.
            get
            {
                _Title = AppInfo.ProductName();
                if (LicenseManager.IsActivated())
                {
                    _Title += " Pro";
                }
                return _Title;
            }

            set
            {
                Set(ref _Title, value);
            }
        }

        public RelayCommand LoadedCommand
        {
            get
            {
                return _loadedCommand
                    ?? (_loadedCommand = new RelayCommand(
                                          () =>
                                          {
                                              // Each execution adds another handler, so repeated
                                              // executions make OnActivated run several times per
                                              // activation.
                                              LicenseManager.Activated += OnActivated;
                                              AppServices.Instance().Initialize();
                                          }));
            }
        }

        /// <summary>
        /// Bindings re-read the recomputed title, then the LicenseViewModel held by the service
        /// locator pulls the new license state.
        /// </summary>
        private void OnActivated()
        {
            RaisePropertyChanged("Title");
            CommonServiceLocator.ServiceLocator.Current.GetInstance<LicenseViewModel>().RefreshLicenseState();
        }
    }
}
