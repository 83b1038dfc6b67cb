/*
 * Loads DirectX textures in two ways: as an Atalasoft image decoder, and as a node component that
 * builds render textures from a URI. DeviceCreator builds a hidden 1x1 control and one shared set
 * of present parameters in its static constructor. DDSDecoder uses these to create its own
 * Direct3D device lazily. To decode a stream, it loads a texture on that device, saves it as BMP
 * and decodes that with Atalasoft's BmpDecoder. DDSLoader's validation hands its file and mip
 * level setting to a singleton generator, which fills a new or reused VResTexture.
 */
using System;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using System.ComponentModel;
using Zalrafen.Kernel.CModel.Format;
using Zalrafen.Kernel.Gfx.Format;
using System.Drawing.Design;
using Zalrafen.Kernel.Gfx;

using Color3 = Zalrafen.Kernel.Gfx.Color3;
using Color4 = Zalrafen.Kernel.Gfx.Color4;
using System.Runtime.Serialization;

namespace Zalrafen.ImageProc
{
	/// <summary>
	/// The static constructor runs before the first member access, so the control and present
	/// parameters are ready before any device is created.
	/// </summary>
	public class DeviceCreator
	{
		/// <summary>
		/// Held statically so the window handle stored in the present parameters stays valid for
		/// every device created from them.
		/// </summary>
		private static System.Windows.Forms.Control refControl;

		/// <summary>
		/// Returns the same instance that devices are created with; Reset_Device passes it back so
		/// a reset restores the original settings.
		/// </summary>
		public static Microsoft.DirectX.Direct3D.PresentParameters SimplePresentParameters
		{
			get
			{
				return presentParams;
			}
		}

		private static Microsoft.DirectX.Direct3D.PresentParameters presentParams;
		/// <summary>
		/// Each call creates a new NullReference device on adapter 0, which does no rendering but
		/// can load and save textures; FpuPreserve leaves the thread's floating-point mode
		/// unchanged.
		/// </summary>
		public static Microsoft.DirectX.Direct3D.Device CreateSimpleDevice()
		{
			return new Microsoft.DirectX.Direct3D.Device(
				0,
				Microsoft.DirectX.Direct3D.DeviceType.NullReference,
				refControl,
				Microsoft.DirectX.Direct3D.CreateFlags.SoftwareVertexProcessing | Microsoft.DirectX.Direct3D.CreateFlags.FpuPreserve,
				presentParams
			);
		}

		/// <summary>
		/// The control is created and sized before the back buffer dimensions and the window handle
		/// are read from it, giving a 1x1 windowed back buffer.
		/// </summary>
		static DeviceCreator()
		{
			refControl = new System.Windows.Forms.Control();
			refControl.ClientSize = new System.Drawing.Size(1,1);
			refControl.CreateControl();
			refControl.Visible = false;
			presentParams = new Microsoft.DirectX.Direct3D.PresentParameters();
			presentParams.Windowed = true;

			presentParams.BackBufferWidth = refControl.ClientSize.Width;
			presentParams.BackBufferHeight = refControl.ClientSize.Height;
			presentParams.PresentationInterval = Microsoft.DirectX.Direct3D.PresentInterval.Default;
			presentParams.PresentFlag = Microsoft.DirectX.Direct3D.PresentFlag.DiscardDepthStencil;
			presentParams.AutoDepthStencilFormat = Microsoft.DirectX.Direct3D.DepthFormat.D24S8;
			presentParams.BackBufferCount = 1;
			presentParams.BackBufferFormat = Microsoft.DirectX.Direct3D.Format.A8R8G8B8;
			presentParams.EnableAutoDepthStencil = true;
			presentParams.SwapEffect = Microsoft.DirectX.Direct3D.SwapEffect.Discard;
			presentParams.DeviceWindow = refControl;
			presentParams.DeviceWindowHandle = refControl.Handle;
		}
	}

	/// <summary>
	/// Wraps one Direct3D device per instance; the deviceLost and needReset flags are shared
	/// between the event handlers and TestCooperativeLevel.
	/// </summary>
	public class DDSDecoder : Atalasoft.Imaging.Codec.ImageDecoder, IDisposable
	{
		private Microsoft.DirectX.Direct3D.Device _Device;
		private bool deviceLost;
		private bool needReset;

