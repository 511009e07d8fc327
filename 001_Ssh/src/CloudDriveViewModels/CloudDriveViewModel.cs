/*
 * Wraps one mounted disk for a list row. It turns the disk's account and state into bindable text,
 * an icon and enabled flags, and exposes commands to connect or disconnect, remove, reorder,
 * rename and open the drive in Explorer. State-dependent properties are worked out again on each
 * read and raised again when the disk fires StateChanged. Connecting and disconnecting run on a
 * background task, and error dialogs go back to the UI thread. Ordering and removal go through the
 * shared disk registry, after which the up and down visibility flags are raised again.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Application;
using Events;
using GalaSoft.MvvmLight.Threading;
using Localization;

namespace CloudDriveViewModels
{
	internal class CloudDriveViewModel : GalaSoft.MvvmLight.ViewModelBase
	{
		/// <summary>
		/// The wrapped disk; every property reads through it instead of caching values.
		/// </summary>
		private DiskMounting.MountedDisk disk;

		/// <summary>
		/// One instance handed out by FreeDisksList and refilled on each read.
		/// </summary>
		private ObservableCollection<string> freeDisks;

		private GalaSoft.MvvmLight.Command.RelayCommand connectCommand;

		private GalaSoft.MvvmLight.Command.RelayCommand removeCommand;

		private GalaSoft.MvvmLight.Command.RelayCommand moveDownCommand;

		private GalaSoft.MvvmLight.Command.RelayCommand moveUpCommand;

		private GalaSoft.MvvmLight.Command.RelayCommand renameCommand;

		private GalaSoft.MvvmLight.Command.RelayCommand openExplorerCommand;

		public CloudDriveViewModel(DiskMounting.MountedDisk disk)
		{
			this.freeDisks = new ObservableCollection<string>();
			this.disk = disk;
			// Subscribed so the state-dependent bindings are raised again on each state change of
			// this disk.
			this.disk.StateChanged += this.OnDiskStateChanged;
		}

		public string GetAccountName
		{
			get
			{
				return this.disk.Account().Name;
			}
		}

		public string CloudAccountAlias
		{
			get
			{
				return this.disk.Account().DisplayName;
			}
			set
			{
				this.disk.Account().DisplayName = value;
				base.RaisePropertyChanged("CloudAccountAlias");
			}
		}

		public string CloudName
		{
			get
			{
				return this.disk.Account().Provider;
			}
		}

		public BitmapImage CloudAccountIcon
		{
			get
			{
				// In any state other than Connected or Connecting, the provider's own icon is
				// used. A drive48 resource is looked up only for an active or starting connection.
				if (this.disk.State() != DiskMounting.MountedDisk.DiskState.Connected && this.disk.State() != DiskMounting.MountedDisk.DiskState.Connecting)
				{
					return this.disk.GetProviderIcon();
				}
				// The resource key is the lowercased provider name with dots and spaces turned
				// into underscores, so "A.b C" gives "drive48_a_b_c". The business OneDrive shares
				// the plain onedrive image, and a missing resource falls back to the provider
				// icon.
				string text = this.disk.Account().Provider.ToLower();
				if (text == "onedrive for business")
				{
					text = "onedrive";
				}
				Bitmap bitmap = (Bitmap)EvteVanDrive.Properties.Resources.ResourceManager.GetObject("drive48_" + text.Replace(".", "_").Replace(" ", "_"));
				if (bitmap != null)
				{
					return Helpers.ShellHelper.ToBitmapImage(bitmap);
				}
				return this.disk.GetProviderIcon();
			}
		}

		public string MountPoint
		{
			get
			{
				// The disk stores a bare letter; the colon is added for display and stripped again
				// by the setter, so "E:" is stored as "E".
				return this.disk.MountPoint + ":";
			}
			set
			{
				// A null value is ignored and raises no change notification.
				if (value == null)
				{
					return;
				}
				this.disk.MountPoint = value.Replace(":", "");
				base.RaisePropertyChanged("MountPoint");
			}
		}

		public string ConnectButtonText
		{
			get
			{
				// Any state other than the three handled ones shows an empty label.
				switch (this.disk.State())
				{
				default:
					return "";
				case DiskMounting.MountedDisk.DiskState.Disconnected:
					return Localizer.Instance.GetResource("CONNECT");
				case DiskMounting.MountedDisk.DiskState.Connecting:
					return Localizer.Instance.GetResource("CONNECTING");
				case DiskMounting.MountedDisk.DiskState.Connected:
					return Localizer.Instance.GetResource("DISCONNECT");
				}
			}
		}

		public bool CanChangeMountPoint
		{
			get
			{
				return this.disk.State() == DiskMounting.MountedDisk.DiskState.Disconnected;
			}
		}

		public bool CanConnectOrDisconnect
		{
			get
			{
				// Blocked only while a connection attempt is in progress.
				return this.disk.State() != DiskMounting.MountedDisk.DiskState.Connecting;
			}
		}

		public bool CanBrowse
		{
			get
			{
				return this.disk.State() == DiskMounting.MountedDisk.DiskState.Connected;
			}
		}

		public ObservableCollection<string> FreeDisksList
		{
			get
			{
				// Each read rebuilds the same collection. The current mount point comes first so
				// it stays selectable, followed by every drive letter reported free, each with a
				// colon.
				this.freeDisks.Clear();
				this.freeDisks.Add(this.MountPoint);
				foreach (char c in Helpers.ShellHelper.GetAvailableDriveLetters())
				{
					this.freeDisks.Add(c.ToString() + ":");
				}
				return this.freeDisks;
			}
		}

		public bool UpButtonVisible
		{
			get
			{
				return ViewModels.AppServices.Instance().GetDiskRegistry().CanMoveUp(this.disk);
			}
		}

		public bool DownButtonVisible
		{
			get
			{
				return ViewModels.AppServices.Instance().GetDiskRegistry().CanMoveDown(this.disk);
			}
		}

		/// <summary>
		/// Runs ToggleConnection on a thread-pool task, so the calling UI thread returns at once.
		/// </summary>
		private void StartToggleConnection()
		{
			Task.Factory.StartNew(new Action(this.ToggleConnection));
		}

		public GalaSoft.MvvmLight.Command.RelayCommand ConnectCommand
		{
			get
			{
			if (this.connectCommand == null)
			{
				this.connectCommand = new GalaSoft.MvvmLight.Command.RelayCommand(new Action(this.ExecuteConnect));
			}
			return this.connectCommand;
			}
		}

		public GalaSoft.MvvmLight.Command.RelayCommand RemoveCommand
		{
			get
			{
			if (this.removeCommand == null)
			{
				this.removeCommand = new GalaSoft.MvvmLight.Command.RelayCommand(new Action(this.ExecuteRemove));
			}
			return this.removeCommand;
			}
		}

		public GalaSoft.MvvmLight.Command.RelayCommand MoveDownCommand
		{
			get
			{
			if (this.moveDownCommand == null)
			{
				// The can-execute check asks the registry on each evaluation, the same test that
				// DownButtonVisible uses.
				this.moveDownCommand = new GalaSoft.MvvmLight.Command.RelayCommand(new Action(this.ExecuteMoveDown), new Func<bool>(this.CanExecuteMoveDown));
			}
			return this.moveDownCommand;
			}
		}

		public GalaSoft.MvvmLight.Command.RelayCommand MoveUpCommand
		{
			get
			{
			if (this.moveUpCommand == null)
			{
				this.moveUpCommand = new GalaSoft.MvvmLight.Command.RelayCommand(new Action(this.ExecuteMoveUp), new Func<bool>(this.CanExecuteMoveUp));
			}
			return this.moveUpCommand;
			}
		}

		public GalaSoft.MvvmLight.Command.RelayCommand RenameCommand
		{
			get
			{
			if (this.renameCommand == null)
			{
				this.renameCommand = new GalaSoft.MvvmLight.Command.RelayCommand(new Action(this.ExecuteRename));
			}
			return this.renameCommand;
			}
		}

		public GalaSoft.MvvmLight.Command.RelayCommand OpenExplorerCommand
		{
			get
			{
			if (this.openExplorerCommand == null)
			{
				this.openExplorerCommand = new GalaSoft.MvvmLight.Command.RelayCommand(new Action(this.ExecuteOpenExplorer));
			}
			return this.openExplorerCommand;
			}
		}

		/// <summary>
		/// Raises again every property whose value depends on disk state; the registry-based up and
		/// down flags are not included.
		/// </summary>
		private void OnDiskStateChanged(object sender, DataEventArgs<DiskMounting.MountedDisk> e)
		{
			base.RaisePropertyChanged("ConnectButtonText");
			base.RaisePropertyChanged("CanChangeMountPoint");
			base.RaisePropertyChanged("CanConnectOrDisconnect");
			base.RaisePropertyChanged("CloudAccountIcon");
			base.RaisePropertyChanged("CanBrowse");
		}

		/// <summary>
		/// Acts on the state at the moment it runs: Connected disconnects, Disconnected connects,
		/// and any other state, such as Connecting, leaves succeeded true and does nothing.
		/// Explorer opens at the drive root only after a successful connect and only when the
		/// OpenExplorer setting is on.
		/// </summary>
		private void ToggleConnection()
		{
			bool succeeded = true;
			bool connecting = false;
			if (this.disk.State() == DiskMounting.MountedDisk.DiskState.Connected)
			{
				succeeded = this.disk.Disconnect();
			}
			else if (this.disk.State() == DiskMounting.MountedDisk.DiskState.Disconnected)
			{
				connecting = true;
				succeeded = this.disk.Connect();
			}
			if (!succeeded)
			{
				// This runs on a background task, so the error dialog is sent to the UI thread.
				DispatcherHelper.CheckBeginInvokeOnUI(new Action(this.ShowConnectionError));
				return;
			}
			if (connecting && FileTransferApp.AppSettings.GetInstance().SettingsFile.GetBool("OpenExplorer"))
			{
				Process.Start("explorer.exe", this.disk.MountPoint + ":\\");
			}
		}

		private void ShowConnectionError()
		{
			Helpers.ShellHelper.ShowMessage(Localizer.Instance.GetFormattedResource("ERRORCONNECTING", new object[]
			{
				this.disk.Account().Provider,
				this.disk.MountPoint
			}), AppInfo.ProductName(), false, true);
		}

		private void ExecuteConnect()
		{
			// Disconnecting asks for confirmation and names the drive and provider; if the user
			// declines, the command stops.
			if (this.disk.State() == DiskMounting.MountedDisk.DiskState.Connected)
			{
				string msg = Localizer.Instance.GetFormattedResource("DISKDISCONNECTMSG", new object[]
				{
					this.disk.MountPoint + " (" + this.disk.Account().Provider + ")"
				});
				if (!Helpers.ShellHelper.ShowMessage(msg, AppInfo.ProductName(), true, true))
				{
					return;
				}
			}
			else if (!Licensing2.LicenseManager.IsActivated() && ViewModels.AppServices.Instance().GetDiskRegistry().List.Count > 3)
			{
				// Reached only when connecting without activation while the registry holds more
				// than three disks. With 4 disks this notice replaces the connection; with 3 the
				// connection goes ahead.
				CXmWjUN7pTROcb0U9tL.BuyLicenseViewModel proNotice = new CXmWjUN7pTROcb0U9tL.BuyLicenseViewModel(Localizer.Instance.GetResource("PRODISKSLIMIT"));
				WindowManager.MessageBus.ShowWindowByViewModel(proNotice, null);
				return;
			}
			this.StartToggleConnection();
		}

		private void ExecuteRemove()
		{
			if (Helpers.ShellHelper.ShowMessage(Localizer.Instance.GetResource("REMOVESURE"), AppInfo.ProductName(), true, true))
			{
				// The flags are raised after removal so the reorder buttons refresh against the
				// changed registry.
				ViewModels.AppServices.Instance().GetDiskRegistry().Remove(this.disk);
				base.RaisePropertyChanged("DownButtonVisible");
				base.RaisePropertyChanged("UpButtonVisible");
			}
		}

		private void ExecuteMoveDown()
		{
			// Registry order changes first, so the flags raised next reflect the new position.
			ViewModels.AppServices.Instance().GetDiskRegistry().MoveDown(this.disk);
			base.RaisePropertyChanged("DownButtonVisible");
			base.RaisePropertyChanged("UpButtonVisible");
		}

		private bool CanExecuteMoveDown()
		{
			return ViewModels.AppServices.Instance().GetDiskRegistry().CanMoveDown(this.disk);
		}

		private void ExecuteMoveUp()
		{
			ViewModels.AppServices.Instance().GetDiskRegistry().MoveUp(this.disk);
			base.RaisePropertyChanged("DownButtonVisible");
			base.RaisePropertyChanged("UpButtonVisible");
		}

		private bool CanExecuteMoveUp()
		{
			return ViewModels.AppServices.Instance().GetDiskRegistry().CanMoveUp(this.disk);
		}

		private void ExecuteRename()
		{
			// Opens the cache window for this disk. Once the call returns, the alias is read again
			// and the registry saved, which persists any new display name.
			WindowManager.MessageBus.ShowWindowByViewModel(new ViewModels.CacheViewModel(this.disk), null);
			base.RaisePropertyChanged("CloudAccountAlias");
			ViewModels.AppServices.Instance().GetDiskRegistry().Save();
		}

		private void ExecuteOpenExplorer()
		{
			// Opens Explorer at the drive root, so mount point E gives E:\.
			Process.Start("explorer.exe", this.disk.MountPoint + ":\\");
		}
	}
}
