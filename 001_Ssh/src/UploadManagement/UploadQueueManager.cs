/*
 * Holds the observable list of upload tasks and a 300 ms timer that calls ProcessQueue, which
 * removes cancelled tasks and, unless paused, starts at most one task per tick while fewer than
 * the concurrency limit are running. Queued tasks are taken first in list order, then failed tasks
 * that may still retry. The uploads list is the lock for every change and scan, and Pause and
 * Resume flip a flag read under it.
 */
using System;
using EvteVanDrive;
using System.Threading;
using Logging2;
using System.Collections.Generic;
using CustomCollections;
using System.ComponentModel;
using System.Linq;
using CloudUploads;

namespace UploadManagement
{
	class UploadQueueManager
	{
		public ObservableList<UploadTask> List
		{
			get { return list; }
			private set { list = value; }
		}

		private readonly ObservableList<UploadTask> uploads = new ObservableList<UploadTask>();
		private ObservableList<UploadTask> list;
		private Timer queueTimer;

		private bool paused = false;

		public int GetMaxRetries()
		{
			return maxRetries;
		}

		public void SetMaxRetries(int maxRetries)
		{
			this.maxRetries = maxRetries;
		}

		private int maxRetries;
		public int GetMaxConcurrentUploads()
		{
			return maxConcurrentUploads;
		}

		public void SetMaxConcurrentUploads(int maxConcurrentUploads)
		{
			this.maxConcurrentUploads = maxConcurrentUploads;
		}

		private int maxConcurrentUploads;
		/// <summary>
		/// The timer fires at once and then every 300 ms until StopPolling disposes it.
		/// </summary>
		public UploadQueueManager()
		{
			List = uploads;

			SetMaxRetries(5); // max_retries
			SetMaxConcurrentUploads(10); // max_parallel uploads

			//Start timer to handle queue:
			queueTimer = new Timer(OnQueueTimer, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(300));

		}

		internal void RemoveCompleted()
		{
			lock (uploads)
			{
				uploads.RemoveWhere(u => u.GetState() == UploadTask.UploadState.Completed);
			}
		}

		public UploadTask AddUpload(string source_path, CacheFolder destination_folder, DateTime created, DateTime modified, bool can_retry, AsyncCompletedEventHandler done_delegate)
		{
			// The task's constructor copies the file before the lock is taken; if the copy throws,
			// nothing is added.
			var upload = new UploadTask(source_path, destination_folder, created, modified, can_retry, done_delegate);

			lock (uploads)
			{
				uploads.Add(upload);
			}
			return upload;
		}

		public void Pause()
		{
			lock (uploads)
			{
				paused = true;
			}
		}

		public void Resume()
		{
			lock (uploads)
			{
				paused = false;
			}
		}

		public int CountActive()
		{
			lock (uploads)
			{
				return uploads.Count(u => u.GetState() == UploadTask.UploadState.Queued || u.GetState() == UploadTask.UploadState.Running);
			}
		}

		public void ProcessQueue()
		{
			try
			{
				lock (uploads)
				{
					//Remove cancelled:
					uploads.RemoveWhere(u => u.GetState() == UploadTask.UploadState.Cancelled);

					if (paused)
					{
						return;
					}

					// One start per tick: with the limit of 10 reached nothing starts, and twenty
					// queued tasks take about ten ticks, three seconds, to fill the free slots.
					if (uploads.Count(u => u.GetState() == UploadTask.UploadState.Running) < GetMaxConcurrentUploads())
					{
						//Start some more pending transfers:
						var next = uploads.FirstOrDefault(t => t.GetState() == UploadTask.UploadState.Queued);
						if (next == null)
						{
							// Because Retries counts starts, a limit of 5 allows five runs in
							// total.
							next = uploads.FirstOrDefault(IsRetryable);
						}

						if (next != null)
						{
							// Start only sets the state and schedules work, so it is brief inside
							// the lock.
							next.Start();
						}
					}
				}
			}
			catch
			{
			}
		}

		public void StopPolling()
		{
			queueTimer.Dispose();
		}

		public void CancelForFolder(CacheFolder folder)
		{
			// A queue that was paused before stays paused afterwards.
			bool wasPaused;
			lock (uploads) { wasPaused = paused; }
			try
			{
				Pause();

				lock (uploads)
				{
					var dir = folder.GetLocalPath();
					// The trailing backslash keeps a folder such as C:\a from matching files under
					// C:\ab.
					if (!dir.EndsWith(@"\")) dir += @"\";

					foreach (var u in uploads)
					{
						if (u.GetSourcePath().StartsWith(dir) && u.IsActive())
						{
							// Each cancel may wait up to 5 s while the lock is held, so timer
							// ticks block meanwhile.
							u.Cancel(true);
						}
					}
				}
			}
			finally
			{
				if (!wasPaused) Resume();
			}
		}

		public void RenameFolderPaths(string old_path, string new_path)
		{
			lock (uploads)
			{
				if (!old_path.EndsWith(@"\")) old_path += @"\";
				if (!new_path.EndsWith(@"\")) new_path += @"\";

				foreach (var u in uploads)
				{
					if (u.GetSourcePath().StartsWith(old_path))
					{
						// Replace swaps every occurrence of old_path in the string, not only the
						// leading one.
						var n = u.GetSourcePath().Replace(old_path, new_path);
						u.SetSourcePath(n);
					}
				}
			}
		}

		public void CancelAll()
		{
			lock (uploads)
			{
				foreach (var u in uploads)
				{
					// Each task gets at most a second to stop, under the lock.
					u.Cancel(true, 1000);
				}
			}
		}

		private void OnQueueTimer(Object state)
		{
			ProcessQueue();
		}

		private bool IsRetryable(UploadTask task)
		{
			return task.GetState() == UploadTask.UploadState.Error && task.Retries < GetMaxRetries() && task.GetCanRetry();
		}
	}
}
