/*
 * Texture resource fed by either a FilterGraph or an INoneDirectShowVideoInput, and each Set
 * overload clears the other source. Texture prefers the input's texture. TransformMatrix uses the
 * filter graph's matrix, then the input's, each only when its TransformApply is set, and falls
 * back to the base matrix otherwise.
 */
using System.ComponentModel;
using Zalrafen.Kernel.Gfx;
using Microsoft.DirectX.Direct3D;
using Zalrafen.Kernel;

namespace Zalrafen.Video
{
	[Description("Texture")]
	public class VResFilterGraphTexture : VResTexture
	{
		FilterGraph filterGraph;
		Kernel.Sys.INoneDirectShowVideoInput nonDS;

		public FilterGraph FilterGraph { get { return filterGraph; } }
		public Zalrafen.Kernel.Sys.INoneDirectShowVideoInput NoneDirectShowVideoInput { get { return nonDS; } }

		public override BaseTexture Texture
		{
			get
			{
                if (null != nonDS)
                {
                    return nonDS.Texture;
                }
                return base.Texture;
			}
		}

		internal void SetTextureInternal(BaseTexture texture)
		{
			this.texture = texture;
		}

		public void Set(BaseTexture texture, FilterGraph filterGraph, string name)
		{
			base.SetTexture(texture, name);
			if (this.filterGraph != null && this.filterGraph != filterGraph) this.filterGraph.Dispose();
			this.filterGraph = filterGraph;
        	// The input is only dropped, not disposed, so Texture falls back to the base texture.
        	nonDS = null;
		}

        public void Set(Kernel.Sys.INoneDirectShowVideoInput nonDS, string name)
        {
            SetTextureInternal(null != nonDS ? nonDS.Texture : null);
            this.nonDS = nonDS;
            // The filter graph is always disposed here, even when the input is null.
            if (filterGraph != null) filterGraph.Dispose();
            filterGraph = null;

            // TransformApply follows the input's own flag, or false when no input is given.
            TransformApply = null != nonDS ? nonDS.TransformApply : false;
        }

		#region ITransform Member

		public override Microsoft.DirectX.Matrix TransformMatrix
		{
			get
			{
				// Manual Override
				if (filterGraph != null && filterGraph.TransformApply) return filterGraph.TransformMatrix;
				if (null != nonDS && nonDS.TransformApply) return nonDS.TransformMatrix;

				// No active input
				return base.TransformMatrix;
			}
		}

		#endregion

		public VResFilterGraphTexture(VResourceManager resManager, VDevice device, BaseTexture texture, FilterGraph filterGraph, string name)
			: base(resManager, device, texture, name)
		{
			Set(texture, filterGraph, name);

			// Flip matrix: M22 = -1 negates the second coordinate and M32 adds the third, so with
			// a third component of 1, 0.25 becomes 0.75.
			TransformApply = true;

			// Flip
			transformMatrix = Microsoft.DirectX.Matrix.Identity;
			transformMatrix.M22 = -1.0f;
			transformMatrix.M32 = 1.0f;
		}

        public VResFilterGraphTexture(VResourceManager resManager, VDevice device, Kernel.Sys.INoneDirectShowVideoInput nonDS, string name)
            : base(resManager, device, null, name)
        {
            // Unlike the other constructor, no flip matrix is set here.
            Set(nonDS, name);
        }

		protected override void DisposeResource()
		{
            // Nulls the texture field copied from the input before base disposal runs; the input
            // itself is paused below, never disposed.
            if (null != nonDS)
            {
                SetTextureInternal(null);
            }
			
			if(filterGraph != null)
			{
				filterGraph.Dispose();
				filterGraph = null;
			}

            if (null != nonDS)
            {
                nonDS.Pause();
            }
			
			base.DisposeResource();
		}

		protected override void DisposeUnmanagedResource()
		{
			// Same as DisposeResource, except that the input is not paused.
			if (null != nonDS)
			{
				SetTextureInternal(null);
			}
			
			if(filterGraph != null)
			{
				filterGraph.Dispose();
				filterGraph = null;
			}
			
			base.DisposeUnmanagedResource();
		}
	}
}
