namespace DallaNo.Interop
{
	/// <summary>
	/// Flags combine, for example Confirm | DisableMerging for a button-down confirm.
	/// </summary>
	[System.Flags]
	enum eManualSupportAction : byte
	{
		None = 0,
		Preview = 1 << 0,   // cursor is hovering at a model, yellow preview next to the cursor to show diameter and distance to the model
		Confirm = 1 << 1,   // left mouse button, either up (def) or down (def+disable merging)
		Cancel = 1 << 2,
		DisableMerging = 1 << 3,
		Add = 1 << 4,
		Remove = 1 << 5,
		AddRing = 1 << 6,
	}

	/// <summary>
	/// Plain values, not flags; exactly one is returned.
	/// </summary>
	enum eManualSupportResult : byte
	{
		// returned from confirm / cancel actions
		CursorDefault = 0,
		CursorAdding,
		CursorRemoving
	}
}
