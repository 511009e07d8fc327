/*
 * Keeps a list of per-disk view models in step with the shared disk registry and offers a command
 * to add a cloud account. The constructor fills the list, then subscribes to the registry list's
 * collection-changed event. Additions are appended one by one, while any other change rebuilds the
 * whole list. Adding an account runs a WinForms provider picker owned by the WPF main window,
 * applies the unactivated limits and hands the new account to the registry.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using CustomCollections;

namespace CloudDriveViewModels
{
	internal class CloudAccountsViewModel : GalaSoft.MvvmLight.ViewModelBase
	{
		private ObservableList<CloudDriveViewModels.CloudDriveViewModel> disksList;

		private GalaSoft.MvvmLight.Command.RelayCommand addAccountCommand;

		public CloudAccountsViewModel()
		{
			this.disksList = new ObservableList<CloudDriveViewModels.CloudDriveViewModel>();
			this.ReloadDisks();
			((INotifyCollectionChanged)ViewModels.AppServices.Instance().GetDiskRegistry().List).CollectionChanged += this.OnDisksCollectionChanged;
		}

		/// <summary>
		/// Rebuilds from scratch under a lock on the list: it clears the list, then wraps each
		/// registered disk in a new view model, in registry order.
		/// </summary>
		private void ReloadDisks()
		{
			lock (DisksList)
			{
				this.DisksList.Clear();
				foreach (DiskMounting.MountedDisk disk in ViewModels.AppServices.Instance().GetDiskRegistry().List)
				{
					CloudDriveViewModels.CloudDriveViewModel cloudDriveViewModel = new CloudDriveViewModels.CloudDriveViewModel(disk);
					this.DisksList.Add(cloudDriveViewModel);
				}
			}
		}

		private void OnDisksCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Only additions are applied item by item; Remove, Replace, Move and Reset all fall
			// through to a full ReloadDisks.
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				lock (DisksList)
				{
					foreach (object obj in e.NewItems)
					{
						CloudDriveViewModels.CloudDriveViewModel cloudDriveViewModel = new CloudDriveViewModels.CloudDriveViewModel((DiskMounting.MountedDisk)obj);
						this.DisksList.Add(cloudDriveViewModel);
					}
					return;
				}
			}
			this.ReloadDisks();
		}

		public ObservableList<CloudDriveViewModels.CloudDriveViewModel> DisksList
		{
			get
			{
				return this.disksList;
			}
			set
			{
				this.Set<ObservableList<CloudDriveViewModels.CloudDriveViewModel>>("DisksList", ref this.disksList, value, false);
			}
		}

		public GalaSoft.MvvmLight.Command.RelayCommand AddAccountCommand
		{
			get
			{
			if (this.addAccountCommand == null)
			{
				this.addAccountCommand = new GalaSoft.MvvmLight.Command.RelayCommand(delegate
				{
					// Wraps the WPF main window handle so the WinForms dialog can take it as
					// owner; the handle is released once the dialog closes.
					NativeWindow nativeWindow = new NativeWindow();
					nativeWindow.AssignHandle(new WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle);
					// The form is disposed however the command ends.
					using AccountForms.AddAccountForm formAddAccount = new AccountForms.AddAccountForm();
					formAddAccount.ShowDialog(nativeWindow);
					nativeWindow.ReleaseHandle();
					// An empty provider selection means there is nothing to add.
					if (string.IsNullOrEmpty(formAddAccount.GetSelectedProvider()))
					{
						return;
					}
					Accounts.CloudAccount cloudAccount;
					if (!Licensing2.LicenseManager.IsActivated())
					{
						CXmWjUN7pTROcb0U9tL.BuyLicenseViewModel proNotice = null;
						// Without activation there are two limits: three or more registered disks,
						// or at least one disk already using the chosen provider. The provider
						// check runs second and replaces the first notice, so with 3 disks of
						// which one uses the same provider, the provider-specific message is the
						// one shown.
						if (ViewModels.AppServices.Instance().GetDiskRegistry().List.Count >= 3)
						{
							proNotice = new CXmWjUN7pTROcb0U9tL.BuyLicenseViewModel(Localization.Localizer.Instance.GetResource("ADDMOREACCOUNTSPRO"));
						}
						if (ViewModels.AppServices.Instance().GetDiskRegistry().List.Count((DiskMounting.MountedDisk d) => d.Account().Provider == formAddAccount.GetSelectedProvider()) >= 1)
						{
							proNotice = new CXmWjUN7pTROcb0U9tL.BuyLicenseViewModel(Localization.Localizer.Instance.GetFormattedResource("ADDACCOUNTSPRO", new object[]
							{
								formAddAccount.GetSelectedProvider()
							}));
						}
						if (proNotice != null)
						{
							WindowManager.MessageBus.ShowWindowByViewModel(proNotice, null);
							return;
						}
					}
					cloudAccount = ViewModels.AppServices.Instance().GetProviders().GetProvider(formAddAccount.GetSelectedProvider()).CreateAccount();
					// A null account from the provider's CreateAccount is reported as an error,
					// and nothing is registered.
					if (cloudAccount == null)
					{
						System.Windows.MessageBox.Show(Localization.Localizer.Instance.GetResource("ERRORADDINGACCOUNT"));
					}
					else
					{
						// The alias starts out as the account name. DisksList is not touched here;
						// only the registry is asked to create the disk.
						cloudAccount.DisplayName = cloudAccount.Name;
						ViewModels.AppServices.Instance().GetDiskRegistry().Create(cloudAccount);
					}
				});
			}
			return this.addAccountCommand;
			}
		}
	}
}
