using System;
using System.Collections.Generic;
using System.Windows;
using GalaSoft.MvvmLight.Threading;

namespace WindowManager
{
    /// <summary>
    /// The window service: opens the window that belongs to a view model's type, with the view
    /// model as its DataContext, and closes it again on the view model's word.
    /// </summary>
    internal static class MessageBus
    {
        private static readonly Dictionary<Type, Type> windowTypes = new Dictionary<Type, Type>
        {
            { typeof(ErrorReporting.ErrorReportViewModel), typeof(ErrorReporting.ErrorReportWindow) },
            { typeof(CXmWjUN7pTROcb0U9tL.BuyLicenseViewModel), typeof(CXmWjUN7pTROcb0U9tL.BuyLicenseWindow) },
            { typeof(Updates.UpdateDownloadViewModel), typeof(Updates.UpdateDownloadWindow) },
            { typeof(Sharing.ShareLinkViewModel), typeof(Sharing.ShareLinkWindow) },
            { typeof(ViewModels.CacheViewModel), typeof(EvteVanDrive.Views.DiskConfigWindow) }
        };

        /// <summary>
        /// Opens the paired window modally on the UI thread, over the main window while that is
        /// shown, and returns its dialog result once it has closed. The token is not used.
        /// </summary>
        public static bool? ShowWindowByViewModel(object viewModel, object token)
        {
            bool? result = null;
            DispatcherHelper.UIDispatcher.Invoke(() =>
            {
                Window window = (Window)Activator.CreateInstance(windowTypes[viewModel.GetType()]);
                window.DataContext = viewModel;
                Window owner = System.Windows.Application.Current.MainWindow;
                if (owner != null && owner != window && owner.IsVisible)
                {
                    window.Owner = owner;
                }
                result = window.ShowDialog();
            });
            return result;
        }

        /// <summary>
        /// Closes the open window whose DataContext is the view model, with the given result.
        /// </summary>
        public static void CloseWindowByViewModel(object viewModel, bool? result)
        {
            DispatcherHelper.UIDispatcher.Invoke(() =>
            {
                foreach (Window window in System.Windows.Application.Current.Windows)
                {
                    if (window.DataContext == viewModel)
                    {
                        if (result.HasValue)
                        {
                            window.DialogResult = result;
                        }
                        else
                        {
                            window.Close();
                        }
                        return;
                    }
                }
            });
        }
    }
}
