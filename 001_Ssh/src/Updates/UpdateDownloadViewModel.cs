/*
 * Downloads an update file and runs it. Nothing happens until GetNowCommand calls Download, which
 * saves the file named by the URL's last path segment into an updates folder under the local app
 * settings path using an asynchronous WebClient. Progress events feed the bound Progress and
 * ProgressText, and CancelCommand aborts the transfer. The completion handler deletes the partial
 * file, reports the error or starts the file with the constructor's arguments, then closes the
 * window owning this view model.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.IO;
using System.Diagnostics;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Application;
using WindowManager;
using FileTransferApp;

namespace Updates
{
    public class UpdateDownloadViewModel : ViewModelBase
    {
        string _url;
        WebClient _wc;
        string _path;
        string _args;

        /// <summary>
        /// args is passed unchanged to the downloaded file when it is started.
        /// </summary>
        public UpdateDownloadViewModel(string url, string args)
        {
            _url = url;
            _args = args; 
        }

        private float _progress = 0;
        public float Progress
        {
            get
            {
                return _progress;
            }
            set
            {
                Set("Progress", ref _progress, value);
            }
        }

        private string _progressText = "";
        public string ProgressText
        {
            get
            {
                return _progressText;
            }
            set
            {
                Set("ProgressText", ref _progressText, value);
            }
        }

        private RelayCommand _cancelcommand;
        public RelayCommand CancelCommand
        {
            get
            {
                // Before Download has run, _wc is null and cancelling does nothing; afterwards
                // CancelAsync makes the completion handler see Cancelled.
                if (_cancelcommand == null)
                    _cancelcommand = new RelayCommand(() =>
                    {
                        if (_wc != null)
                            _wc.CancelAsync();
                       
                    });
                return _cancelcommand;
            }
        }


        private RelayCommand _nowcommand;
        public RelayCommand GetNowCommand
        {
            get
            {
            if (_nowcommand == null)
                _nowcommand = new RelayCommand(() =>
                {
                    Download();
                });
            return _nowcommand;
            }
        }


       void Download()
        {
            Uri u = new Uri(_url);
            // For a URL ending in /files/setup.exe the file name becomes setup.exe, stored in the
            // updates folder under the settings path.
            var file = System.IO.Path.GetFileName(u.LocalPath);

            var dir = AppSettings.GetInstance().SettingsFile.GetLocalAppSettingsPath() + "updates/";
            if (!System.IO.Directory.Exists(dir))
                System.IO.Directory.CreateDirectory(dir);

            _path = System.IO.Path.Combine(dir,file);

            _wc = new WebClient();
            _wc.DownloadProgressChanged += _wc_DownloadProgressChanged;
            _wc.DownloadFileCompleted += _wc_DownloadFileCompleted;
            _wc.DownloadFileAsync(new Uri(_url), _path);
           
        }

        private void _wc_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                try
                {
                    // A cancelled transfer can leave a partial file, which is removed; a failed
                    // delete is ignored.
                    System.IO.File.Delete(_path);
                }
                catch { }
            }
            else
            {
                if (e.Error != null)
                {
                    Helpers.ShellHelper.ShowMessage("Error downloading the newer version: " + e.Error.Message, AppInfo.ProductName(), false, false);
                }
                else if (!e.Cancelled && e.Error == null)
                {
                    try
                    {
                        Process.Start(_path, _args);
                    }
                    catch (Exception ex)
                    {
                        Helpers.ShellHelper.ShowMessage("Error starting the newer version: " + ex.Message, AppInfo.ProductName(), false, false);
                    }
                }
            }

            // This runs on every outcome, so the window closes after a cancel, an error or a
            // launch alike.
            MessageBus.CloseWindowByViewModel(this, false);
        }

        private void _wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            ProgressText = AppInfo.FormatByteProgress(e.BytesReceived, e.TotalBytesToReceive);
            // ProgressPercentage runs from 0 to 100 while Progress is a 0 to 1 fraction, so 45
            // percent becomes 0.45.
            Progress = e.ProgressPercentage / 100f;
        }


    }
}
