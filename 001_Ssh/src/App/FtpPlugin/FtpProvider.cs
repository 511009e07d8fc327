/*
 * Implements the FTP cloud provider: it keeps connection settings in fields, stores them in the
 * account, and hands out one reused FluentFTP client. Authenticate loads the settings and tries to
 * connect, falling back to a login dialog on the UI thread. TryConnect saves the settings only
 * after a successful connect. Initialize then builds the root FtpFolder from "/" and lists it.
 * Every FtpFolder reaches the server through GetClient.
 */
using System;
using Accounts;
using App.Ftp;
using CloudStorage;
using Folders;
using FluentFTP;
using FtpLoginDialogs;
using Providers;
using Utilities;

namespace App.FtpPlugin
{
    [CloudClient("FTP")]
    [CloudDescription("FTP plugin")]
    public partial class FtpProvider : CloudProvider
	{
		private string userName;
		private string password;
		private string server;
		private int port;
		private bool passiveMode;
		private bool useSsl;
		/// <summary>
		/// Shared by every folder and file node of this provider; GetClient replaces it when the
		/// settings no longer match.
		/// </summary>
		private FtpClient client;
		private FtpEncodingMode encodingMode;
		/// <summary>
		/// Character encoding of the control connection, stored as its number (default 0).
		/// </summary>
		public enum FtpEncodingMode
		{
			AUTODETECT = 0,
			FORCEUTF8 = 1,
			LOCALCHARSET = 2
		}
		public FtpProvider()
		{
			Name = "FTP";
			SetIcon(GarsaLio.Properties.Resources.FtpIcon16x16);
			SetThumbnail(GarsaLio.Properties.Resources.Favicon32Ftp);
			SetPreview(GarsaLio.Properties.Resources.Favicon48Ftp);
		}
		public FtpClient GetClient()
		{
			// A new client is built whenever host, port, credentials or SSL mode change. Changing
			// only the encoding keeps the old client; the passive mode is applied on every call.
			if (client == null || client.Port != port || client.Host != server || client.Credentials.UserName != userName || client.Credentials.Password != password || client.EncryptionMode != (useSsl ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None))
			{
				client = new FtpClient();
                // AUTODETECT leaves the client's default encoding unchanged.
                if (encodingMode == FtpEncodingMode.FORCEUTF8)
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                }
                else if (encodingMode == FtpEncodingMode.LOCALCHARSET)
                {
                    client.Encoding = System.Text.Encoding.Default;
                }
				client.Port = port;
				client.Host = server;
				client.Credentials = new System.Net.NetworkCredential(userName, password);
				client.EncryptionMode = (useSsl ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None);
				// Each download and upload stream gets its own connection, so listings and other
				// commands can run on the shared client meanwhile.
				client.EnableThreadSafeDataConnections = true;
			}
			client.DataConnectionType = (passiveMode ? FtpDataConnectionType.AutoPassive : FtpDataConnectionType.AutoActive);
			return client;
		}
		/// <summary>
		/// Reloads the saved settings and reopens the credentials dialog.
		/// Details confirmed with OK are saved without a connection test.
		/// </summary>
		public override void EditAccount(CloudAccount account)
		{
			SetAccount(account);
			userName = CryptoAndJsonHelper.Decrypt(account.GetSetting(Name + ".Login", ""));
			password = CryptoAndJsonHelper.Decrypt(account.GetSetting(Name + ".Password", ""));
			server = CryptoAndJsonHelper.Decrypt(account.GetSetting(Name + ".Server", ""));
			// Setting keys are prefixed with Name, e.g. "FTP.Port". Login, password and server are
			// stored encrypted; the other values are stored as plain text and parsed, so a
			// malformed value throws.
			port = int.Parse(account.GetSetting(Name + ".Port", "21"));
			useSsl = bool.Parse(account.GetSetting(Name + ".SSL", "False"));
			passiveMode = bool.Parse(account.GetSetting(Name + ".Passive", "True"));
			encodingMode = (FtpEncodingMode)int.Parse(account.GetSetting(Name + ".Encoding", "0"));
			FtpCredentialsForm form = new FtpCredentialsForm(server, userName, password, port, passiveMode, useSsl, encodingMode);
			// The fields take the form's values even when the save below is skipped.
			if (form.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				server = form.Server;
				userName = form.userName;
				password = form.password;
				port = form.Port;
				passiveMode = form.usePassiveMode;
				useSsl = form.useSslTls;
				encodingMode = form.charsetMode;
				// A server shorter than two characters cancels the save, but the fields keep the
				// new values.
				if (server.Length < 2)
				{
					return;
				}
				if (server.EndsWith("/"))
				{
					server = server.Substring(0, server.Length - 1);
				}
				if (server.StartsWith("ftp://"))
				{
					server = server.Substring(6, server.Length - 6);
				}
				GetAccount().SetSetting(Name + ".Login", CryptoAndJsonHelper.Encrypt(userName), false);
				GetAccount().SetSetting(Name + ".Password", CryptoAndJsonHelper.Encrypt(password), false);
				GetAccount().SetSetting(Name + ".Server", CryptoAndJsonHelper.Encrypt(server), false);
				GetAccount().SetSetting(Name + ".SSL", useSsl.ToString(), false);
				GetAccount().SetSetting(Name + ".Passive", passiveMode.ToString(), false);
				GetAccount().SetSetting(Name + ".Port", port.ToString(), false);
                GetAccount().SetSetting(Name + ".Encoding", ((int)encodingMode).ToString(), false);
			}
		}
		public override CloudAccount CreateAccount()
		{
			SetAccount(new CloudAccount());
			GetAccount().Provider = Name;
			// Authenticate reads the new, empty account, so the login dialog opens unless
			// connecting succeeds.
			if (Authenticate(GetAccount()))
			{
				// Display name joins user and host, e.g. "anna - ftp.example.org".
				GetAccount().Name = userName + " - " + server;
				return GetAccount();
			}
			return null;
		}
		private bool TryConnect()
		{
			try
			{
				// Any exception from building or connecting the client makes this return false,
				// and nothing is saved then.
				GetClient().Connect();
				GetAccount().SetSetting(Name + ".Login", CryptoAndJsonHelper.Encrypt(userName), false);
				GetAccount().SetSetting(Name + ".Password", CryptoAndJsonHelper.Encrypt(password), false);
				GetAccount().SetSetting(Name + ".Server", CryptoAndJsonHelper.Encrypt(server), false);
				GetAccount().SetSetting(Name + ".SSL", useSsl.ToString(), false);
				GetAccount().SetSetting(Name + ".Passive", passiveMode.ToString(), false);
				GetAccount().SetSetting(Name + ".Port", port.ToString(), false);
                GetAccount().SetSetting(Name + ".Encoding", ((int)encodingMode).ToString(), false);
			}
			catch
			{
				return false;
			}
			return true;
		}
		public override bool Authenticate(CloudAccount account)
		{
			SetAccount(account);
            userName = CryptoAndJsonHelper.Decrypt(account.GetSetting(Name + ".Login", ""));
			password = CryptoAndJsonHelper.Decrypt(account.GetSetting(Name + ".Password", ""));
			server = CryptoAndJsonHelper.Decrypt(account.GetSetting(Name + ".Server", ""));
			port = int.Parse(account.GetSetting(Name + ".Port", "21"));
			useSsl = bool.Parse(account.GetSetting(Name + ".SSL", "False"));
			passiveMode = bool.Parse(account.GetSetting(Name + ".Passive", "True"));
			encodingMode = (FtpEncodingMode)int.Parse(account.GetSetting(Name + ".Encoding", "0"));
			bool connected = false;
			// A saved connection is tried only when login, password and server are all non-empty;
			// otherwise the dialog opens directly.
			if (userName.Length > 0 && password.Length > 0 && server.Length > 0)
			{
				connected = TryConnect();
			}
			if (!connected)
			{
				bool res = true;
				// The dialog is shown through the UI-thread helper because Authenticate may be
				// called from another thread.
				CryptoAndJsonHelper.InvokeOnUiThread(delegate
				{
					res = ShowLoginDialog();
				});
				return res;
			}
			return true;
		}
		private bool ShowLoginDialog()
		{
			FtpCredentialsForm form = new FtpCredentialsForm(server, userName, password, port, passiveMode, useSsl, encodingMode);
			if (form.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				server = form.Server;
				userName = form.userName;
				password = form.password;
				port = form.Port;
				passiveMode = form.usePassiveMode;
				useSsl = form.useSslTls;
				encodingMode = form.charsetMode;
				// Unlike EditAccount, a too-short server here reports failure to the caller.
				if (server.Length < 2)
				{
					return false;
				}
				if (server.EndsWith("/"))
				{
					server = server.Substring(0, server.Length - 1);
				}
				if (server.StartsWith("ftp://"))
				{
					server = server.Substring(6, server.Length - 6);
				}
				// The entered details are saved only if this connection succeeds.
				return TryConnect();
			}
			return false;
		}
		public override bool Initialize()
		{
			try
			{
				rootFolders = new System.Collections.Generic.List<FolderEntry>();
				// The three-argument constructor does not list, so the listing is done explicitly
				// to learn whether the server is reachable.
				FtpFolder ftpFolder = new FtpFolder("/", null, this);
				if (!ftpFolder.LoadListing())
				{
					// LoadListing catches its own errors, so a failed listing returns false here
					// with rootFolders left as an empty list; null is set only when another
					// exception reaches the catch below.
					return false;
				}
				rootFolders.Add(ftpFolder);
				return true;
			}
			catch (InvalidProgramException ex)
			{
				// InvalidProgramException is passed on to the caller instead of being turned into
				// false.
				throw ex;
			}
			catch
			{
				rootFolders = null;
				return false;
			}
		}
		public override bool CheckConnection()
		{
			// FTP reports no quota, so the drive shows the fixed free-space figures.
			return true;
		}
		public override bool Supports(ProviderCapability capability)
        {
            // Only Move and AdavanceDownload are reported as supported; every other capability
            // returns false.
            switch (capability)
            {
                case ProviderCapability.Share:
                case ProviderCapability.DownloadChunk:
                case ProviderCapability.Append:
                case ProviderCapability.UploadChunk:
                case ProviderCapability.UploadLink:
                    return false;
                case ProviderCapability.Move:
                case ProviderCapability.AdavanceDownload:
                    return true;
                default:
                    return false;
            }
        }
    }
}
