/*
 * Owns an offscreen Direct3D render target, a texture with an optional depth-stencil and optional
 * multisampling, whose size comes from the device viewport through a size mode and a 1–16
 * multiplier per axis. On a Setup validation the node works out that size and asks the resource
 * manager for a texture through the RG generator, keyed by a PS parameter set, then caches the
 * resulting surfaces. The nested ABS node redirects drawing of its subtree into those surfaces:
 * Setup binds the target and a full-surface viewport, and Restore puts the saved device state
 * back, so each Setup must be paired with a Restore. Device and activation events re-check the
 * size and invalidate Setup when it changed. Serialization is at version 5, and older streams get
 * defaults for the fields they lack.
 */
using System;
using Microsoft.DirectX.Direct3D;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Kernel.Sys;

using System.ComponentModel;
using System.Drawing.Design;
using System.Xml.Serialization;
using System.Drawing;

namespace Zalrafen.Basics
{
	[VToolBoxItem("RenderTarget", "", @"Icons.RenderTarget.png", "Zalrafen.Nodes.Design")]
	[SortAttribute(200)]
	[CategoryAttribute("Texture")]
	[ClassIconAttribute("Icons.RenderTarget.png", "Zalrafen.Nodes.Design")]
	public partial class RenderTarget : VSingleLinkable, IGlobalComponent, IBBSumBlocker
	{

		override protected Zalrafen.Kernel.CModel.BGroup InputGroups
		{
			get
			{
				return Zalrafen.Kernel.CModel.BGroup.Setup;
			}
		}
	
		protected VInt32 _Quality;
		protected VInt32 _SizeWidth;
		protected VInt32 _SizeWidthMultiply;
		protected VInt32 _SizeHeight;
		protected VInt32 _SizeHeightMultiply;
		private VBoolean _DepthStencilCreate;
		private VInt32 _ShareID;

		protected VResourceProperty _Texture;

		public RenderTarget(VSite site, string name)
			: base(site, name)
		{
			// Both axes default to the Screen size mode with a multiplier of 1, and a
			// depth-stencil is created by default. ShareID -1 means the texture is not shared, so
			// PS keys it by this node's hash.
			_SizeWidth = new VInt32(Zalrafen.Kernel.CModel.BGroup.Setup, this, (int)VRenderTargetSize.Screen);
			_SizeHeight = new VInt32(Zalrafen.Kernel.CModel.BGroup.Setup, this, (int)VRenderTargetSize.Screen);
			_SizeWidthMultiply = new VInt32(Zalrafen.Kernel.CModel.BGroup.Setup, this, 1);
			_SizeHeightMultiply = new VInt32(Zalrafen.Kernel.CModel.BGroup.Setup, this, 1);
			_DepthStencilCreate = new VBoolean(Zalrafen.Kernel.CModel.BGroup.Setup, this, true);
			// Unlike the other properties, the texture sits in the Config group;
			// ValidateComponent2 adds Config to the returned groups each time Setup rebuilds it.
			_Texture = new VResourceProperty(Zalrafen.Kernel.CModel.BGroup.Config, this, typeof(VResTextureDepthStencil));
			_Quality = new VInt32(Zalrafen.Kernel.CModel.BGroup.Setup, this, (int)(VRenderTargetMultisampling.None));
			_ShareID = new VInt32(Zalrafen.Kernel.CModel.BGroup.Setup, this, -1);

			_SizeWidth.Favored = true;
			_SizeHeight.Favored = true;
			_DepthStencilCreate.Favored = true;
			_Quality.Favored = true;
			_ShareID.Favored = true;


			
		}

