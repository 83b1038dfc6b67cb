/*
 * Texture resource backed by a BinkTexture that it disposes. Texture reads through to it. Set
 * replaces it, and both dispose paths release it before the base class runs.
 */
using System.ComponentModel;
using Zalrafen.Kernel.Gfx;
using Microsoft.DirectX.Direct3D;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Sys.Bink;

namespace Zalrafen.Video
{
	[Description("Texture")]
	public class VResBinkTexture : VResTexture
	{
		BinkTexture bink;

		public BinkTexture Bink { get { return bink; } }

		public override BaseTexture Texture
		{
			get
			{
				// Returns null while no BinkTexture is attached, whatever the base texture field
				// holds.
				if (bink == null) return null;
				return bink.Texture;
			}
		}

		internal void SetTextureInternal(BaseTexture texture)
		{
			this.texture = texture;
		}

		public void Set(BaseTexture texture, BinkTexture bink, string name)
		{
			base.SetTexture(texture, name);
			// The old BinkTexture is disposed only when a different one replaces it, so passing
			// the same instance again keeps it alive.
			if (this.bink != null && this.bink != bink) this.bink.Dispose();
			this.bink = bink;
		}

		public VResBinkTexture(VResourceManager resManager, VDevice device, BaseTexture texture, BinkTexture bink, string name) 
			: base(resManager, device, texture, name)
		{
			Set(texture, bink, name);
		}

		protected override void DisposeResource()
		{
			if(bink != null)
			{
                bink.Dispose();
				bink = null;
			}
			
			base.DisposeResource();
		}

		protected override void DisposeUnmanagedResource()
		{
			if(bink != null)
			{
                bink.Dispose();
				bink = null;
			}
			
			base.DisposeUnmanagedResource();
		}
	}
}
