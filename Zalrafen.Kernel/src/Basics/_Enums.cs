using System;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics
{
	/// <summary>
	/// Bounding box calculation modes
	/// </summary>
	[Flags]
	public enum BoundingBoxModes
	{
		/// <summary>
		/// Zero means no flag is set, so the relative axis-oriented mode is the default and is
		/// hidden from selection.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		RelativeAxisOriented = 0,
		[GroupFlags(1, false, DisplayName = "Absolute")]
		Absolute = 1,
		[GroupFlags(2, false, DisplayName = "MinimalBox")]
		MinimalBox = 2,
	}

	/// <summary>
	/// Ways a gesture is mapped
	/// </summary>
	public enum GestureMappingType
	{
		None = 0,
		Excluder = 1,
		Proxy = 2,
		MarkerObject = 3,
		ObjectSpace = 4,
		ScreenSpace = 5,
		Ubiquitous = 6,
	}

	/// <summary>
	/// Severity of an import issue
	/// </summary>
	internal enum ImportIssueSeverity
	{
		Debug = 0,
		Info = 1,
		Warning = 2,
		Error = 3,
	}

	/// <summary>
	/// Interpolation functions
	/// </summary>
	public enum IntPolFuncs
	{
		Function_1 = 1,
		Function_2 = 2,
	}

	/// <summary>
	/// Output types of the multi switcher
	/// </summary>
	public enum MultiSwitcherOutputTypes
	{
		Single = 0,
		Double = 1,
		Integer = 2,
		Boolean = 3,
		String = 4,
		Event = 5,
		Texture = 6,
	}

	/// <summary>
	/// Where a pause is placed
	/// </summary>
	public enum PauseMode
	{
		In = 0,
		Out = 1,
		Center = 2,
	}

	/// <summary>
	/// Groups a touch can belong to
	/// </summary>
	[Flags]
	public enum TouchGroup
	{
		[System.ComponentModel.Browsable(false)]
		None = 0,
		[GroupFlags(1, false, DisplayName = "Default")]
		Default = 1,
		[GroupFlags(2, false, DisplayName = "A")]
		A = 2,
		[GroupFlags(4, false, DisplayName = "B")]
		B = 4,
		[GroupFlags(8, false, DisplayName = "C")]
		C = 8,
		[GroupFlags(16, false, DisplayName = "D")]
		D = 16,
		/// <summary>
		/// ALL is the union of Default and A to D (1+2+4+8+16 = 31). It has to be updated if
		/// another group is added.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		ALL = 31,
	}

	/// <summary>
	/// Handedness of a coordinate system
	/// </summary>
	public enum VCoordinateSystem
	{
		RightHanded = 0,
		LeftHanded = 1,
	}

	/// <summary>
	/// Origin of hit test coordinates
	/// </summary>
	public enum VHitTestOrigin
	{
		TopLeft = 0,
		TopRight = 1,
		BottomLeft = 2,
		BottomRight = 3,
	}

	/// <summary>
	/// Pixel formats of a render target
	/// </summary>
	public enum VRenderTargetFormat
	{
		[DisplayName("Default")]
		Default = 0,
		/// <summary>
		/// These values match the Direct3D 9 format codes, so they can be passed through as they
		/// are. Default, 0, means no explicit format.
		/// </summary>
		[DisplayName("ARGB 8 bit")]
		A8R8G8B8 = 21,
		[DisplayName("R 16 bit (float)")]
		R16F = 111,
		[DisplayName("R 32 bit (float)")]
		R32F = 114,
		[DisplayName("GR 16 bit (float)")]
		G16R16F = 112,
		[DisplayName("GR 32 bit (float)")]
		G32R32F = 115,
		[DisplayName("ABGR 16 bit (float)")]
		A16B16G16R16F = 113,
		[DisplayName("ABGR 32 bit (float)")]
		A32B32G32R32F = 116,
	}

	/// <summary>
	/// Multisampling levels of a render target
	/// </summary>
	public enum VRenderTargetMultisampling
	{
		None = 0,
		/// <summary>
		/// Negative values are symbolic quality levels and not sample counts; None, 0, turns
		/// multisampling off.
		/// </summary>
		Low = -3,
		Medium = -1,
		Best = -2,
		Default = -4,
	}

	/// <summary>
	/// Sharing of a render target: targets with the same id of zero or more share one texture
	/// </summary>
	public enum VRenderTargetShareID
	{
		NoSharing = -1,
	}

	/// <summary>
	/// Sizes of a render target
	/// </summary>
	public enum VRenderTargetSize
	{
		/// <summary>
		/// Negative values are resolved from the viewport or screen at run time, while positive
		/// values are fixed pixel sizes in powers of two.
		/// </summary>
		[DisplayName("Same as Viewport Size")]
		Viewport = -4,
		[DisplayName("Same as Screen Resolution")]
		Screen = -3,
		[DisplayName("Next higher than Screen Resolution")]
		Higher = -2,
		[DisplayName("Next lower than Screen Resolution")]
		Lower = -1,
		[DisplayName("1")]
		P1 = 1,
		[DisplayName("2")]
		P2 = 2,
		[DisplayName("4")]
		P4 = 4,
		[DisplayName("8")]
		P8 = 8,
		[DisplayName("16")]
		P16 = 16,
		[DisplayName("32")]
		P32 = 32,
		[DisplayName("64")]
		P64 = 64,
		[DisplayName("128")]
		P128 = 128,
		[DisplayName("256")]
		P256 = 256,
		[DisplayName("512")]
		P512 = 512,
		[DisplayName("1024")]
		P1024 = 1024,
		[DisplayName("2048")]
		P2048 = 2048,
		[DisplayName("4096")]
		P4096 = 4096,
		[DisplayName("8192")]
		P8192 = 8192,
		[DisplayName("16384")]
		P16384 = 16384,
	}
}

namespace Zalrafen.Basics.Expression
{
	/// <summary>
	/// Casing applied to a string
	/// </summary>
	public enum StringCasing
	{
		ToLower = 0,
		ToUpper = 1,
	}
}