		[DefaultValue(VRenderTargetMultisampling.None)]
		[VBindable]
		[Category("Multisampling")]
		public VRenderTargetMultisampling Quality
		{
			get
			{
				return (VRenderTargetMultisampling)_Quality.Value;
			}
			set
			{
				_Quality.SetValue((int)value);
			}
		}
		[VBindable]
		[DefaultValue(VRenderTargetSize.Screen)]
		[Category("Size")]
		public VRenderTargetSize SizeWidth
		{
			get
			{
				return (VRenderTargetSize)_SizeWidth.Value;
			}
			set
			{
				this._SizeWidth.SetValue((int)value);
			}
		}
		[VBindable]
		[DefaultValue(1)]
		[MinMax(1, 16)]
		[Category("Size")]
		public int SizeWidthMultiply
		{
			get
			{
				return _SizeWidthMultiply.Value;
			}
			set
			{

				_SizeWidthMultiply.SetValue(value);
			}
		}
		[VBindable]
		[DefaultValue(VRenderTargetSize.Screen)]
		[Category("Size")]
		public VRenderTargetSize SizeHeight
		{
			get
			{
				return (VRenderTargetSize)_SizeHeight.Value;
			}
			set
			{
				this._SizeHeight.SetValue((int)value);
			}
		}
		[VBindable]
		[DefaultValue(1)]
		[MinMax(1, 16)]
		[Category("Size")]
		public int SizeHeightMultiply
		{
			get
			{
				return _SizeHeightMultiply.Value;
			}
			set
			{

				_SizeHeightMultiply.SetValue(value);
			}
		}

		[Category("DepthStencil")]
		[DefaultValue(true)]
		public bool DepthStencilCreate
		{
			get
			{
				return _DepthStencilCreate.Value;
			}
			set
			{
				_DepthStencilCreate.SetValue(value);
			}
		}

		[Category("Options")]
		[DefaultValue(-1)]
		[MinMax(-1)]
		public int ShareID
		{
			get
			{
				return _ShareID.Value;
			}
			set
			{
				_ShareID.SetValue(value);
			}
		}

		[CategoryAttribute("Texture")]
		[VBindable(VBindableSupport.Get)]
		public VResTexture Texture
		{
			get
			{
				return (VResTexture)_Texture.Value;
			}
		}

