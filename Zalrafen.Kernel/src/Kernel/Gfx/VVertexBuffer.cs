/*
 * Wraps a Direct3D vertex buffer as a device-bound resource. Assigning a different buffer disposes
 * the current one first, and disposal skips a buffer that is already disposed. Memory use is
 * reported according to the pool the buffer was created in.
 */
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// Resource Wrapper class for VertexBuffers
	/// </summary>
	public class VVertexBuffer : VResource
	{
		VertexBuffer vb;

		#region Overrides
		public override		bool IsAlive
		{
			get
			{
				return (vb != null) && ! vb.Disposed;
			}		
		}

		public override		bool IsValid
		{
			get
			{
				return (vb != null);
			}
		}

		public override		object Value
		{
			get
			{
				return vb;
			}
		}
		#endregion
		#region Public Properties

		public VertexBuffer VertexBuffer
		{
			get
			{
				return vb;
			}
		}
		#endregion

		#region Internal Methods
		public void	SetVertexBuffer(VertexBuffer vb)
		{
			// Re-assigning the same buffer skips disposal, so it stays usable.
			if (this.vb != vb)
				DisposeResource(); // will delete vb
			this.vb = vb;
		}
		#endregion

		#region Ctor/Setup
		public VVertexBuffer(VResourceManager resManager, VDevice device, VertexBuffer vb) : base(resManager, device)
		{
			SetVertexBuffer(vb);
		}
		#endregion

		public override ResourceInfo ResourceInformation
		{
			get { return new ResourceInfo(ResourceCategories.Geometry, null); }
		}

		/// <summary>The buffer's bytes, in the memory of the pool it was made in.</summary>
		public override ResourceMemoryLoad ResourceMemoryUse
		{
			get
			{
				if (vb == null) return ResourceMemoryLoad.None;
				MemoryUsage size = new MemoryUsage(vb.SizeInBytes);
				// Only the SystemMemory pool counts toward the first, system-memory figure; any
				// other pool puts the byte count in the second figure.
				return vb.Pool == Pool.SystemMemory
					? new ResourceMemoryLoad(size, MemoryUsage.None)
					: new ResourceMemoryLoad(MemoryUsage.None, size);
			}
		}

		protected override void DisposeResourceInternal()
		{
			if (vb != null && ! vb.Disposed)
				vb.Dispose();
			this.vb = null;

			base.DisposeResourceInternal();
		}

	}
}
