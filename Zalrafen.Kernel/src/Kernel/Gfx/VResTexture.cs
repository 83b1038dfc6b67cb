using System;
using System.Drawing;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// Path manager for textures, based on <see cref="VResource"/>
	/// </summary>
	public class VResTexture : VResource
	{
		/// <summary>Whether gen is the named generator class (by name: the class is not in every build).</summary>
		private static bool IsGenerator(object gen, string fullName) { return gen != null && gen.GetType().FullName == fullName; }

		/// <summary>
		/// Assigned VTexture object of this resource.
		/// </summary>
		protected VTexture texture;

		/// <summary>OK while the resource holds a valid texture.</summary>
		public VResourceError Error
		{
			get { return new VResourceError(texture != null && texture.IsValid ? VResourceError.Errors.OK : VResourceError.Errors.NoDeviceObject); }
		}
		/// <summary>
		/// Assigned name of the texture.
		/// </summary>
		protected string name;
		/// <summary>
		/// Original width of the managed texture.
		/// </summary>
		protected int originalWidth;
		/// <summary>
		/// Original height of the managed texture.
		/// </summary>
		protected int originalHeight;

		/// <summary>
		/// Invoked when the resource gets disposed.
		/// </summary>
		public Action<VResTexture> OnDisposeResource;

		/// <summary>
		/// Gets a value indicating whether the diposable object is alive. Always true if it is not disposable.
		/// </summary>
		public override bool IsAlive
		{
			get { return texture != null && !texture.Disposed; }
		}

		/// <summary>
		/// Gets a value indicating whether this resource is valid (eg texture is not disposed and polygon is not null)
		/// </summary>
		public override bool IsValid
		{
			get { return texture != null && !texture.Disposed; }
		}

		/// <summary>
		/// Gets the assigned texture as the resource value.
		/// </summary>
		public override object Value
		{
			get { return texture; }
		}

		/// <summary>
		/// Gets the resource memory pool by type.
		/// </summary>
		private MemoryPools GetResourceMemoryPool()
		{
			// Generators listed here get a fixed pool regardless of what they report themselves;
			// any other generator falls back to its own ResourceMemoryPool. With no generator the
			// pool is Undefined, which makes ResourceMemoryUse report no CPU or GPU use.
			var gen = this.Generator;
			if (gen != null)
				if (gen is Zalrafen.ImageProc.AdvImageToTexture.RG)
					return MemoryPools.Video;
				else if (gen is Zalrafen.ImageProc.AdvImageToTexture.RG_C4D)
					return MemoryPools.Video;
				else if (gen is Zalrafen.ImageProc.ImageToTexture.TextureResourceGenerator)
					return MemoryPools.Video;
				else if (gen is Zalrafen.ImageProc.DDSLoader.TextureResourceGenerator)
					return MemoryPools.Video;
				else if (gen is Zalrafen.Basics.RenderTarget.RG)
					return MemoryPools.Video;
				else if (gen is Zalrafen.Basics.InteractiveWebBrowser.RG)
					return MemoryPools.Video;
				else if (gen is Zalrafen.Basics.GestureOnScreenPaint.BrushRG)
					return MemoryPools.Video;
				else if (gen is Zalrafen.Kernel.Layers.TouchPainter.BrushRG)
					return MemoryPools.Video;
				else if (gen is Zalrafen.Shader.ShaderBase.DefaultShaderTexGenerator)
					return MemoryPools.Video;
				else if (gen is Zalrafen.Shader.BlurTexture.TextureRG)
					return MemoryPools.Video;
				else if (gen is Zalrafen.ImageProc.ImageSequenceTexture.ImageResRG)
					return MemoryPools.System;
				else if (gen is Zalrafen.ImageProc.ImageSequenceTexture.TextureRG)
					return MemoryPools.Video;
				else if (gen is Zalrafen.ImageProc.ImagesToCubeTexture.TextureResourceGenerator)
					return MemoryPools.Managed;
				else if (IsGenerator(gen, "Zalrafen.ImageProc.TexturesToCubeTexture+TextureResourceGenerator"))
					return MemoryPools.Video;
				else if (IsGenerator(gen, "Zalrafen.ImageProc.ImageToBumpMap+TextureResourceGenerator"))
					return MemoryPools.Video;
				else if (gen is Zalrafen.Basics.Snapshot.RG)
					return MemoryPools.Video;
				else if (IsGenerator(gen, "Zalrafen.Video.VideoTexture+RG"))
					return MemoryPools.Video;
				else if (gen is Zalrafen.Kernel.Nodes.Material.PgEnvironmentTextureLoader.RG)
					return MemoryPools.Video;
				else
					return Generator.ResourceMemoryPool;
			return MemoryPools.Undefined;
		}
		
		/// <summary>
		/// Gets the resource information.
		/// </summary>
		/// <value>The resource information.</value>
		public override ResourceInfo ResourceInformation
		{
			get 
			{ 
				string relPath = null;
				// The source name is only available when the parameter set implements
				// IResourcePSName; otherwise the path stays null.
				if (ParameterSet is IResourcePSName) 
					relPath = ((IResourcePSName)ParameterSet).GetResourcePSName();
				ResourceCategories cat = 
					ResourceCategories.ImageTexture | ResourceCategories.Texture;
				// The GPU and memory-critical categories are added only while both a texture and a
				// generator are present, so a bare wrapped texture is reported as an image texture
				// alone.
				if (texture != null && Generator != null)
				{
					cat |= ResourceCategories.GPUMemDefault | ResourceCategories.GPUMemSystem | ResourceCategories.MemoryCritical;
				}
				return new ResourceInfo(cat, relPath);
			}
		}

		/// <summary>
		/// Gets the resource memory use.
		/// </summary>
		/// <value>The resource memory use.</value>
		public override ResourceMemoryLoad ResourceMemoryUse
		{
			get
			{
				if (texture == null)
					return ResourceMemoryLoad.None;
				MemoryUsage cpuMU = MemoryUsage.None;
				MemoryUsage gpuMU = MemoryUsage.None;
				var rmp = GetResourceMemoryPool();
				// Video counts GPU bytes only, System counts CPU bytes only, Managed counts both;
				// any other pool yields zero load.
				if (rmp == MemoryPools.Video)
				{
					gpuMU = new MemoryUsage(texture.Info.GpuMemoryUsage, true);
				}
				else if (rmp == MemoryPools.Managed)
				{
					cpuMU = new MemoryUsage(texture.Info.CpuMemoryUsage, true);
					gpuMU = new MemoryUsage(texture.Info.GpuMemoryUsage, true);
				}
				else if (rmp == MemoryPools.System)
				{
					cpuMU = new MemoryUsage(texture.Info.CpuMemoryUsage, true);
				}
				return new ResourceMemoryLoad(cpuMU, gpuMU);
			}
		}

		/// <summary>
		/// Gets the assigned texture.
		/// </summary>
		/// <value>The texture.</value>
		public virtual VTexture Texture
		{
			get { return texture; }
		}

		/// <summary>
		/// Updates the texture.
		/// </summary>
		/// <param name="srcTex">The src tex.</param>
		public void UpdateTexture(Sys.SourceBitmap srcTex)
		{
			// The new texture is created before the old one is disposed, so if CreateVTexture
			// throws, the resource keeps its previous texture.
			var oldTex = this.texture;
			VTexture tex = srcTex.CreateVTexture();
			if (oldTex != null) oldTex.Dispose();
			this.texture = tex;
			// Creators are invalidated first and then each VComponent among them is flashed;
			// creators of other types are skipped.
			this.InvalidateCreators();
			foreach (var c in this.Creators)
			{
				var cc = c as VComponent;
				if (cc != null)
					cc.Flash();
			}
		}

		/// <summary>
		/// Gets or sets the color picker image.
		/// </summary>
		/// <value>The color picker image.</value>
		public Atalasoft.Imaging.AtalaImage ColorPickerImage { get; set; }

		/// <summary>
		/// Implements the texture name.
		/// </summary>
		/// <value>The name.</value>
		public virtual string Name
		{
			get
			{
				// Never returns null; an unset name reads as an empty string, while ToString falls
				// back to the base text in that case.
				if (name == null)
					return "";
				else
					return name;
			}
			set
			{
				name = value;
			}
		}

		/// <summary>
		/// Gets the original width.
		/// </summary>
		/// <value>The width of the original.</value>
		public virtual int OriginalWidth
		{
			get
			{
				return originalWidth;
			}
		}

		/// <summary>
		/// Gets the original height.
		/// </summary>
		/// <value>The height of the original.</value>
		public virtual int OriginalHeight
		{
			get
			{
				return originalHeight;
			}
		}

		/// <summary>
		/// Updates the jitter.
		/// </summary>
		public virtual void UpdateJitter()
		{ }

		/// <summary>
		/// Sets the texture.
		/// </summary>
		/// <param name="tex">The tex.</param>
		/// <param name="name">The name.</param>
		public void SetTexture(VTexture tex, string name)
		{
			// Disposing only when the texture differs keeps a reassignment of the same texture
			// from destroying the object being set.
			if (this.texture != tex)
				this.DisposeResource();
			this.texture = tex;
			this.name = name;
			this.isMemoryCritical = true;
			if (texture != null)
			{
				// Original size defaults to the texture's own size and is zero when no texture is
				// given; the four-argument overload overwrites these afterwards.
				originalWidth = texture.SizeX;
				originalHeight = texture.SizeY;
			}
			else
			{
				originalWidth = originalHeight = 0;
			}
			// Generation is bumped and the cached icon cleared on every call, even when the same
			// texture is set again.
			generation++;
			this.ClearIcon();
		}

		/// <summary>
		/// Sets the texture.
		/// </summary>
		/// <param name="tex">The tex.</param>
		/// <param name="name">The name.</param>
		/// <param name="originalWidth">Original width of the texture</param>
		/// <param name="originalHeight">Original height of the texture</param>
		public void SetTexture(VTexture tex, string name, int originalWidth, int originalHeight)
		{
			SetTexture(tex, name);
			// Applied after SetTexture because SetTexture resets the original size from the
			// texture itself.
			this.originalWidth = originalWidth;
			this.originalHeight = originalHeight;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="VResTexture"/> class.
		/// </summary>
		/// <param name="resManager">The res manager.</param>
		/// <param name="device">The device.</param>
		/// <param name="texture">The texture.</param>
		/// <param name="name">The name.</param>
		public VResTexture(VResourceManager resManager, VDevice device, VTexture texture, string name): base(resManager, device)
		{
			this.SetTexture(texture, name);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="VResTexture"/> class.
		/// </summary>
		/// <param name="resManager">The res manager.</param>
		/// <param name="device">The device.</param>
		/// <param name="texture">The texture.</param>
		/// <param name="name">The name.</param>
		/// <param name="originalWidth">Original width of the texture.</param>
		/// <param name="originalHeight">Original height of the texture</param>
		public VResTexture(VResourceManager resManager, VDevice device, VTexture texture, string name, int originalWidth, int originalHeight)
			: base(resManager, device)
		{
			SetTexture(texture, name, originalWidth, originalHeight);
		}

		/// <summary>
		/// Protected implementation of Dispose pattern. Has to be overriden, if managed 
		/// resources of the inheriting destructor have to be disposed.
		/// </summary>
		protected override void DisposeResourceInternal()
		{
			// Subscribers are notified while the texture is still attached, so they can still read
			// it during the callback.
			if (OnDisposeResource != null)
				OnDisposeResource(this);
			if (texture != null)
			{
				texture.Dispose();
				// Clearing the field makes IsAlive and IsValid report false and keeps a second
				// dispose from disposing the texture twice.
				texture = null;
			}
			base.DisposeResourceInternal();
		}

		/// <summary>
		/// This function is called in the Resource View.
		/// </summary>
		/// <param name="renderer">The renderer.</param>
		protected override Bitmap CreateIcon(VRenderer renderer)
		{
			return Icons.FromTexture(this, renderer, IconWithChecker);
		}

		/// <summary>
		/// Override to manipulate the icon generation. (Checker...)
		/// </summary>
		protected virtual bool IconWithChecker
		{
			get { return true; }
		}

		private Uri watchUri;

		/// <summary>
		/// Sets the resource watcher uri.
		/// </summary>
		/// <param name="uri">The uri.</param>
		public override void Watch(Uri uri)
		{
			// Any previous watch is removed first, so at most one uri is watched; passing null
			// just stops watching.
			Unwatch();
			if (uri != null)
			{
				// The resource manager is cast to IWatchNotify here, so this throws if the manager
				// does not implement it.
				ResourceManager.Renderer.UriManager.Watch(uri, ResourceManager, this);
				watchUri = uri;
			}
		}

		/// <summary>
		/// Unwatches this instance.
		/// </summary>
		public override void Unwatch()
		{
			if (watchUri != null)
			{
				try
				{
					// The stored uri is cleared even when unwatching throws, so a retry will not
					// try to unwatch it again.
					ResourceManager.Renderer.UriManager.Unwatch(watchUri, ResourceManager, this);
				}
				finally
				{
					watchUri = null;
				}
			}
		}

		/// <summary>
		/// To string.
		/// </summary>
		public override string ToString()
		{
			return name ?? base.ToString();
		}
	}
}
