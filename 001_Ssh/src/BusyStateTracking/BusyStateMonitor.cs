/*
 * Counts the load and save operations in progress and turns the two counts into a taskbar overlay
 * state. Each Begin or End call changes one counter and then recomputes the state. When the state
 * differs from the previous one and a UI dispatcher exists, the new state is queued to the shell
 * on the UI thread.
 */
using System;

namespace BusyStateTracking
{
	internal class BusyStateMonitor
	{
		public BusyStateMonitor()
		{
			this.currentState = TaskbarStates.OverlayState.None;
			this.loadCount = 0;
			this.saveCount = 0;
		}

		private void UpdateState()
		{
			// The chosen state is held in its own object, so the queued PublishState sends this
			// value even if later calls change currentState first.
			BusyStateMonitor.StateUpdate stateUpdate = new BusyStateMonitor.StateUpdate();
			TaskbarStates.OverlayState previousState = this.currentState;
			stateUpdate.newstate = TaskbarStates.OverlayState.None;
			// Both counters above zero take precedence over either one alone; for example,
			// loadCount 1 and saveCount 2 give SavingAndLoading.
			if (this.saveCount > 0 && this.loadCount > 0)
			{
				stateUpdate.newstate = TaskbarStates.OverlayState.SavingAndLoading;
			}
			else
			{
				if (this.saveCount > 0)
				{
					stateUpdate.newstate = TaskbarStates.OverlayState.Saving;
				}
				else
				{
					if (this.loadCount > 0)
					{
						stateUpdate.newstate = TaskbarStates.OverlayState.Loading;
					}
				}
			}
			if (stateUpdate.newstate != previousState && GalaSoft.MvvmLight.Threading.DispatcherHelper.UIDispatcher != null)
			{
				GalaSoft.MvvmLight.Threading.DispatcherHelper.CheckBeginInvokeOnUI(new Action(stateUpdate.PublishState));
			}
			// This is recorded whether or not anything was published, so a later call that
			// computes the same state publishes nothing.
			this.currentState = stateUpdate.newstate;
		}

		public void BeginLoad()
		{
			this.loadCount++;
			this.UpdateState();
		}

		public void EndLoad()
		{
			this.loadCount--;
			this.UpdateState();
		}

		public void BeginSave()
		{
			this.saveCount++;
			this.UpdateState();
		}

		public void EndSave()
		{
			this.saveCount--;
			this.UpdateState();
		}

		private int loadCount;

		private int saveCount;

		private TaskbarStates.OverlayState currentState;

		private sealed class StateUpdate
		{
			internal void PublishState()
			{
				Helpers.ShellHelper.SetTaskbarOverlay(this.newstate);
			}

			public TaskbarStates.OverlayState newstate;
		}
	}
}
