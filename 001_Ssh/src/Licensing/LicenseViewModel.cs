/*
 * Backs the license page: it shows whether the product is activated, who it is licensed to and the
 * license type, and offers commands to buy, enter or remove a license. RefreshLicenseState is
 * where state is copied from LicenseManager into these properties. It runs after a code is entered
 * or removed, and when the title view model sees an activation. While IsActivating is true, both
 * IsActivated and NotIsActivated report false, so views bound to either flag hide their content
 * during activation.
 */
using Application;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Licensing2;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using Localization;

namespace Licensing
{
    public class LicenseViewModel : ViewModelBase
    {
        private bool _IsActivated;
        private bool _IsActivating;
        private string _LicenseCode;
        private string _LicensedTo;
        private string _LicenseType;
        private RelayCommand _BuyLicenseCommand;
        private RelayCommand _EnterLicenseCommand;
        private RelayCommand _RemoveLicenseCommand;

        /// <summary>
        /// Worked cases: activated and idle gives true; activated while a code is being activated
        /// gives false; not activated gives false regardless.
        /// </summary>
        public bool IsActivated
        {
            get
            {
                if (_IsActivated)
                {
                    if (_IsActivating)
                        return false;
                    return true;
                }

                return false;
            }
            set
            {
                Set(ref _IsActivated, value);
                // NotIsActivated has no setter of its own, so its change is raised whenever the
                // activated flag is set.
                RaisePropertyChanged("NotIsActivated");
            }
        }

        /// <summary>
        /// True only when neither activated nor activating; for example, _IsActivated false with
        /// _IsActivating true gives false.
        /// </summary>
        public bool NotIsActivated
        {
            get
            {
                if (!_IsActivated)
                {
                    if (_IsActivating)
                        return false;
                    return true;
                }
                return false;
            }
        }

        public bool IsActivating
        {
            get
            {
                
                return _IsActivating;
            }
            set
            {
                Set(ref _IsActivating, value);
                // Both computed flags depend on _IsActivating, so they are re-raised here. Without
                // this, bindings would keep showing the pre-activation state.
                RaisePropertyChanged("IsActivated");
                RaisePropertyChanged("NotIsActivated");
            }
        }

        public string LicenseCode
        {
            get
            {
                return _LicenseCode;
            }

            set
            {
                Set(ref _LicenseCode, value);
            }
        }

        public string LicensedTo
        {
            get
            {
                return _LicensedTo;
            }
            set
            {
                Set(ref _LicensedTo, value);
            }
        }
        public string LicenseType
        {
            get
            {
                return _LicenseType;
            }
            set
            {
                Set(ref _LicenseType, value);
            }
        }

        public string BuyLicenseUrl
        {
            get
            {
                return AppInfo.ProVersionUrl();
            }
        }

        public string ActivationCode
        {
            get
            {
                // This value is read straight from LicenseManager each time; its only change
                // notification is the all-properties one in RefreshLicenseState.
                return LicenseManager.ActivationCode;
            }
        }

        public RelayCommand BuyLicenseCommand
        {
            get
            {
                return _BuyLicenseCommand
                    ?? (_BuyLicenseCommand = new RelayCommand(
                                          () =>
                                          {
                                              // Opening the purchase page in the default handler
                                              // can throw; the error is dropped and nothing else
                                              // happens.
                                              try
                                              {
                                                  Process.Start(AppInfo.ProVersionUrl());
                                              }
                                              catch
                                              {
                                              }
                                          }));
            }
        }

        /// <summary>
        /// Gets the EnterLicenseCommand
        /// </summary>
        public RelayCommand EnterLicenseCommand
        {
            get
            {
                return _EnterLicenseCommand
                    ?? (_EnterLicenseCommand = new RelayCommand(
                                          () =>
                                          {
                                              try
                                              {
                                                  // An empty code is ignored. Otherwise the view
                                                  // switches to the activating state and the
                                                  // activation call runs on a background task.
                                                  if (LicenseCode.Length > 0)
                                                  {
                                                      IsActivating = true;
                                                      Task.Factory.StartNew(() =>
                                                      {
                                                          string res = LicenseManager.ActivateLicense(LicenseCode);
                                                          // IsActivating is cleared before the result is
                                                          // examined, so both visibility flags switch back
                                                          // whether activation succeeded or failed.
                                                          IsActivating = false;

                                                          if (res == "OK")
                                                          {
                                                              // The state is refreshed before the expiry check, so
                                                              // the page reflects what LicenseManager reports even
                                                              // when the expiry message follows.
                                                              RefreshLicenseState();
                                                              if (LicenseManager.LicenseExpiration < DateTime.Now)
                                                              {
                                                                  Helpers.ShellHelper.ShowMessage(Localizer.Instance.GetFormattedResource("LICENSEEXPIRED", new string[] { LicenseManager.LicenseExpiration.ToShortDateString() }), AppInfo.ProductName(), false, false);
                                                                  return;
                                                              }
                                                              Helpers.ShellHelper.ShowMessage(Localizer.Instance.GetResource("ACTIVATESUCCESS"), AppInfo.ProductName(), false, false);
                                                          }
                                                          else
                                                          {
                                                              Helpers.ShellHelper.ShowMessage(res, AppInfo.ProductName(), false, false);
                                                          }
                                                      });
                                                  }
                                              }
                                              catch
                                              {
                                              }
                                          }));
            }
        }

        public RelayCommand RemoveLicenseCommand
        {
            get
            {
                return _RemoveLicenseCommand
                    ?? (_RemoveLicenseCommand = new RelayCommand(
                                          () =>
                                          {
                                              try
                                              {
                                                  // ShowMessage with both trailing flags true serves
                                                  // as a confirmation that names the current licensee.
                                                  // The license is deactivated and the page refreshed
                                                  // only when it returns true.
                                                  if (Helpers.ShellHelper.ShowMessage(Localizer.Instance.GetFormattedResource("REMOVELICENSESURE", new string[] { LicensedTo }), AppInfo.ProductName(), true, true))
                                                  {
                                                      LicenseManager.Deactivate();
                                                      RefreshLicenseState();
                                                  }
                                              }
                                              catch
                                              {
                                              }
                                          }));
            }
        }

        /// <summary>
        /// The branch reads the IsActivated getter back, so the result also depends on
        /// IsActivating; for example, while activating, the licensee and type are blanked. When
        /// activated, the licensee comes from LicenseManager and the type is always the localized
        /// UNLIMITEDTIMEPRO text.
        /// </summary>
        internal void RefreshLicenseState()
        {
            IsActivated = LicenseManager.IsActivated();
            if (IsActivated)
            {
                LicensedTo = LicenseManager.Licensee;
                LicenseType = Localizer.Instance.GetResource("UNLIMITEDTIMEPRO");
            }
            else
            {
                LicensedTo = "";
                LicenseType = "";
            }
            // A null property name tells bindings that every property changed, which also
            // refreshes ActivationCode and the computed flags.
            RaisePropertyChanged(null);
        }

        /// <summary>
        /// Fields start empty rather than null, so the Length check in EnterLicenseCommand and the
        /// bindings see strings before the first refresh.
        /// </summary>
        public LicenseViewModel()
        {
            _LicenseCode = "";
            _LicensedTo = "";
            _LicenseType = "";
        }
    }
}
