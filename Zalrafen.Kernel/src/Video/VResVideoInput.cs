/*
 * Exposes a live video stream as a texture resource: the Texture getter picks the stream's depth
 * or input handle, falls back to a black cube texture when none is available, and rebuilds its
 * wrapper only when that handle changes. Each read of Texture also pushes the current frame's
 * jitter to the engine. Set releases any earlier stream before taking the new one. Liveness,
 * resource info and memory load are all derived from the stream and the generator's memory pool.
 */
namespace Zalrafen.Video
{
    using Zalrafen.Kernel.Gfx;
    using System.ComponentModel;

    [Description("Texture")]
	public class VResVideoInput : VResTexture
	{
		public VideoPipe.StreamInfo Stream { get; private set; }

		protected override void  DisposeResourceInternal()
		{
			// The stream is released before base cleanup so it is let go even though this resource
			// never owned its texture handle.
			if(Stream != null)
				Stream.DontNeedAnyMore();

 			base.DisposeResourceInternal();
		}

		public override bool IsAlive
		{
			get
			{
				return Stream != null &&
					   Stream.State == VideoPipe.StreamState.Ok &&
					   this.Texture != null;
			}
		}

		public override bool IsValid
		{
			get { return this.IsAlive; }
		}

		public int Field
		{
			get
			{
				// A dead resource reports field 0 rather than reading a stream that may be absent
				// or not Ok.
				if(!this.IsAlive)
					return 0;
				return this.Stream.Field;
			}
		}

		public bool IsDepth { get; set; }

		public override VTexture Texture
		{
			get
			{
				var h = Kernel.Engine.TextureHandle.Null;
				if(Stream != null)
					h = IsDepth ? Stream.DepthTexture : Stream.InputTexture;
				if(h.IsNull)
					h = Kernel.Engine.EngineApi.GetTexResource(Kernel.Engine.DeviceTexResource.BlackRGBACube);

				// Only the raw handle value is compared, so a new wrapper is built only when the
				// stream switches textures or the fallback kicks in.
				if(this.texture == null ||
				   this.texture.Handle.Handle != h.Handle)
				{
					if(this.texture != null)
					{
						this.texture.Dispose();
						this.texture = null;
					}

					this.texture = new VTexture(h);
					// The handle belongs to the stream or engine, so disposing the wrapper must
					// not destroy it.
					this.texture.DontDestoryTextureHandle = true;
					this.isMemoryCritical = true;

					this.originalWidth = this.texture.SizeX;
					this.originalHeight = this.texture.SizeY;
					
				}

				UpdateJitter();
				return this.texture;
			}
		}

		public override int OriginalWidth
		{
			get
			{
				if(Stream == null)
					return 0;
				return Stream.InputWidth;
			}
		}

		public override int OriginalHeight
		{
			get
			{
				if(Stream == null)
					return 0;
				return Stream.InputHeight;
			}
		}


		public override void UpdateJitter()
		{
			if(Stream == null)
				return;

			var tex = IsDepth ? Stream.DepthTexture : Stream.InputTexture;
			if(tex.IsNull)
				return;

			long pts;
            int prog;
            float src, bot;
            // Without frame info, jitter is switched off with zeros.
            if(!Stream.GetFrameInfo(out pts, out prog, out src, out bot))
            {
                Kernel.Engine.EngineApi.SetTextureJitter(tex, 0, 0, 0);
                return;
            }
			
			
			// we don't really care about pts here

            var vs = 1 + bot - src;
            var sb = src;

            Kernel.Engine.EngineApi.SetTextureJitter(tex, 1, vs, sb);
		}

		public override ResourceInfo ResourceInformation
		{
			get
			{
				string info = null;
				if(Stream != null)
					info = string.Format("Live Video: {0}", Stream.DisplayName);

				var cats = ResourceCategories.ImageTexture |
							ResourceCategories.Texture;



				if(this.texture != null && this.Generator != null)
				{
					cats |= ResourceCategories.MemoryCritical;

					if(this.Generator.ResourceMemoryPool == MemoryPools.Managed)
						cats |= ResourceCategories.GPUMemManaged;
					else if((this.Generator.ResourceMemoryPool | MemoryPools.Video) == MemoryPools.Video)
						cats |= ResourceCategories.GPUMemDefault;
				}
				return new ResourceInfo(cats, info);
			}
		}


		public override ResourceMemoryLoad ResourceMemoryUse
		{
			get
			{
				if(Stream == null)
					return ResourceMemoryLoad.None;

                var mem = MemoryUsage.None;
                var gpu = MemoryUsage.None;
                var pool = this.Generator.ResourceMemoryPool;
                // Each memory side is reported only if its pool flag is set.
                if((pool & MemoryPools.System) != 0)
                    mem = new MemoryUsage(Stream.CpuMemory, true);

                if((pool & MemoryPools.Video) != 0)
                    gpu = new MemoryUsage(Stream.GpuMemory, true);

                return new ResourceMemoryLoad(mem, gpu);

			}
		}


		public VResVideoInput(VResourceManager resManager,
							  VDevice device,
							  VideoPipe.StreamInfo stream,
							  string name,
							  bool isDepth)
			: base(resManager, device, null, name)
		{
			Set(stream, name, isDepth);
		}

		public void Set(VideoPipe.StreamInfo stream,
								string name,
								bool isDepth)
		{
			// In the constructor Stream is still null, so nothing is released there.
			if(this.Stream != null)
				this.Stream.DontNeedAnyMore();

			this.IsDepth = isDepth;

			// The base texture is cleared because Texture now comes from the stream.
			this.SetTexture(null, name);
			this.Stream = stream;
			this.isMemoryCritical = true;
		}
	}
}
