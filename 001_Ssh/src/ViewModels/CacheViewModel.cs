/*
 * Binds the fields of the disk settings dialog to one MountedDisk. Each property reads the
 * matching disk member, or the DisplayName of the account the disk returns. Each setter writes
 * that member and then raises a change notification. The list of time units is taken from the enum
 * and the help link from AppInfo. The clear-cache command is built the first time it is read.
 */
using System;
using System.Collections.Generic;
using Application;
using DiskMounting;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace ViewModels
{
    /// <summary>
    /// View model of the disk settings dialog. Every setter writes straight through to the disk;
    /// the caller saves the disk list after the dialog closes.
    /// </summary>
    internal class CacheViewModel : ViewModelBase
    {
        /// <summary>
        /// Set once in the constructor; every getter and setter goes through this disk, so the view
        /// model holds no values of its own.
        /// </summary>
        private readonly MountedDisk disk;

        private RelayCommand clearCacheCommand;

        public CacheViewModel(MountedDisk disk)
        {
            this.disk = disk;
        }

        public string CloudAccountAlias
        {
            // Calls Account() on every get and set, so the name is read from and written to
            // whatever account the disk returns at that moment.
            get { return disk.Account().DisplayName; }
            set
            {
                disk.Account().DisplayName = value;
                // The string must match the property name exactly, or bound controls won't
                // refresh; the same holds in every setter below. Setters raise the event even when
                // the new value equals the old one.
                RaisePropertyChanged("CloudAccountAlias");
            }
        }

        public string CacheFolder
        {
            get { return disk.CacheFolder; }
            set
            {
                disk.CacheFolder = value;
                RaisePropertyChanged("CacheFolder");
            }
        }

        public bool LimitCacheSize
        {
            get { return disk.LimitCacheSize; }
            set
            {
                disk.LimitCacheSize = value;
                RaisePropertyChanged("LimitCacheSize");
            }
        }

        public long CacheSizeLimit
        {
            get { return disk.CacheSizeLimit; }
            set
            {
                disk.CacheSizeLimit = value;
                RaisePropertyChanged("CacheSizeLimit");
            }
        }

        public int FolderCacheTimeValue
        {
            get { return disk.FolderCacheTimeValue; }
            set
            {
                disk.FolderCacheTimeValue = value;
                RaisePropertyChanged("FolderCacheTimeValue");
            }
        }

        public AppInfo.TimeUnit FolderCacheTimeUnits
        {
            get { return disk.FolderCacheTimeUnits; }
            set
            {
                disk.FolderCacheTimeUnits = value;
                RaisePropertyChanged("FolderCacheTimeUnits");
            }
        }

        public IEnumerable<AppInfo.TimeUnit> TimeUnits
        {
            // Builds a new array on each read, holding every declared TimeUnit in order of its
            // underlying value, for the units drop-down.
            get { return (AppInfo.TimeUnit[])Enum.GetValues(typeof(AppInfo.TimeUnit)); }
        }

        public bool BackgroundUploads
        {
            get { return disk.BackgroundUploads; }
            set
            {
                disk.BackgroundUploads = value;
                RaisePropertyChanged("BackgroundUploads");
            }
        }

        public bool Autoconnect
        {
            get { return disk.Autoconnect; }
            set
            {
                disk.Autoconnect = value;
                RaisePropertyChanged("Autoconnect");
            }
        }

        public bool ReadOnly
        {
            get { return disk.ReadOnly; }
            set
            {
                disk.ReadOnly = value;
                RaisePropertyChanged("ReadOnly");
            }
        }

        public string HelpCacheUrl
        {
            get { return AppInfo.HelpCacheUrl(); }
        }

        public RelayCommand ClearCacheCommand
        {
            get
            {
                // Created on the first read and then reused, so every binding gets the same
                // command object; executing it calls ClearCache on the disk at once.
                if (clearCacheCommand == null)
                    clearCacheCommand = new RelayCommand(() => disk.ClearCache());
                return clearCacheCommand;
            }
        }
    }
}
