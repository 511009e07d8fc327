/*
 * Each queued upload first copies the chosen file into an "uploadQueue" folder under the settings
 * save directory, and later streams that copy to the destination folder's source. Start marks the
 * task Running, counts the attempt and runs RunUpload on a pool task. RunUpload opens the copy,
 * asks the source for an upload operation and wires its progress and completion events to this
 * class. Progress events and a 333 ms timer both feed UpdateSpeed, which turns timestamped byte
 * samples into KB/s. OnUploadCompleted, or EndFailedStart when no operation started, closes the
 * stream, settles the state and raises Completed.
 */
using System;
using System.IO;
using System.ComponentModel;
using EvteVanDrive;
using System.Threading.Tasks;
using System.Collections.Generic;
using Logging2;
using Transfers;
using GalaSoft.MvvmLight;
using FileTransferApp;
using ViewModels;
using Downloads;

namespace CloudUploads
{
	partial class UploadTask : ViewModelBase
	{
		public enum UploadState
		{
			Queued,
			Running,
			Error,
			Cancelled,
			Completed
		}

		private string sourcePath;
		private string tempFilePath;
		private CacheFolder destinationFolder;
		private Stream uploadStream;
		private UploadOperation operation;

		private DateTime created;
		private DateTime modified;

		private string errorMessage;

		private DateTime startTime = DateTime.MinValue;

		private DateTime lastProgressUpdate = DateTime.MinValue;

		private long bytesTransferred;
		/// <summary>
		/// Maps each sample time to the bytes transferred at that moment; UpdateSpeed adds one
		/// entry per call and drops entries 7 or more seconds old.
		/// </summary>
		private SortedList<DateTime, long> speedSamples = new SortedList<DateTime, long>();

		private System.Threading.Timer speedTimer;

		public event AsyncCompletedEventHandler Completed;
		public UploadState GetState()
		{
			return state;
		}

		private void SetState(UploadState state)
		{
			this.state = state;
		}

		private UploadState state;
		public int Retries { get; private set; }

		public bool IsActive()
		{
			return GetState() == UploadState.Queued || GetState() == UploadState.Running;
		}

		public string GetSourcePath()
		{
			return sourcePath;
		}

		public string Cloud { get; private set; }

		public string FileName { get; private set; }

		private bool canRetry;
		public bool GetCanRetry()
		{
			return canRetry;
		}

		private void SetCanRetry(bool canRetry)
		{
			this.canRetry = canRetry;
		}

		private long size;
		public string TargetPath
		{
			get { return destinationFolder?.GetSourcePath(); }
		}
		public long Size
		{
			get { return size; }
			private set
			{
				size = value;
				RaisePropertyChanged("Size");
			}
		}

		private int progress;
		public int Progress
		{
			get { return progress; }
			private set
			{
				if (progress != value)
				{
					progress = value;
					// StateStr shows the percentage while Running, so it is re-raised with
					// Progress; the equality check keeps repeated percentages from raising
					// notifications.
					RaisePropertyChanged("StateStr");
					RaisePropertyChanged("Progress");
				}
			}
		}

		private double speed;
		public double Speed
		{
			get { return speed; }
			private set
			{
				speed = value;
				RaisePropertyChanged(speedPropertyName);
			}
		}

		public string StateStr
		{
			get
			{
				switch (GetState())
				{
					case UploadTask.UploadState.Queued:
						return "Queued";
					case UploadTask.UploadState.Running:
						// For example 42 percent reads "42 %".
						return Progress + " %";
					case UploadTask.UploadState.Error:
						return "Error: " + errorMessage;
					case UploadTask.UploadState.Cancelled:
						return "Cancelled";
					case UploadTask.UploadState.Completed:
						return "Completed";
				}

				return "";
			}
		}

		private string speedPropertyName = "Speed";

		public UploadTask(string sourcePath, CacheFolder destinationFolder, DateTime created, DateTime modified, bool canRetry, AsyncCompletedEventHandler completedHandler)
		{
			SetCanRetry(canRetry);

			SetState(UploadState.Queued);
			this.created = created;
			this.modified = modified;
			this.destinationFolder = destinationFolder;
			this.sourcePath = sourcePath;

			FileName = Path.GetFileName(this.sourcePath);
			Cloud = this.destinationFolder.GetSource().GetTree().GetAccount().Name;

			//Copy file to temp dir:
			var tempDir = Path.Combine(AppSettings.GetInstance().SettingsFile.GetSaveDirectory(), "uploadQueue");
			if (!Directory.Exists(tempDir))
			{
				Directory.CreateDirectory(tempDir);
			}

			// The temp name is prefixed with the hash of the destination path and a name of its
			// own, so each queued upload, also a re-queue to the same folder, gets its own copy.
			tempFilePath = Path.Combine(tempDir, destinationFolder.GetSourcePath().GetHashCode() + "_" + Guid.NewGuid().ToString("N") + "_" + FileName);
			// The copy overwrites an existing file of that name, and Size comes from the copy, so
			// later edits to the source file do not change what is uploaded.
			File.Copy(this.sourcePath, tempFilePath, true);
			Size = new FileInfo(tempFilePath).Length;

			// Retries counts starts rather than failures: Start increments it, so it is 1 during
			// the first run.
			Retries = 0;
			this.Completed += completedHandler;
		}