		/// <summary>
		/// Private so instances come only from Init, which also registers them.
		/// </summary>
		private DDSDecoder()
        { 
		}
		/// <summary>
		/// Reading Device forces device creation inside the lock, so a creation failure is thrown
		/// here instead of on the first Read. Each call adds another instance to
		/// UnknownTypeDecoders.
		/// </summary>
		public static DDSDecoder Init()
		{
			DDSDecoder targetDecoder;
			lock (typeof(DDSDecoder))
			{
				targetDecoder = new DDSDecoder();
				Microsoft.DirectX.Direct3D.Device tmp = targetDecoder.Device;
				Atalasoft.Imaging.Codec.RegisteredDecoders.UnknownTypeDecoders.Add(targetDecoder);
			}
			return targetDecoder;
		}
		
		
		/// <summary>
		/// Locking on the type keeps concurrent first reads from creating two devices; the lost and
		/// reset handlers are attached once, when the device is created.
		/// </summary>
		private Microsoft.DirectX.Direct3D.Device Device
		{
			get
			{
				lock (typeof(DDSDecoder))
				{
					if (this._Device == null)
					{
						_Device = DeviceCreator.CreateSimpleDevice();
					    this._Device.DeviceLost += new EventHandler(this.Device_DeviceLost);
						this._Device.DeviceReset += new EventHandler(this.Device_DeviceReset);
					}
				}
				return this._Device;
			}
		}

		/// <summary>
		/// Clears needReset, then polls until TestCooperativeLevel reports true; a reset follows
		/// only if polling hit a DeviceNotResetException.
		/// </summary>
		private void Device_DeviceReset(object sender, EventArgs e)
		{
			this.needReset = false;
			while (!this.TestCooperativeLevel())
			{
				this.TestCooperativeLevel();
			}
			if (this.needReset)
			{
				this.Reset_Device();
			}
		}

		/// <summary>
		/// Setting deviceLost first is what makes TestCooperativeLevel actually query the device
		/// instead of returning true at once.
		/// </summary>
		private void Device_DeviceLost(object sender, EventArgs e)
		{
			this.deviceLost = true;
			while (!this.TestCooperativeLevel())
			{
				this.TestCooperativeLevel();
			}
			if (this.needReset)
			{
				this.Reset_Device();
			}
		}

		/// <summary>
		/// Returns true at once unless the device is flagged lost. Success clears the flag.
		/// DeviceLostException sets needReset, sleeps 10 ms and returns false, so callers keep
		/// polling. DeviceNotResetException sets needReset and returns true, so the caller goes on
		/// to reset.
		/// </summary>
		private bool TestCooperativeLevel()
		{
			if (this.deviceLost)
			{
				try
				{
					this._Device.TestCooperativeLevel();
					this.deviceLost = false;
					return true;
				}
				catch (Microsoft.DirectX.Direct3D.DeviceLostException)
				{
					this.deviceLost = true;
					this.needReset = true;
					System.Threading.Thread.Sleep(10);
					return false;
				}
				catch (Microsoft.DirectX.Direct3D.DeviceNotResetException)
				{
					this.needReset = true;
					return true;
				}
			}
			return true;
		}

		private void Reset_Device()
		{
			this._Device.Reset(new Microsoft.DirectX.Direct3D.PresentParameters[] { DeviceCreator.SimplePresentParameters });
		}

		/// <summary>
		/// Does nothing if the device was never created or is already disposed; the handlers are
		/// detached before disposal.
		/// </summary>
		public void Dispose()
		{
			if (_Device != null && !_Device.Disposed)
			{
				this._Device.DeviceLost -= new EventHandler(this.Device_DeviceLost);
				this._Device.DeviceReset -= new EventHandler(this.Device_DeviceReset);
				this._Device.Dispose();
			}
			
		}

		/// <summary>
		/// Only the header information is read; unlike IsValidFormat, exceptions reach the caller.
		/// </summary>
		public override Atalasoft.Imaging.Codec.ImageInfo GetImageInfo(System.IO.Stream stream)
		{
			return new TextureImageInfo(Microsoft.DirectX.Direct3D.TextureLoader.ImageInformationFromStream(stream));
		}


