using Zalrafen.ImageProc;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Video
{
	/// <summary>
	/// The texture of a live video input (a capture device or board input). Stand-in for the
	/// device side: this build finds no video input device, so the node's texture stays empty.
	/// </summary>
	[MetaData]
	public class VideoTexture : TextureBase
	{
		public VideoTexture(VSite site, string name)
			: base(site, name)
		{
		}

		/// <summary>
		/// Writes the ancillary data (user data, tracking matrices) that the input of
		/// <paramref name="stream"/> carries into the properties of that name, noting each name set
		/// in <paramref name="handled"/> when given; true when any was set. No input device here:
		/// no ancillary data arrives, and nothing is set.
		/// </summary>
		public static bool HandleANC(Zalrafen.Kernel.Gfx.VRenderer renderer, VideoPipe.StreamInfo stream,
			System.Collections.Generic.Dictionary<string, VProperty> properties, System.Collections.Generic.ICollection<string> handled)
		{
			return false;
		}
	}
}
