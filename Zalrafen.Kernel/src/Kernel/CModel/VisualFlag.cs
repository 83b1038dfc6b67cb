using System;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// How the editors react to a member marked with <see cref="VisualAttribute"/>. None (also
	/// NoVisuals) is the default attribute value. The property grid repaints for Repaint and
	/// refreshes the properties for Refresh; RepaintAll asks for both.
	/// </summary>
	[Flags]
	public enum VisualFlag
	{
		None = 0,
		NoVisuals = None,
		Repaint = 1 << 0,
		Refresh = 1 << 1,
		RepaintAll = Repaint | Refresh,
		ForceRebuild = 1 << 2,
		RemotingCheck = 1 << 3,
		Hierarchy = 1 << 4,
		OutSocket = 1 << 5,
		Track = 1 << 6,
		AnimatableAbsolute = 1 << 7,
		AnimatableRelative = 1 << 8,
		ReadOnly = 1 << 9,
		Category = 1 << 10,
		AllowMultiselect = 1 << 11,
		HIDE = 1 << 12,
		UI_PROPERTY = 1 << 13,
		READWRITE = 1 << 14,
		DesignerExposed = 1 << 15,
		Editor = 1 << 16,
		Major = 1 << 17,
		EditorType = 1 << 18,
		Editable = 1 << 19,
		AutoUpdateProperty = 1 << 20,
		AlwaysShowReal = 1 << 21,
		Advanced = 1 << 22,
		Singleton = 1 << 23,
	}
}
