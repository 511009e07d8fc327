/*
 * Drives the dialog where a license code is entered to unlock Pro features. The OK command
 * activates the code on a background task and handles the result back on the UI thread. A valid,
 * unexpired license closes the dialog; any other result shows a message and re-enables input.
 * IsActivating and its inverse NotIsActivating are kept in step so the view can disable controls
 * while activation runs.
 */
using Application;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;
using Licensing2;
using System;
using System.Text;
using System.Threading.Tasks;
using Localization;

namespace CXmWjUN7pTROcb0U9tL
{
    public class BuyLicenseViewModel : ViewModelBase
    {
        private string _LicenseCode;
        private bool _IsActivating;
        private string _ProInfoText;
        private RelayCommand _OkCommand;

        /// <summary>
        /// A null or empty argument falls back to the localized ONLYPRO text. The settings view
        /// model constructs this dialog with null when an unlicensed user turns on the startup
        /// password.
        /// </summary>
        public BuyLicenseViewModel(string ProInfoText)
        {
            _LicenseCode = "";

            if (!String.IsNullOrEmpty(ProInfoText))
            {
                this.ProInfoText = ProInfoText;
            }
            else
            {
                this.ProInfoText = Localizer.Instance.GetResource("ONLYPRO");
            }
        }

        //Sets the LicenseCode property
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

        public string BuyLicenseUrl
        {
            get
            {
                return AppInfo.ProVersionUrl();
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
                // NotIsActivating is computed from the same field, so its change must be raised
                // here or bindings to it would keep the old value.
                RaisePropertyChanged("NotIsActivating");
            }
        }

        public string ProInfoText
        {
            get
            {
                return _ProInfoText;
            }

            set
            {
                Set(ref _ProInfoText, value);
                RaisePropertyChanged("ProInfoText");
            }
        }

        public bool NotIsActivating
        {
            get
            {
                return !_IsActivating;
            }
        }

        /// <summary>
        /// Gets the OkCommand
        /// </summary>
        public RelayCommand OkCommand
        {
            get
            {
                return _OkCommand
                    ?? (_OkCommand = new RelayCommand(
                                          () =>
                                          {
                                              // An empty code does nothing: no task starts and
                                              // IsActivating stays false.
                                              if (LicenseCode.Length > 0)
                                              {
                                                  IsActivating = true;
                                                  // Activation runs off the UI thread. The result is
                                                  // handled inside CheckBeginInvokeOnUI so the message
                                                  // boxes, property changes and window closing happen
                                                  // on the dispatcher.
                                                  Task.Factory.StartNew(() =>
                                                  {
                                                      string res = LicenseManager.ActivateLicense(LicenseCode);
                                                      DispatcherHelper.CheckBeginInvokeOnUI(() =>
                                                      {
                                                          // The activation call signals success with the exact
                                                          // string "OK"; any other string is shown to the user
                                                          // as the failure text.
                                                          if (res == "OK")
                                                          {
                                                              // An accepted code can still be expired. In that
                                                              // case the expiry date is shown, IsActivating is
                                                              // reset so another code can be tried, and the dialog
                                                              // stays open.
                                                              if (LicenseManager.LicenseExpiration < DateTime.Now)
                                                              {
                                                                  Helpers.ShellHelper.ShowMessage(Localizer.Instance.GetFormattedResource("LICENSEEXPIRED", new string[] { LicenseManager.LicenseExpiration.ToShortDateString() }), AppInfo.ProductName(), false, false);
                                                                  IsActivating = false;
                                                                  return;
                                                              }
                                                              Helpers.ShellHelper.ShowMessage(Localizer.Instance.GetResource("ACTIVATESUCCESS"), AppInfo.ProductName(), false, false);
                                                              // Only this path closes the dialog, passing true as
                                                              // the result, and it leaves IsActivating set because
                                                              // the window is going away.
                                                              WindowManager.MessageBus.CloseWindowByViewModel(this, true);
                                                          }
                                                          else
                                                          {
                                                              Helpers.ShellHelper.ShowMessage(res, AppInfo.ProductName(), false, false);
                                                              IsActivating = false;
                                                          }
                                                      });
                                                  });
                                                 
                                              }
                                          }));
            }
        }
    }
}
