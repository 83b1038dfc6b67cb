/*
 * Renders an image as a textured rectangle whose size comes from the texture and whose anchor
 * comes from Options. When group A is invalid, ValidateComponent2 reads the image source and
 * options and fetches the texture and its handle. It then fills the texture and sampler states and
 * works out the rectangle's size and alignment, storing them in the RectanglePS parameters that
 * GetGeometryUnchecked passes to the resource manager. PreviousRenderMesh and AfterRenderMesh
 * bracket each mesh draw: they switch off lighting, disable culling and bind the texture, then
 * restore those settings. The URI loader methods hand URI lookup and replacement to the
 * property-group helpers.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes.Material;
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Drawing = System.Drawing;
using Zalrafen.Kernel;
using System.Collections.Generic;

namespace Zalrafen.Basics
{
	/// <summary>
	/// A simple 2D image
	/// </summary>
	[MetaData]
	public class ImageSimple : VMeshBase, IUriLoader
	{
		#region Enums
		/// <summary>
		/// The options for displaying the image
		/// </summary>
		[Flags]
		public enum ImageOptions
		{
			/// <summary>
			/// Image is anchored on the left border
			/// </summary>
			[GroupFlags(3, true, DisplayName = "Left aligned")]
			L = 0x01,

			/// <summary>
			/// Image is anchored on the center
			/// </summary>
			[GroupFlags(3, true, DisplayName = "Centered")]
			H = 0x03,

			/// <summary>
			/// Image is anchored on the right border
			/// </summary>
			[GroupFlags(3, true, DisplayName = "Right aligned")]
			R = 0x02,


			/// <summary>
			/// Image is anchored on the top border
			/// </summary>
			[GroupFlags(12, true, DisplayName = "Top aligned")] T = 0x08,
			
			/// <summary>
			/// Image is anchored on the vertical center
			/// </summary>
			[GroupFlags(12, true, DisplayName = "Centered")] V = 0x0C,

			/// <summary>
			/// Image is anchored on the bottom border
			/// </summary>
			[GroupFlags(12, true, DisplayName = "Bottom aligned")] B = 0x04,

			/// <summary>
			/// Image is normalized so that the bigger dimension has the size of 1
			/// </summary>
			[GroupFlags(16, false, DisplayName = "Normalized size")]
			Norm = 0x10,

			/// <summary>
			/// Lighting is disabled while rendering the image
			/// </summary>
			[GroupFlags(32, false, DisplayName = "Lighting disabled")]
			NoLight = 0x20,

			/// <summary>
			/// Image is rendered without backface culling
			/// </summary>
			[GroupFlags(64, false, DisplayName = "Two-Sided (no backface culling)")]
			TwoSided = 0x40,

		}
		#endregion
		#region Properties

		#region Image
		/// <summary>
		/// The source of the image
		/// </summary>
		[VCategory("Image")]
		[VBindable(VBindableSupport.None)]
		[Sort(10, 1)]
		[PropertyGroupOption(typeof(PgTextureLoader), typeof(PgTextureProperty), typeof(PgGradient1D), typeof(PgSvgFileLoaderWS), typeof(PgSvgTextLoaderWS))]
		public PgTextureSource Image
		{
			get
			{
				return _Image.Value;
			}
			set
			{
				_Image.SetValue(value);
			}
		}
		internal VGroupProperty<PgTextureSource> _Image;
		#endregion

		/// <summary>
		/// The flags are stored as an int and cast to and from ImageOptions by the Options
		/// property.
		/// </summary>
		protected VInt32 _Options;
		#region Options
		/// <summary>
		/// Options controlling nomalization and aligning of the image
		/// </summary>
		[VCategory("Image")]
		[Sort(20, 1)]
		[DefaultValue(ImageOptions.L | ImageOptions.R | ImageOptions.T | ImageOptions.B | ImageOptions.Norm | ImageOptions.NoLight)]
		public ImageOptions Options
		{
			get
			{
				return (ImageOptions)_Options.Value;
			}
			set
			{
				_Options.SetValue((int)value);
			}
		}
		#endregion
		#endregion
		/// <summary>
		/// Changes to the image source or the options invalidate group A, and group A is where the
		/// rectangle is rebuilt.
		/// </summary>
		protected override BGroup InputGroups { get { return BGroup.A | BGroup.PG; } }


		/// <param name="site">the site to use for the new instance</param>
		/// <param name="name">the name of the new instance</param>
		public ImageSimple(VSite site, string name) : base(site, name)
		{
			_Image    = new VGroupProperty<PgTextureSource>(this, BGroup.A) { Favored = true };
			// A new instance starts with a texture-loader preset as its image source.
			_Image.SelectPreset<PgTextureLoader>(null);

			// L|R equals H (0x03) and T|B equals V (0x0C), so the default is centered on both
			// axes, normalized in size, and drawn without lighting.
			_Options  = new VInt32(BGroup.A, this, (int)(ImageOptions.L | ImageOptions.R | ImageOptions.T | ImageOptions.B | ImageOptions.Norm | ImageOptions.NoLight));

			__RefreshProperties();
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);

			// Deserialize reads these two objects back in this same order.
			serializer.Write(_Image);
			serializer.Write(_Options);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);

			_Image   = (VGroupProperty<PgTextureSource>)deserializer.ReadObject();
			_Options = (VInt32)deserializer.ReadObject();
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
				opts = Options;	
				PgTextureSource src	= Image;
				// A missing or empty source clears the texture and sets the handle to Null. The
				// rectangle then stays 0 by 0 and the render hooks skip all state changes.
				if (src == null || src.GetTextureEmpty())
				{
					this.texture = null;
					this.textureHandle = TextureHandle.Null;
				}
				else
				{
					this.texture = src.GetTexture();
					this.textureHandle = src.GetTextureHandle();
				}

				float	sizeX = 0;
				float	sizeY = 0;
				VAlignmentX alignX = VAlignmentX.Center;
				VAlignmentY alignY = VAlignmentY.Center;
				
				// Without a valid texture, the size stays 0 by 0 with centered alignment, so a
				// degenerate rectangle is built.
				if (texture != null && textureHandle.IsValid)
				{
					// The texture supplies color and alpha with no UV transform. Clamped
					// addressing keeps the edges from wrapping, and filtering is anisotropic up to
					// 8 with linear mipmaps.
					textureState.t.Type            = TexType.Texture;
					textureState.t.ColorTarget     = TexTarget.Color;
					textureState.t.AlphaTarget     = TexTarget.Color | TexTarget.Alpha;
					textureState.t.UvSource        = TexUvSource.Nop;
					textureState.t.UvTransform     = TexUvTransform.None;
					textureState.t.Extra           = TexExtra.None;
					textureState.Opacity           = 1;
					textureState.t.ColorPrep       = TexPreparation.None;
					samplerState.AddressU          = TexAddress.Clamp;
					samplerState.AddressV          = TexAddress.Clamp;
					samplerState.AddressW          = TexAddress.Clamp;
					samplerState.BorderColor       = 0;
					samplerState.DMapOffset        = 0;
					samplerState.ElementIndex      = 0;
					samplerState.MagFilter         = VTextureFilterMag.Anisotropic;
					samplerState.MinFilter         = VTextureFilterMin.Anisotropic;
					samplerState.MipFilter         = VTextureFilterMip.Linear;
					samplerState.MaxAnisotropy     = 8;
					samplerState.MaxMipLevel       = 0;
					samplerState.MipMapLODBias     = 0;
					samplerState.Usage             = VStructUsage.Custom;

					CreateTexturePara info = texture.Info;
					// The sRGB flag and the color preparation are passed by reference, so this
					// call may override the values set just above based on the texture's creation
					// info.
					EngineApi.SetTextureGamma(ref info, ref samplerState.SrgbTexture, ref textureState.t.ColorPrep);
					
					sizeX = texture.SizeX;
					sizeY = texture.SizeY;
					// Non-positive dimensions reset both sizes to 0. Without Norm, the rectangle
					// uses the raw texture dimensions.
					if (sizeX > 0 && sizeY > 0)
					{
						// A 800x400 texture becomes 1 by 0.5, and a 300x600 texture becomes 0.5 by
						// 1. A square texture takes the else branch and becomes 1 by 1.
						if (opts.HasFlag(ImageOptions.Norm))
						  if (sizeX > sizeY)
						  {
						    sizeY /= sizeX;
						    sizeX = 1;
						  }
						  else
						  {
						    sizeX /= sizeY;
						    sizeY = 1;
						  }
					}
					else
					{
						sizeX = 0;
						sizeY = 0;
					}

					// Masking with H keeps bits 0x03: 0x01 gives left, 0x02 gives right, and both
					// bits or neither gives center.
					switch(opts & ImageOptions.H)
					{
						case ImageOptions.L: alignX = VAlignmentX.Left; break;
						case ImageOptions.R: alignX = VAlignmentX.Right; break;
						default: alignX = VAlignmentX.Center; break;
					}

					// Masking with V keeps bits 0x0C: 0x04 gives bottom, 0x08 gives top, and both
					// bits or neither gives center.
					switch(opts & ImageOptions.V)
					{
						case ImageOptions.B: alignY = VAlignmentY.Bottom; break;
						case ImageOptions.T: alignY = VAlignmentY.Top; break;
						default: alignY = VAlignmentY.Center; break;
					}
				}
				

				ps = new GeoGenerator.RectanglePS(sizeX, sizeY, alignX, alignY, 1, 1);

				// The rectangle parameters have just changed, so the stored bounding box is marked
				// as not computed.
				haveBB = false;
			}
			
			// The base class handles the remaining groups, including any geometry that depends on
			// the new parameters.
			return base.ValidateComponent2(renderer, device, groups);
		}

		GeoGenerator.RectanglePS ps;
		ImageOptions opts;
		V5TextureState textureState;
		VSamplerState samplerState;
		VTexture texture;
		TextureHandle textureHandle;

		protected override VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry)
		{
			base.GetGeometryUnchecked(renderer, device, oldGeometry);
			// The rectangle geometry is requested from the resource manager using the shared
			// RectangleRG generator and the ps parameters built during validation, with the
			// previous geometry passed along.
			return (VResGeometry)renderer.ResourceManager.GetResource(this, oldGeometry, GeoGenerator.RectangleRG.SINGLETON, ps, device);
		}

		protected override void PreviousRenderMesh(VDevice device, VRenderContext context)
		{
			// Only the handle is checked here, because validation always sets it together with the
			// texture.
			if (textureHandle.IsValid)
			{
				if (opts.HasFlag(ImageOptions.NoLight)) 
				  device.VRS.RenderOptions.SetupLight(false);

				if (opts.HasFlag(ImageOptions.TwoSided)) 
				  device.VRS.RenderOptions.Setup(CullMode.None);

				device.VRS.Texture.Setup(VTextureStage.Next, texture, this.textureState, this.samplerState);
			}
		}
		protected override void AfterRenderMesh(VDevice device, VRenderContext context)
		{
			if (textureHandle.IsValid)
			{		
				// The texture is restored first, then culling, then lighting: the reverse of the
				// setup order. This works only while opts is unchanged between the two hooks, so
				// that each Setup has exactly one matching Restore.
				device.VRS.Texture.Restore();
				
				if (opts.HasFlag(ImageOptions.TwoSided)) 
				  device.VRS.RenderOptions.Restore();

				if (opts.HasFlag(ImageOptions.NoLight)) 
				  device.VRS.RenderOptions.Restore();
			}
		}

		public override Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{	
			// This local shadows the ps field and holds the image source viewed as IDynamicEdit.
			// When the source is not IDynamicEdit or no texture is loaded, the base icon is used
			// instead.
			var ps = Image as IDynamicEdit;

			if (ps != null && textureHandle.IsValid)
				return ps.GetImage(classIconProvider, renderer);
			else
				return base.GetImage(classIconProvider, renderer);

		}

		#region IUriLoaderContract Member

		public Uri[] GetURIs(UriManager uriManager, object context)
		{
			List<Uri> list = new List<Uri>();
			// The URIs are collected from the property groups, such as the selected image source.
			GetResourceURIsFromPropertyGroups(uriManager, context, list);
			return list.ToArray();
		}

		public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
		{
			// In test mode nothing is replaced, and the method reports success whether or not it
			// is in test mode.
			if (!test)
				ReplaceURIsInPropertyGroups(oldUri, newUri);
			return true;
		}
		#endregion
	}
}
