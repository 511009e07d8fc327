/*
 * Presents a captured exception as readable text and lets the user either send it to the product's
 * bug-report address or dismiss it. Setting CapturedException also raises Message, because Message
 * is built from it on each read. The send command posts the version, the formatted text and, when
 * available, the language setting. It then closes the window and shows whatever text the server
 * returned.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using Application;
using FileTransferApp;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight;

namespace ErrorReporting
{
    class ErrorReportViewModel : ViewModelBase
    {
        private Exception capturedException;
        private RelayCommand _SendCommand;
        private RelayCommand _CancelCommand;

        public Exception CapturedException { 
            get
            {
                return capturedException;
            }
            set
            {
                Set(ref capturedException, value);
                RaisePropertyChanged("Message");
            }
        }

        public string Message
        {
            get
            {
                if (capturedException == null)
                {
                    return "";
                }

                // Stack frames are flattened by removing the indented frame prefix as it appears
                // in several .NET display languages; for example "   at X.Y()" becomes "X.Y()".
                // The inner exception text, treated the same way, follows after a blank line, then
                // the OS version.
                string body = capturedException.ToString();
                string innerExtra = "";

                if (capturedException.InnerException != null)
                {
                    innerExtra = capturedException.InnerException.ToString();
                    innerExtra = innerExtra.Replace("   at ", "");
                    innerExtra = innerExtra.Replace("   en ", "");
                    innerExtra = innerExtra.Replace("   em ", "");
                    innerExtra = innerExtra.Replace("   à ", "");
                }

                body = body.Replace("   at ", "");
                body = body.Replace("   en ", "");
                body = body.Replace("   em ", "");
                body = body.Replace("   à ", "");
                return body + Environment.NewLine + Environment.NewLine + innerExtra + Environment.NewLine  + "OS version: " + Environment.OSVersion.ToString();
            }

        }

        public RelayCommand SendCommand
        {
            get
            {
                return _SendCommand
                    ?? (_SendCommand = new RelayCommand(
                                          () =>
                                          {
                                              // The post runs synchronously before the window
                                              // closes. An empty reply, which is also what any
                                              // failure yields, shows no message.
                                              string resp = SendErrorMessage();
                                              WindowManager.MessageBus.CloseWindowByViewModel(this, true);
                                              if (!String.IsNullOrEmpty(resp))
                                              {
                                                  Helpers.ShellHelper.ShowMessage(resp, AppInfo.ProductName(), false, false);
                                              }
                                          }));
            }
        }

        public RelayCommand CancelCommand
        {
            get
            {
                return _CancelCommand
                    ?? (_CancelCommand = new RelayCommand(
                                          () =>
                                          {
                                              WindowManager.MessageBus.CloseWindowByViewModel(this, true);
                                          }));
            }
        }

        private string SendErrorMessage()
        {
            try
            {
                string WebPage = AppInfo.BugReportUrl();

                WebClient wc = new WebClient();

                NameValueCollection info = new NameValueCollection();
                info.Add("version", AppInfo.Version);
                info.Add("exception", Message);
                // A missing or unreadable Language setting is ignored, and the report is sent
                // without the lang field.
                try
                {
                    string lang = AppSettings.GetInstance().SettingsFile.GetValue("Language");
                    info.Add("lang",lang);
                }
                catch
                {
                }

                // UploadValues sends the fields form-encoded in a POST body and returns the raw
                // reply, which is decoded as UTF-8 and handed back to the caller.
                byte[] response = wc.UploadValues(WebPage, "POST", info);

                string resp = Encoding.UTF8.GetString(response);
                if (resp != null)
                {
                    return resp;
                }
            }
            catch { }

            return "";
        }
    }
}