		byte serialVersion = 0;
		/// <summary>
		/// The write order here must match the read order in Deserialize exactly; any new field
		/// must be appended and the version raised.
		/// </summary>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(5);
			serializer.Write(_SizeWidth);
			serializer.Write(_SizeHeight);
			serializer.Write(_DepthStencilCreate);
			serializer.Write(_Texture);
			serializer.Write(_Quality);
			serializer.Write(_SizeWidthMultiply);
			serializer.Write(_SizeHeightMultiply);
			serializer.Write(_ShareID);
		}
		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// Version 2 added Quality, version 3 the multipliers and version 4 ShareID. Version 5
			// adds no field and only changes how Quality is stored, which OnDeserialization
			// converts.
			byte ver = deserializer.ReadVersion(5);
			this.serialVersion = ver;
			_SizeWidth = (VInt32)deserializer.ReadObject();
			_SizeHeight = (VInt32)deserializer.ReadObject();
			_DepthStencilCreate = (VBoolean)deserializer.ReadObject();
			_Texture = (VResourceProperty)deserializer.ReadObject();
			if (ver >= 2)
			{
				_Quality = (VInt32)deserializer.ReadObject();
			}
			else
			{
				_Quality = new VInt32(Zalrafen.Kernel.CModel.BGroup.Setup, this, (int)VRenderTargetMultisampling.None);
			}
			if (ver >= 3)
			{
				_SizeWidthMultiply = (VInt32)deserializer.ReadObject();
				_SizeHeightMultiply = (VInt32)deserializer.ReadObject();
			}
			else
			{
				_SizeWidthMultiply 	= new VInt32(Zalrafen.Kernel.CModel.BGroup.Setup, this, 1);
				_SizeHeightMultiply = new VInt32(Zalrafen.Kernel.CModel.BGroup.Setup, this, 1);
			}
			if (ver >= 4)
			{
				_ShareID = (VInt32)deserializer.ReadObject();
			}
			else
			{
				_ShareID = new VInt32(Zalrafen.Kernel.CModel.BGroup.Setup, this, -1);				
			}
		}
		protected override void OnDeserialization(object sender)
		{
			// Streams older than version 5 held multisampling as -10, -20 or -30, mapped here to
			// Max, Quality and Compat. Any other stored value, including the None default written
			// for version 1, becomes None.
			if (serialVersion < 5)
			{
				if (_Quality.Value == -10)
				{
					_Quality.Value = (int)VRenderTargetMultisampling.Max;
				}
				else if (_Quality.Value == -20)
				{
					_Quality.Value = (int)VRenderTargetMultisampling.Quality;
				}
				else if (_Quality.Value == -30)
				{
					_Quality.Value = (int)VRenderTargetMultisampling.Compat;
				}
				else
				{
					_Quality.Value = (int)VRenderTargetMultisampling.None;
				}
			}
			base.OnDeserialization(sender);
		}



		/// <summary>
		/// A snapshot taken at the last Setup validation. ABS reads rt, ds and withDS when it binds
		/// the target, and NeedRegenTexture compares currentSize against a freshly computed size.
		/// </summary>
		private bool withDS;
		private int shareID;
		private Surface rt;
		private Surface ds;
		private Size currentSize;

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Setup) != 0)
			{
				withDS = _DepthStencilCreate.Value;
				shareID = _ShareID.Value;
					
				// The size is recomputed from the live viewport every time, so in Screen mode a
				// viewport resize changes the texture. The result is clamped to the device's
				// maximum texture size.
				currentSize = RG.GetSize(device, (VRenderTargetSize)_SizeWidth.Value, (VRenderTargetSize)_SizeHeight.Value, device.RealRenderViewport, _SizeWidthMultiply.Value, _SizeHeightMultiply.Value);

				// The node's own hash goes into PS as the creator hash, so unshared targets get
				// their own resource; with ShareID >= 0, nodes with the same ID and matching size
				// and format get one shared resource.
				_Texture.Value = renderer.ResourceManager.GetResource(this, _Texture.Value, RG.SINGLETON, 
					new PS(this.GetHashCode() , currentSize.Width, currentSize.Height, withDS, (VRenderTargetMultisampling)_Quality.Value, shareID), device);


				VResTextureDepthStencil tex = _Texture.Value as VResTextureDepthStencil;

				// When generation failed or returned another type, rt stays null and ABS.Setup
				// then declines to redirect rendering.
				if (tex != null)
				{
					rt = tex.RenderTarget;
					ds = tex.DepthStencil;
				}
				else
				{
					rt = null;
					ds = null;
				}

				// The abs nodes may not exist yet on the first validation; when they do, their
				// render pass is invalidated so it picks up the new surfaces.
				if (absNodes != null)
				absNodes.Invalidate(AbsGroup.RenderPass);
				
				groups |= BGroup.Config;
			}

			return groups;
		}

		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this);
		}

		public void Deactivate(VRenderer renderer)
		{

		}

		public void DeviceReset(VRenderer renderer)
		{
			// It could be that we have to recreate the texture,
			// as it could be lost if rendertargets were active.
			NeedRegenTexture(renderer);

		}

		public void DeviceCreated(VRenderer renderer)
		{
			NeedRegenTexture(renderer);
		}

		public void Activate(VRenderer renderer)
		{
			NeedRegenTexture(renderer);
		}

		/// <summary>
		/// Only a size change forces a rebuild; when the recomputed size equals currentSize,
		/// nothing is invalidated.
		/// </summary>
		private void NeedRegenTexture(VRenderer renderer)
		{
			Size newSize = RG.GetSize(renderer.Device, (VRenderTargetSize)_SizeWidth.Value, (VRenderTargetSize)_SizeHeight.Value, renderer.Device.RealRenderViewport, _SizeWidthMultiply.Value, _SizeHeightMultiply.Value);
			if (newSize != currentSize)
				Invalidate(BGroup.Setup);
		}


		#region Nested

		/// <summary>
		/// Parameter set the resource manager uses as a lookup key. Equals and GetHashCode switch
		/// identity between CreatorHash and ShareID depending on whether ShareID is negative.
		/// </summary>
		private struct PS
		{
			public PS(int CreatorHash, int Width, int Height, bool DepthStencil, VRenderTargetMultisampling Multisampling, int ShareID)
			{
				this.CreatorHash = CreatorHash;
				this.Width = Width;
				this.Height = Height;
				this.DepthStencil = DepthStencil;
				// Every negative ID is normalized to -1, so Equals, GetHashCode and ToString only
				// need a sign test.
				this.ShareID = ShareID < 0 ? -1 : ShareID;
				this.Multisampling = Multisampling;

				_dummy1 = 0;
				_dummy2 = 0;
				
			}
			public int CreatorHash;
			public int Width;
			public int Height;
			public int ShareID;
			public bool DepthStencil;
			public ushort _dummy1;
			public byte _dummy2;
			public VRenderTargetMultisampling Multisampling;

			public override string ToString()
			{
				return string.Format("#{0}: {1}x{2}{3}{4}",
					CreatorHash, Width, Height,
					DepthStencil ? "+Depth " : " ",
					ShareID >= 0 ? "ID " + ShareID.ToString() : "");
			}

			public override bool Equals(object obj)
			{
				if (!(obj is PS))
					return false;

				PS o = (PS)obj;

				// Width, height, depth-stencil and multisampling must always match, so two shared
				// targets with the same ID but different sizes still get separate resources.
				if (ShareID < 0)
					return
						CreatorHash == o.CreatorHash &&
						Width == o.Width &&
						Height == o.Height &&
						DepthStencil == o.DepthStencil &&
						Multisampling == o.Multisampling;
				else
					return
						ShareID == o.ShareID &&
						Width == o.Width &&
						Height == o.Height &&
						DepthStencil == o.DepthStencil &&
						Multisampling == o.Multisampling;
			}



			public override int GetHashCode()
			{
				if (ShareID < 0)
					return CreatorHash;
				else
					return ShareID;
			}

		};

		private class RG : IResourceGeneratorEx
		{
			public static RG SINGLETON = new RG();
			private RG()
			{

			}

			public void DeviceReset(VResourceManager manager, VDevice vDevice, VResource res)
			{
				// No creator is available here, so the regenerated resource's name has no node
				// name appended. Its parameters come from the ParameterSet stored on the resource.
				GenerateResource(null, manager, res, res.ParameterSet, vDevice);
			}
			public void DeviceLost(VResourceManager manager, VDevice vDevice, VResource res)
			{
				((VResTextureDepthStencil)res).Set(null, null, null, null);
			}

			/// <summary>
			/// The multipliers are clamped to 1..16 and scale the viewport. Lower picks the largest
			/// power of two not above the scaled size, and Higher the smallest power of two not
			/// below it, both capped at 0x4000. Screen uses the scaled size itself, and any other
			/// enum value is taken as a literal pixel count. Example: for a width of 1000 and
			/// multiplier 1, Lower gives 512, Higher gives 1024 and Screen gives 1000.
			/// </summary>
			public static Size GetSize(VDevice device, VRenderTargetSize width, VRenderTargetSize height, Viewport vp, int mW, int mH)
			{

				if (mW < 1)
					mW = 1;
				else if (mW > 16)
					mW = 16;

				if (mH < 1)
					mH = 1;
				else if (mH > 16)
					mH = 16;

				int scaledWidth = vp.Width * mW;
				int scaledHeight = vp.Height * mH;

				int maxSize = 0x4000;
				int sizeWidth, sizeHeight;
				
				switch (width)
				{
					case VRenderTargetSize.Lower:
						sizeWidth = 1;
						// The loop stops before doubling would pass scaledWidth; for a scaled
						// width of 0 it stays at 1.
						for (; (sizeWidth << 1) <= scaledWidth && sizeWidth < maxSize; sizeWidth = sizeWidth << 1)
						{
						}
						break;

					case VRenderTargetSize.Higher:
						sizeWidth = 1;
						for (; sizeWidth < scaledWidth && sizeWidth < maxSize; sizeWidth = sizeWidth << 1)
						{
						}
						break;

					case VRenderTargetSize.Screen:
						sizeWidth = scaledWidth;
						break;

					default:
						sizeWidth = (int)width;
						break;
				}

				switch (height)
				{
					case VRenderTargetSize.Lower:
						sizeHeight = 1;
						for (; (sizeHeight << 1) <= scaledHeight && sizeHeight < maxSize; sizeHeight = sizeHeight << 1)
						{
						}
						break;

					case VRenderTargetSize.Higher:
						sizeHeight = 1;
						for (; sizeHeight < scaledHeight && sizeHeight < maxSize; sizeHeight = sizeHeight << 1)
						{
						}
						break;

					case VRenderTargetSize.Screen:
						sizeHeight = scaledHeight;
						break;

					default:
						sizeHeight = (int)height;
						break;
				}

				// The device caps are checked after the mode logic, so they can cut even a
				// power-of-two result or a literal size.
				if (sizeWidth > device.Caps.MaxTextureWidth)
				{
					sizeWidth = device.Caps.MaxTextureWidth;
				}

				if (sizeHeight > device.Caps.MaxTextureHeight)
				{
					sizeHeight = device.Caps.MaxTextureHeight;
				}

				return new Size(sizeWidth, sizeHeight);
			}


			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				PS p = (PS)parameterSet;

				Texture tex = null;
				Surface rt = null;
				Surface ds = null;

				string name = "RenderTarget " + ((creator != null) ? creator.Name : "");

				try
				{

					// With multisampling off, t and q stay None and 0 and no separate render
					// target surface is made. The depth-stencil below is created with the same t
					// and q, so it always matches the target's sample settings.
					MultiSampleType t = MultiSampleType.None;
					int q = 0;
					if (p.Multisampling != VRenderTargetMultisampling.None)
					{
						DeviceSelector.GetMultisampleTypeAndQuality(device.CreateParams.AdapterOrdinal,
							device.CreateParams.Fullscreen && !device.CreateParams.VirtualFS,
							Format.A8R8G8B8, (int)p.Multisampling, 0,
							out t, out q);

						rt = device.Device.CreateRenderTarget(p.Width, p.Height, Format.A8R8G8B8, t, q, false);
					}

					// The texture itself is never multisampled. It is created in the default pool,
					// which is why DeviceLost and DeviceReset drop and regenerate it.
					tex = new Texture(device.Device, p.Width, p.Height, 1, Usage.RenderTarget, Format.A8R8G8B8, Pool.Default);

					if (p.DepthStencil)
					{
						PresentParameters presParams = device.CreateParams.PresentParams;
						ds = device.Device.CreateDepthStencilSurface(p.Width, p.Height, presParams.AutoDepthStencilFormat, t, q, true);
					}

				}
				catch (Exception ex)
				{
					// A failure is only logged. Whatever was created before the exception is kept,
					// and the rest stays null.
					Zalrafen.Kernel.VLog.Error("RenderTarget", "Failed to create render target.", ex);
				}

				// An existing resource object is refilled in place so holders of the reference see
				// the new surfaces; otherwise a new one is made.
				if (reuse != null && reuse is VResTextureDepthStencil)
				{
					VResTextureDepthStencil ts = (VResTextureDepthStencil)reuse;

					ts.Set(tex, ds, rt, name);
					return ts;
				}

				return new VResTextureDepthStencil(manager, device, tex, ds, rt, name);

			}
		};

		private partial class ABS : AbsNode, IAbsViewport
		{
			RenderTarget rendertarget;

			Viewport viewport = new Viewport();

			/// <summary>
			/// An inactive node defers to the parent viewport. An active one sets its own viewport
			/// and clears color to 0, depth to 1.0 and stencil to 0 only on its first apply after
			/// Setup.
			/// </summary>
			public void ApplyViewport(VDevice device)
			{
				if (Inactive)
				{
					Viewport.ApplyViewport(device);
					return;
				}
				device.Device.Viewport = viewport;
				if (!VP_Cleared)
				{
					device.Device.Clear(ClearFlags.Target | ClearFlags.ZBuffer | ClearFlags.Stencil, 0, 1.0F, 0);
					VP_Cleared = true;
				}
			}

			public Viewport GetViewport(VDevice device)
			{
				return viewport;
			}

			public Viewport ViewportD3D
			{
				get
				{
					return viewport;
				}
			}

			bool IAbsViewport.IsRenderTargetRoot
			{
				get { return true; }
			}

			bool VP_Cleared;

			/// <summary>
			/// While inactive, the cleared flag is read and written on the parent viewport, so an
			/// inactive node shares the parent's clear state.
			/// </summary>
			bool IAbsViewport.Cleared
			{
				get
				{
					if (this.Inactive)
					{
						return Viewport.Cleared;
					}
					else 
					{
						return VP_Cleared;
					}
				}
				set
				{
					if (this.Inactive)
					{
						Viewport.Cleared  = value;
					}
					else
					{
						VP_Cleared = value;
					}
				}
			}

			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
				if (manualBlocked)
					return;

				// The viewport is rebuilt only when the Viewport or Device group is invalid. When
				// active it covers the whole target surface from its own description, and when
				// inactive it copies the parent's.
				if ((InvalidGroups & (AbsGroup.Viewport | AbsGroup.Device)) != 0)
				{
					if (this.Inactive)
					{
						viewport = Viewport.ViewportD3D;
						base.InvalidateViewport();
					}
					else
					{
						if (rendertarget.rt != null && !rendertarget.rt.Disposed)
						{
							viewport.X = 0;
							viewport.Y = 0;
							viewport.Width = rendertarget.rt.Description.Width;
							viewport.Height = rendertarget.rt.Description.Height;

							base.InvalidateViewport();
						}
					}
				}
			}

			/// <summary>
			/// Returns false, leaving rendering on the current target, when there is no live
			/// surface.
			/// </summary>
			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				if (rendertarget.rt != null && !rendertarget.rt.Disposed)
				{
					((VResTextureDepthStencil)rendertarget._Texture.Value).NeedCopy = true;

					if (rendertarget.withDS)
						device.VRS.RenderTarget.Setup(rendertarget.rt, rendertarget.ds);
					else
						device.VRS.RenderTarget.Setup(rendertarget.rt);
				
					device.VRS.RenderTarget.Apply();


					// The nested flag and result viewport are saved here so Restore can put them
					// back; the VRS setups are likewise undone in Restore.
					saveNestedViewport = device.IsViewportNested;
					saveResultViewport = device.ResultViewport;
					device.IsViewportNested = true;
					device.ResultViewport = viewport;

					// Resetting this makes the next ApplyViewport clear the target once per pass.
					VP_Cleared = false;

					device.VRS.Viewport.Setup(this);
					return true;
				}
				return false;
			}

			bool saveNestedViewport;
			Viewport saveResultViewport;


			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				if (rendertarget.rt != null && !rendertarget.rt.Disposed)
				{
					// In debug mode the flag is set first so applying the viewport does not clear
					// the target before the bounding boxes are drawn into it.
					if ((renderer.RenderFlags & VRendererFlags.DebugInfo) != 0)
					{
						VP_Cleared = true;
						device.VRS.Viewport.Apply();
						device.RenderAbsBoundingBoxes(renderer, this);
					}

					// The target is restored before the viewport, the reverse of the order Setup
					// used.
					device.VRS.RenderTarget.Restore();
					device.VRS.RenderTarget.Apply();
					device.VRS.Viewport.Restore();

					device.ResultViewport = saveResultViewport;
					device.IsViewportNested = saveNestedViewport;

				}
			}

		};




		#endregion
	}
}
