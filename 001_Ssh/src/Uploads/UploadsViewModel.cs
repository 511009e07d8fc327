/*
 * Exposes the shared upload queue's list for binding, plus a command that removes completed
 * uploads from that queue.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight.Command;
using CloudUploads;
using CustomCollections;
using ViewModels;

namespace Uploads
{
    internal class UploadsViewModel
    {
        public ObservableList<UploadTask> UploadsList
        {
            get
            {
                return AppServices.Instance().GetUploadQueue().List;
            }
        }


        private RelayCommand _clearCommand;

        
        public RelayCommand GetActionCommand
        {
            get
            {
            // The command is created once on first read, and each run acts on whatever queue
            // AppServices returns at that moment.
            if (_clearCommand == null)
                _clearCommand = new RelayCommand(() => AppServices.Instance().GetUploadQueue().RemoveCompleted());
            return _clearCommand;
            }
        }
    }
}
