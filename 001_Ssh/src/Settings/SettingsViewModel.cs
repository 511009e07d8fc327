/*
 * Exposes the application settings page. Most options read from the shared settings file, and the
 * setters that write to it save the file immediately, so no separate apply step is needed.
 * Auto-start and the shell menu are instead read from the system through the shell helper. The
 * startup password is stored encrypted, and turning the password prompt on requires an activated
 * license.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Application;
using CXmWjUN7pTROcb0U9tL;
using FileTransferApp;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Licensing2;
using Utilities;
using ViewModels;
using System.Windows.Media.Imaging;

namespace Settings
{
    class SettingsViewModel : ViewModelBase
    {
        public List<string> Languages
        {
            get
            {
                // The list is rebuilt from the language manager on each read rather than cached.
                return AppServices.Instance().GetLanguageManager().ListLanguages(true, null, null);
            }
        }

        public string CurrentLanguage
        {
            get
            {
                return AppServices.Instance().GetLanguageManager().GetNativeName();
            }
            set
            {
                AppServices.Instance().GetLanguageManager().ChangeLanguage(value, false);
                AppSettings.GetInstance().SettingsFile.Save();
            }
        }

        public string MoreLanguagesUrl
        {
            get
            {
                return AppInfo.TranslateUrl();
            }
        }

        public bool EnableAutoStart
        {
            get
            {
                // This reflects the actual startup registration, so a change made outside the app
                // shows up on the next read.
                return Helpers.ShellHelper.IsInStartup();
            }
            set
            {
                if (value)
                {
                    Helpers.ShellHelper.AddToStartup();
                }
                else
                {
                    Helpers.ShellHelper.RemoveFromStartup();
                }
                // Raised after the change so the checkbox re-reads IsInStartup and shows the real
                // outcome.
                RaisePropertyChanged("EnableAutoStart");
                AppSettings.GetInstance().SettingsFile.Save();
            }
        }

        public bool MinimizeToTray
        {
            get
            {
                return AppSettings.GetInstance().SettingsFile.GetBool("MinimizeToTray");
            }
            set
            {
                AppSettings.GetInstance().SettingsFile.SetValue("MinimizeToTray", value);
                AppSettings.GetInstance().SettingsFile.Save();
            }
        }

        public bool StartMinimized
        {
            get
            {
                return AppSettings.GetInstance().SettingsFile.GetBool("StartMinimized");
            }
            set
            {
                AppSettings.GetInstance().SettingsFile.SetValue("StartMinimized", value);
                AppSettings.GetInstance().SettingsFile.Save();
            }
        }

        public bool EnablePassword
        {
            get
            {
                return AppSettings.GetInstance().SettingsFile.GetBool("EnablePassword");
            }
            set
            {
                // Turning the password on without an activated license opens the buy-license
                // dialog with its default text, then assigns false through this same setter. For
                // example, value true while unlicensed ends in the else branch, with false stored
                // and saved.
                if(value && !LicenseManager.IsActivated())
                {
                    var vm = new BuyLicenseViewModel(null);
                    WindowManager.MessageBus.ShowWindowByViewModel(vm, null);
                    EnablePassword = false;
                }
                else
                {
                    AppSettings.GetInstance().SettingsFile.SetValue("EnablePassword", value);
                    AppSettings.GetInstance().SettingsFile.Save();
                }
                
            }
        }

        public string StartupPassword
        {
            get
            {
                // Empty means no password: the empty default is returned as is, and only non-empty
                // values are decrypted.
                string pass = AppSettings.GetInstance().SettingsFile.GetString("StartupPassword", "");
                if (!String.IsNullOrEmpty(pass))
                {
                    pass = CryptoAndJsonHelper.Decrypt(pass);
                }
                return pass;
            }
            set
            {
                string pass = value;
                // Only non-empty values are encrypted, so clearing the password stores an empty
                // string that the getter returns unchanged.
                if (!String.IsNullOrEmpty(value))
                {
                    pass = CryptoAndJsonHelper.Encrypt(pass);
                }
                    
                AppSettings.GetInstance().SettingsFile.SetValue("StartupPassword", pass);
                AppSettings.GetInstance().SettingsFile.Save();

            }
        }

        public bool ShellMenuEnabled
        {
            get
            {
                return Helpers.ShellHelper.IsShellExtensionRegistered();
            }
            set
            {
                // The helper acts only when the requested state differs from the registered one,
                // because the change goes through an elevated helper. Re-raising lets the checkbox
                // show the registration as it stands after the attempt.
                if (value != Helpers.ShellHelper.IsShellExtensionRegistered())
                {
                    Helpers.ShellHelper.ElevateShellExtensionChange(value);
                    RaisePropertyChanged("ShellMenuEnabled");
                }
            }
        }

        public bool ShowSharedDrives
        {
            get
            {
                return AppSettings.GetInstance().SettingsFile.GetBool("ShowSharedDrives");
            }
            set
            {
                 AppSettings.GetInstance().SettingsFile.SetValue("ShowSharedDrives", value);
                 AppSettings.GetInstance().SettingsFile.Save();
            }
        }

        public bool OpenExplorer
        {
            get
            {
                return AppSettings.GetInstance().SettingsFile.GetBool("OpenExplorer");
            }
            set
            {
                AppSettings.GetInstance().SettingsFile.SetValue("OpenExplorer", value);
                AppSettings.GetInstance().SettingsFile.Save();
            }
        }

        public BitmapSource UACImage
        {
            get
            {
                // The shield icon comes from the shell helper for the view to bind, and it is
                // fetched on each read.
                return Helpers.ShellHelper.GetShieldIcon();
           }

        }

    }
}