		public void Start()
		{
			lock (this)
			{
				// A task cancelled while queued is not restarted; the queue manager removes it on
				// its next pass.
				if (GetState() == UploadState.Cancelled)
				{
					return;
				}

				SetState(UploadState.Running);
				Retries++;
			}

			// RunUpload takes the same lock, so it waits while Cancel or UpdateSpeed hold it.
			Task.Factory.StartNew(new Action(RunUpload));
		}

		private void OnProgressChanged(Object sender, DownloadProgressEventArgs e)
		{
			if (startTime == DateTime.MinValue)
			{
				startTime = DateTime.UtcNow;
			}

			// Progress fields refresh at most about every 300 ms, but the 100% event always passes
			// so the final numbers show; lastProgressUpdate starts at MinValue, so the first event
			// passes too.
			if (DateTime.UtcNow - lastProgressUpdate > new TimeSpan(0, 0, 0, 0, 300) || e.ProgressPercentage == 100)
			{
				Progress = e.ProgressPercentage;
				Size = e.TotalBytesToReceive;
				bytesTransferred = e.BytesReceived;
				UpdateSpeed();
				lastProgressUpdate = DateTime.UtcNow;
			}
		}

		protected void UpdateSpeed()
		{
			try
			{
				lock (this)
				{
					var now = DateTime.UtcNow;

					if (speedSamples == null)
					{
						return;
					}

					// Two samples in the same clock tick overwrite each other instead of throwing
					// on a duplicate key.
					speedSamples[now] = bytesTransferred;

					Int64 bytesDiff = 0;
					double speed = 0;

					var datesToRemove = new List<DateTime>();

					// Walks from newest to oldest; the first sample at least 7 s old sets the
					// speed, e.g. 3,584,000 more bytes over 7 s gives 3,584,000 / 7 / 1024 = 500
					// KB/s. Every such old sample is marked for removal.
					for (int i = speedSamples.Count - 1; i >= 0; i--)
					{
						var date = speedSamples.Keys[i];
						var timespan = now - date;
						if (timespan.TotalSeconds >= 7)
						{
							var prevBytes = speedSamples.Values[i];
							bytesDiff = bytesTransferred - prevBytes;

							if (speed == 0)
							{
								speed = ((double) bytesDiff)/timespan.TotalSeconds/1024;
							}
							datesToRemove.Add(date);
						}
					}

					// With no sample 7 s old, the speed spans the oldest to the newest sample once
					// they are at least a second apart; under a second the last shown value is
					// kept.
					if (speed == 0)
					{
						var elapsed = speedSamples.Keys[speedSamples.Count - 1] - speedSamples.Keys[0];
						if (elapsed.TotalSeconds >= 1)
						{
							Int64 lastBytes = speedSamples.Values[speedSamples.Count - 1];
							Int64 firstBytes = speedSamples.Values[0];
							bytesDiff = lastBytes - firstBytes;
							speed = ((double) bytesDiff)/elapsed.TotalSeconds/1024;
						}
						else
						{
							speed = Speed;
						}
					}

					if (!double.IsInfinity(speed))
					{
						Speed = speed;
					}

					// Old samples are removed only after the loop, because removing while indexing
					// would shift Keys and Values.
					foreach (var d in datesToRemove)
					{
						speedSamples.Remove(d);
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Without an operation the task is cancelled at once and its temp copy deleted. With one,
		/// only a cancel request is sent and the state changes later in OnUploadCompleted. With
		/// waitForStop the caller polls IsActive every 100 ms until it turns false or the timeout
		/// runs out, e.g. 1000 ms gives at most 10 sleeps.
		/// </summary>
		public void Cancel(bool waitForStop, int timeout = 5000 /* milliseconds to wait for the transfer to stop, if waitForStop is true */)
		{
			lock (this)
			{
				if (operation != null)
				{
					operation.Cancel();
				}
				else
				{
					SetState(UploadState.Cancelled);
					File.Delete(tempFilePath);
					return;
				}
			}

			if (waitForStop)
			{
				while (IsActive())
				{
					if (timeout <= 0) break;

					System.Threading.Thread.Sleep(100);
					timeout -= 100;
				}
			}
		}

		private void OnUploadCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// Pairs with BeginSave in RunUpload, which is called only once the operation has
			// started.
			AppServices.Instance().GetBusyStateMonitor().EndSave();

			if (speedTimer != null)
			{
				speedTimer.Dispose();
			}

			if (uploadStream != null)
			{
				uploadStream.Close();
			}
			uploadStream = null;

			var fileName = Path.GetFileName(sourcePath);
			var target = Path.Combine(destinationFolder.GetSourcePath(), fileName);

			if (e.Cancelled)
			{
				lock (this)
				{
					// With operation cleared, a later Cancel takes the immediate path.
					operation = null;
				}

				try
				{
					File.Delete(tempFilePath);
				}
				catch
				{
				}

				SetState(UploadState.Cancelled);
				RaisePropertyChanged("StateStr");
				AppLog.GetInstance().Write(AppLog.LogLevel.Verbose, "Upload cancelled: " + target);
				// A cancelled run returns here, so Completed is not raised and Speed is not reset.
				return;
			}
			else
			{
				if (e.Error == null && operation.Success())
				{
					//Cheap way to reload only this folder (and hence updating the local cache)
					destinationFolder.TryReload();
				}
				else
				{
					destinationFolder.Reload();
				}

				if (e.Error != null)
				{
					SetState(UploadState.Error);
					errorMessage = e.Error.Message;
				}
				else
				{
					SetState(UploadState.Completed);
				}
				RaisePropertyChanged("StateStr");

				lock (this)
				{
					operation = null;
				}

				if (GetState() == UploadState.Completed)
				{
					AppLog.GetInstance().Write(AppLog.LogLevel.Normal, "File uploaded: " + target);
				}
				else if (!e.Cancelled)
				{
					AppLog.GetInstance().Write(AppLog.LogLevel.Error, "Error uploading: " + target + " " + e.Error.Message);
				}

				// After Error the temp copy is kept so a retry can upload it again; it is deleted
				// only once the task is Completed or Cancelled.
				if (GetState() == UploadState.Completed || GetState() == UploadState.Cancelled)
				{
					try
					{
						File.Delete(tempFilePath);
					}
					catch
					{
					}
				}
			}

			Speed = 0;
			Completed?.Invoke(sender, e);
		}

		/// <summary>
		/// The queue manager calls this when a folder is renamed; the upload still reads the temp
		/// copy, and the new path supplies only the uploaded file name and log targets.
		/// </summary>
		public void SetSourcePath(string sourcePath)
		{
			this.sourcePath = sourcePath;
		}

		private void RunUpload()
		{
			lock (this)
			{
				try
				{
					if (GetState() == UploadState.Cancelled)
					{
						return;
					}

					var fileName = Path.GetFileName(sourcePath);
					// The stream reads the temp copy, not the source; OpenOrCreate makes a missing
					// copy an empty file rather than an exception.
					uploadStream = Stream.Synchronized(new FileStream(tempFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite));

					operation = destinationFolder.GetSource().AddFile(uploadStream, fileName, uploadStream.Length, created, modified, "");
					// Handlers are attached before Start so the operation's first events reach
					// this task.
					operation.Completed += OnUploadCompleted;
					operation.ProgressChanged += OnProgressChanged;

					try
					{
						if (operation.Start())
						{
							// The timer keeps adding samples when no progress event arrives, so a
							// stalled upload's shown rate falls.
							speedTimer = new System.Threading.Timer(OnSpeedTimer, null, 333, 333);
							AppServices.Instance().GetBusyStateMonitor().BeginSave();
						}
						else
						{
							SetState(UploadState.Error);
							AppLog.GetInstance().Write(AppLog.LogLevel.Error, "Error uploading: " + fileName);
							// A false result from Start, a throw from the cloud call and a local
							// failure all end in Error and EndFailedStart.
							EndFailedStart(new Exception("Error uploading: " + fileName));
						}
					}
					catch (Exception ex)
					{
						//Cloud error
						var target = Path.Combine(destinationFolder.GetSourcePath(), fileName);
						SetState(UploadState.Error);
						AppLog.GetInstance().Write(AppLog.LogLevel.Error, "Error uploading: " + target + " " + ex.Message);
						EndFailedStart(ex);
					}


				}
				catch (Exception ex)
				{
					//Local exception
					SetState(UploadState.Error);
					AppLog.GetInstance().Write(AppLog.LogLevel.Error, "Error uploading: " + tempFilePath + " " + ex.Message);
					EndFailedStart(ex);
				}
			}
		}

		/// <summary>
		/// Ends a run whose upload did not start: the temp copy's stream is closed, and the
		/// state change reaches the list and the owner, as a completion with the error.
		/// </summary>
		private void EndFailedStart(Exception error)
		{
			uploadStream?.Close();
			uploadStream = null;
			RaisePropertyChanged("StateStr");
			// This task is the sender; failed starts never pass through OnUploadCompleted, so
			// EndSave is not called, matching the BeginSave that was never made.
			Completed?.Invoke(this, new AsyncCompletedEventArgs(error, false, null));
		}

		private void OnSpeedTimer(Object state)
		{
			UpdateSpeed();
		}
	}
}
