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
	}
}
