/*
 * Backs an About screen with the app version, an update status read from the shared update
 * checker, a help command and a command that posts the user's ErrorMsg text to a contact form. The
 * update-related properties are worked out again on each read. The view therefore only sees a new
 * state after RefreshVersionState raises their change notifications.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Web;
using Application;
using GalaSoft.MvvmLight.Command;
using Localization;

namespace AboutViewModels
{
	public class AboutViewModel : GalaSoft.MvvmLight.ViewModelBase
	{
		private string errorMsg;

		private RelayCommand helpCommand;

		private RelayCommand noOpCommand;

		private RelayCommand sendErrorCommand;

		public string Version
		{
			get
			{
				return AppInfo.Version;
			}
		}

		/// <summary>
		/// Derived from NotUpToDate, so each read asks the update checker again.
		/// </summary>
		public bool UpToDate
		{
			get
			{
				return !this.NotUpToDate;
			}
		}

		public bool NotUpToDate
		{
			get
			{
				return ViewModels.AppServices.Instance().GetUpdateChecker().HasUpdate();
			}
		}

		public string ErrorMsg
		{
			get
			{
				return this.errorMsg;
			}
			set
			{
				this.Set<string>("ErrorMsg", ref this.errorMsg, value, false);
			}
		}

		public string NewVersionMsg
		{
			get
			{
				if (this.UpToDate)
				{
					return Localizer.Instance.GetResource("ISUPTODATE");
				}
				return Localizer.Instance.GetResource("NEWVERSION");
			}
		}

		public string NewVersionMsg2
		{
			get
			{
				if (this.UpToDate)
				{
					return "";
				}
				return Localizer.Instance.GetResource("RESTARTTOINSTALL");
			}
		}

		public RelayCommand HelpCommand
		{
			get
			{
				if (this.helpCommand == null)
				{
					this.helpCommand = new RelayCommand(delegate
					{
						try
						{
							// Any exception while launching the help URL is caught, so the command
							// then has no visible effect.
							Process.Start(AppInfo.HelpUrl());
						}
						catch
						{
						}
					});
				}
				return this.helpCommand;
			}
		}

		public RelayCommand NoOpCommand
		{
			get
			{
			if (this.noOpCommand == null)
			{
				this.noOpCommand = new RelayCommand(delegate
				{
				});
			}
			return this.noOpCommand;
			}
		}

		public RelayCommand SendErrorCommand
		{
			get
			{
			if (this.sendErrorCommand == null)
			{
				this.sendErrorCommand = new RelayCommand(new Action(this.SendErrorMessage));
			}
			return this.sendErrorCommand;
			}
		}

		/// <summary>
		/// Call this after the update result changes. All four update-dependent properties are
		/// raised because none of them keeps a stored value.
		/// </summary>
		internal void RefreshVersionState()
		{
			base.RaisePropertyChanged("NewVersionMsg");
			base.RaisePropertyChanged("NewVersionMsg2");
			base.RaisePropertyChanged("UpToDate");
			base.RaisePropertyChanged("NotUpToDate");
		}

		public AboutViewModel()
		{
			this.errorMsg = "";
		}

		/// <summary>
		/// Posts ErrorMsg as the URL-encoded form field msg to the contact form. The text is
		/// cleared and the confirmation shown only when the upload returns without throwing; on an
		/// exception both steps are skipped and the text stays in the box.
		/// </summary>
		private void SendErrorMessage()
		{
			try
			{
				using (WebClient webClient = new WebClient())
				{
					webClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
					webClient.UploadString(AppInfo.ContactFormUrl(), "msg=" + HttpUtility.UrlEncode(this.ErrorMsg));
				}
				this.ErrorMsg = "";
				Helpers.ShellHelper.ShowMessage(Localizer.Instance.GetResource("MESSAGESENT"), AppInfo.ProductName(), false, false);
			}
			catch
			{
			}
		}
	}
}