		/// <summary>
		/// Any exception while reading the header means the stream is treated as not this format.
		/// </summary>
		public override bool IsValidFormat(System.IO.Stream stream)
		{
			try
			{
				new TextureImageInfo(Microsoft.DirectX.Direct3D.TextureLoader.ImageInformationFromStream(
					stream));
				return true;
			}
			catch { }
			return false;
		}
		/// <summary>
		/// Reports Unknown, matching its registration among the unknown-type decoders.
		/// </summary>
		public override Atalasoft.Imaging.Codec.ImageType SupportedImageType
		{
			get { return Atalasoft.Imaging.Codec.ImageType.Unknown; }
		}
		/// <summary>
		/// The texture is disposed in the finally block whether or not the BMP conversion succeeds.
		/// </summary>
		public override Atalasoft.Imaging.AtalaImage Read(System.IO.Stream stream, Atalasoft.Imaging.ProgressEventHandler progress)
		{
			Microsoft.DirectX.Direct3D.Texture tex =
				Microsoft.DirectX.Direct3D.TextureLoader.FromStream(Device, stream);

			try
			{
				using (Microsoft.DirectX.GraphicsStream stream2 =
					Microsoft.DirectX.Direct3D.TextureLoader.SaveToStream(Microsoft.DirectX.Direct3D.ImageFileFormat.Bmp, tex))
				{
					return new Atalasoft.Imaging.AtalaImage(stream2, 0, new Atalasoft.Imaging.Codec.BmpDecoder(), null);
				}
			} finally {
				tex.Dispose();
			}
		}
	}

	public class TextureImageInfo : Atalasoft.Imaging.Codec.ImageInfo
	{
		/// <summary>
		/// The listed formats carry no alpha and map to 24bpp BGR; every other format, including
		/// compressed ones, maps to 32bpp BGRA. For example, R5G6B5 gives Pixel24bppBgr and
		/// A8R8G8B8 gives Pixel32bppBgra.
		/// </summary>
		public static Atalasoft.Imaging.PixelFormat TranslatePixelFormat(Microsoft.DirectX.Direct3D.Format format)
		{
			switch (format)
			{
				case Microsoft.DirectX.Direct3D.Format.R8G8B8:
				case Microsoft.DirectX.Direct3D.Format.R5G6B5:
				case Microsoft.DirectX.Direct3D.Format.X1R5G5B5:
				case Microsoft.DirectX.Direct3D.Format.R3G3B2:
				case Microsoft.DirectX.Direct3D.Format.X4R4G4B4:
				case Microsoft.DirectX.Direct3D.Format.X8B8G8R8:
				case Microsoft.DirectX.Direct3D.Format.R8G8_B8G8:
					return Atalasoft.Imaging.PixelFormat.Pixel24bppBgr;
				default:
					return Atalasoft.Imaging.PixelFormat.Pixel32bppBgra;
			}
		}
		/// <summary>
		/// Size comes from the image width and height and the pixel format from
		/// TranslatePixelFormat. Resolution is fixed at 300x300 with an unknown unit, and the frame
		/// count is 1.
		/// </summary>
		internal TextureImageInfo(Microsoft.DirectX.Direct3D.ImageInformation imgInfo)
			: base(new System.Drawing.Size(imgInfo.Width, imgInfo.Height), imgInfo.Depth,
			Atalasoft.Imaging.Codec.ImageType.Unknown,
			new Atalasoft.Imaging.Dpi(300, 300, Atalasoft.Imaging.ResolutionUnit.Unknown),
			TranslatePixelFormat(imgInfo.Format), 1)
		{

		}
	}
}

