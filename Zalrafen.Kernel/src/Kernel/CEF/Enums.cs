/*
 * Enumerations and a status struct describe an embedded browser view: bit flags for reported
 * events, one-at-a-time command codes, key modifier bits, cursor shapes, and a snapshot of the
 * page state.
 */
using System;

namespace Zalrafen.Kernel.CEF
{
	/// <summary>
	/// Each value is its own bit, so one report can carry several events: Finished | Repaint is 9.
	/// </summary>
	[Flags]
	public enum Events
	{
		Finished			= 1,
		Crashed				= 2,
		PluginCrashed		= 4,
		/// <summary>The page drew a new frame.</summary>
		Repaint				= 8,
	}

	/// <summary>
	/// These are sequential codes rather than bits, so a value names exactly one command.
	/// </summary>
	public enum Command
	{
		Null			= 0,
		LmbDown			= 1,
		RmbDown			= 2,
		MmbDown			= 3,
		LmbUp			= 4,
		RmbUp			= 5,
		MmbUp			= 6,
		Wheel			= 7,
		Reload			= 8,
		Stop			= 9,
		Back			= 10,
		Forward			= 11,
		PauseRendering	= 12,
		TransparentBackground = 13,
		Focus			= 14,
		Zoom			= 15,
		Mipmaps			= 16,
		Incognito		= 17,
		DisableSecurity	= 18,
		Cut = 19,
		Copy = 20,
		Paste = 21,
		SelectAll = 22,
	}

	/// <summary>
	/// Each value is one bit and they can be ORed together: Shift | Ctrl is 3, and Up sits apart at
	/// bit 16.
	/// </summary>
	public enum KeyFlags
	{
		Shift		= 1 << 0,
		Ctrl		= 1 << 1,
		Alt			= 1 << 2,
		Meta		= 1 << 3,
		Keypad		= 1 << 4,
		Repeat		= 1 << 5,
		Up			= 1 << 16,
	}

	/// <summary>
	/// No values are given explicitly, so Pointer is 0, each later member is one higher, and Custom
	/// is 43.
	/// </summary>
	public enum CursorType
	{
		Pointer,
		Cross,
		Hand,
		Ibeam,
		Wait,
		Help,
		EastResize,
		NorthResize,
		NortheastResize,
		NorthwestResize,
		SouthResize,
		SoutheastResize,
		SouthwestResize,
		WestResize,
		NorthSouthResize,
		EastWestResize,
		NortheastSouthwestResize,
		NorthwestSoutheastResize,
		ColumnResize,
		RowResize,
		MiddlePanning,
		EastPanning,
		NorthPanning,
		NortheastPanning,
		NorthwestPanning,
		SouthPanning,
		SoutheastPanning,
		SouthwestPanning,
		WestPanning,
		Move,
		VerticalText,
		Cell,
		ContextMenu,
		Alias,
		Progress,
		NoDrop,
		Copy,
		None,
		NotAllowed,
		ZoomIn,
		ZoomOut,
		Grab,
		Grabbing,
		Custom
	};

	public struct ViewStatus
	{
		public string CurrentUrl;
		public string Title;
		public string TargetUrl;
		public string Tooltip;
		public int IsLoading;
		public int CanGoBack;
		public int CanGoForward;
		public int ErrorCode;
		public CursorType Cursor;
		public int CurrentZoom;
	}
}
