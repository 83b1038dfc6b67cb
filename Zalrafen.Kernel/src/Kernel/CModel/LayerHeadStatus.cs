using System;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// The layer structure of a module main container (VModuleMainContainer.LayerStatus).
	/// </summary>
	[Flags]
	public enum LayerHeadStatus
	{
		/// <summary>The root is no layer container.</summary>
		None = 0,
		/// <summary>The root is a layer container.</summary>
		Layered = 1,
		/// <summary>Disposed, rootless, or holding a child that is no layer.</summary>
		Invalid = 2,
		/// <summary>Layered, but without layers.</summary>
		Empty = 4,
	}

	/// <summary>
	/// A component that offers a thumbnail of itself, with an area the editor can show on it.
	/// </summary>
	public interface IThumbnail
	{
		bool Available { get; }
		bool ShowThumbnailArea { get; set; }
		/// <summary>The area of the thumbnail (0 to 100 in each direction) that the editor shows.</summary>
		RelativeRectangle ThumbnailArea { get; }
	}
}