namespace Zalrafen.Nodes
{
	/// <summary>
	/// This class loads a dds image
	/// </summary>
	[BrowsableAttribute(true), CategoryAttribute("Texture"),
	VToolBoxItem("DDS Texture Loader", "DDS", "Icons.DDSLoader.png", "Zalrafen.Nodes.Design", BaseItem = typeof(Zalrafen.Nodes.TextureBase), ParentItem = typeof(Zalrafen.Nodes.SetTexture)),
	Zalrafen.Kernel.CModel.ClassIcon("Icons.DDSLoader.png", "Zalrafen.Nodes.Design")]
	public class DDSLoader : TextureBase, IDynamicIcon, IUriLoader
	{
		#region PS Structure
		/// <summary>
		/// File and Levels are both bound to Input2, so a change to either one marks this group for
		/// ValidateComponent2.
		/// </summary>
		protected override BGroup InputGroups { get { return BGroup.Input2; } }
		
		/// <summary>
		/// Parameter set handed to the generator as a boxed ValueType; ToString and GetMessage
		/// print "&lt;null&gt;" when no URI is set.
		/// </summary>
		private struct PS : IResourceMessage
		{
			public ZalrafenUri URI;
			public int Levels;

			public PS(ZalrafenUri URI, int Levels)
			{
				this.URI = URI;
				this.Levels = Levels;
			}

			public override string ToString()
			{
				return string.Format("PS DDSLoader uri:{0}, mipLevels:{1}",
					URI != null ? URI.ToString() : "<null>", Levels.ToString());
			}

            public ResourceMessageEventArgs GetMessage()
            {
                return new ResourceMessageEventArgs("Loading DDS {0}", URI != null ? URI.ToString() : "<null>");
            }
		}
		#endregion

