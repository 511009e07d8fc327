namespace TaskbarStates
{
	/// <summary>
	/// What the taskbar overlay shows: Saving is uploading, Loading is downloading.
	/// </summary>
	internal enum OverlayState
	{
		None,
		Loading,
		Saving,
		SavingAndLoading
	}
}