		#region File
		private VUri _File;
		[CategoryAttribute("Asset"),
		DataPool(DataPool.PathInput),
		EditorAttribute("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor)),
		DefaultValue(null),
		VBindable]
		public ZalrafenUri File
		{
			get { return _File.Value; }
			set { _File.SetValue(value); }
		}
		#endregion

		#region Levels
		/// <summary>
		/// A value of -1 takes the mip count from the file; the allowed range is -1 to 15.
		/// </summary>
		private VInt32 _Levels;
		[CategoryAttribute("MipMap"),
		DefaultValue(-1), MinMaxAttribute(-1, 15)]
		public int Levels
		{
			get { return _Levels.Value; }
			set { _Levels.SetValue(value); }
		}
		#endregion

		#region Constructor
		public DDSLoader(Zalrafen.Kernel.CModel.VSite site, string name) : base(site, name)
		{
			_File = new VUri(BGroup.Input2, this);
			_Levels = new VInt32(BGroup.Input2, this, -1);

			_File.Favored = true;
			_Levels.Favored = true;
		}
		#endregion

		#region Serialization
		/// <summary>
		/// Writes version 1 after the base data, then File and then Levels; Deserialize must read
		/// them in this order.
		/// </summary>
		protected override void Serialize(Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion 	(1);

			serializer.Write(_File);
			serializer.Write(_Levels);
		}

		/// <summary>
		/// Replaces the wrappers made by the constructor with the deserialized objects, in the
		/// order Serialize wrote them.
		/// </summary>
		protected override void Deserialize(Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion (1);

			_File = (VUri)deserializer.ReadObject();
			_Levels = (VInt32)deserializer.ReadObject();

		}


		#endregion

		#region TextureResourceGenerator
		/// <summary>
		/// Holds no state, so the single shared instance serves every loader.
		/// </summary>
		private class TextureResourceGenerator : IResourceGenerator
		{
			public static TextureResourceGenerator Singleton = new TextureResourceGenerator();

            public TextureResourceGenerator()
			{	
			}

			/// <summary>
			/// If there is no URI or loading fails, tex stays null and key empty, but a VResTexture
			/// is still returned or updated. The file is opened twice so the texture load reads
			/// from the start of the data, not from where the header read stopped.
			/// </summary>
			public VResource GenerateResource(Kernel.CModel.IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				PS ps = (PS)parameterSet;

				Microsoft.DirectX.Direct3D.BaseTexture tex = null;
				string key = "";
				if (manager.Renderer.Progress != null)
					manager.Renderer.Progress.Message("Loading Texture {0}", ps.URI != null ? ps.URI.ToString() : "<None>");
				if (ps.URI != null)
				{
					try
					{
                        key = ps.URI.ToString();

                        Microsoft.DirectX.Direct3D.ImageInformation imageInfo = new Microsoft.DirectX.Direct3D.ImageInformation();
						using (System.IO.Stream dataStream = manager.Renderer.UriManager.GetReadStream(ps.URI))
						{
							imageInfo = Microsoft.DirectX.Direct3D.TextureLoader.ImageInformationFromStream(dataStream);
						}
                        
						// With Levels -1 and a file holding 10 mips, 10 levels are loaded; with
						// Levels 3, exactly 3 are requested.
						int mipLevels = ps.Levels;
                        
                        if (mipLevels < 0)
						{
							mipLevels = imageInfo.MipLevels;
						}


                        using (System.IO.Stream imageStream = manager.Renderer.UriManager.GetReadStream(ps.URI))
						{

							// Cube textures use Height as the edge length. Any other resource
							// type, such as a volume texture, leaves tex null. Filter None loads
							// the image without resampling, Triangle filters generated mips, and
							// color key 0 turns color keying off.
							if (imageInfo.ResourceType == Microsoft.DirectX.Direct3D.ResourceType.Texture)
							{
                                tex = Microsoft.DirectX.Direct3D.TextureLoader.FromStream(
									device.Device, imageStream,
									imageInfo.Width, imageInfo.Height, mipLevels,
									Microsoft.DirectX.Direct3D.Usage.None,
									imageInfo.Format,
									Microsoft.DirectX.Direct3D.Pool.Managed,
									Microsoft.DirectX.Direct3D.Filter.None,
									Microsoft.DirectX.Direct3D.Filter.Triangle,
									0);
							}
							else if (imageInfo.ResourceType == Microsoft.DirectX.Direct3D.ResourceType.CubeTexture)
							{
								tex = Microsoft.DirectX.Direct3D.TextureLoader.FromCubeStream(
								device.Device, imageStream,
                                        imageInfo.Height, mipLevels,
								Microsoft.DirectX.Direct3D.Usage.None,
								imageInfo.Format,
								Microsoft.DirectX.Direct3D.Pool.Managed,
								Microsoft.DirectX.Direct3D.Filter.None,
								Microsoft.DirectX.Direct3D.Filter.Triangle,
								0);
							}
						}
					}
					catch (System.Exception e)
					{
						// The error is logged and swallowed, so the resource is still built with
						// whatever tex holds.
						VLog.Error("DDSLoader", "Failed to load DDS Texture.", e);
					}
				}

				// Reusing the existing resource keeps references to it valid while only its
				// texture and key change.
				if (reuse == null)
					return new VResTexture(manager, device, tex, key);
				else
				{
					((VResTexture)reuse).SetTexture(tex, key);
					return reuse;
				}
			}
		}
		#endregion

		#region Validate
		/// <summary>
		/// The texture is rebuilt only when Input2 is dirty, passing the current texture as the
		/// reuse candidate. Output1 is then added so downstream nodes see the change: for example,
		/// Input2 becomes Input2|Output1.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Input2) != BGroup.None)
			{
				_Texture.Value = renderer.ResourceManager.GetResource(this, _Texture.Value, TextureResourceGenerator.Singleton, new PS(_File.Value, _Levels.Value), device);
				groups |= BGroup.Output1;
			}

			return groups;
		}
		#endregion

		#region IClassIconProvider Members
		/// <summary>
		/// Uses the loaded texture's icon when there is one, otherwise the class icon.
		/// </summary>
		public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			VResTexture tex = this.Texture;

			if (tex != null)
			{
				System.Drawing.Image res = tex.GetIcon(renderer);
				if (res != null)
					return res;
			}

			return classIconProvider.GetClassIcon(this.GetType());
		}

		#endregion

		#region IUriLoaderComponent Members

		/// <summary>
		/// Returns null when no file is set or the URI would not be serialized; otherwise returns a
		/// one-element array.
		/// </summary>
		ZalrafenUri[] IUriLoader.GetURIs(UriManager uriManager)
		{
			if (_File == null || !_File.ShouldSerializeUri())
				return null;

			return new ZalrafenUri[] { _File.Value }; 
		}
		#endregion
	}
}
