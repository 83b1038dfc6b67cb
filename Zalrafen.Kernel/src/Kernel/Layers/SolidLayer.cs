/*
 * Wraps a root node's texture or colour content as a 2D layer and hands that content to the IPP
 * pipeline as a colour, a texture handle, a texture and a mapping. The nested alias classes each
 * create a layer preloaded with one content type. During layout the layer takes the content's
 * size, swaps width and height for some orientations, and passes the result to the selected
 * mapping group. The mapping is serialized after the base state under its own version marker, so
 * reads must follow the same order.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Properties;

namespace Zalrafen.Kernel.Layers
{
	[MetaData]
	[CustomVerbs("Zalrafen.Designer.Wizards.LayerCV, Zalrafen.Designer", typeof(ICustomVerbs))]
	public class SolidLayer : BaseLayerContainer<SolidLayerRoot>, IIPPColorProvider, IIPPTextureProvider
	{
		/// <summary>
		/// Base for the preset aliases: once the alias creates a layer instance, it applies the
		/// stored content type to that layer's root.
		/// </summary>
		[MetaData]
		private class Alias : VComponentAlias<SolidLayer>
		{
			private SolidLayerRoot.ContentTypes preset;

			protected Alias(SolidLayerRoot.ContentTypes preset)
			{
				this.preset = preset;
			}

			protected override void OnInstanceCreated(SolidLayer c)
			{
				c.root.ApplyPreset(preset);
			}
		}

		[MetaData]
		private class AliasColor : Alias
		{
			public AliasColor()
				: base(SolidLayerRoot.ContentTypes.Color)
			{
			}
		}

		[MetaData]
		private class AliasGradient : Alias
		{
			public AliasGradient()
				: base(SolidLayerRoot.ContentTypes.Gradient)
			{
			}
		}

		[MetaData]
		private class AliasImage : Alias
		{
			public AliasImage()
				: base(SolidLayerRoot.ContentTypes.Image)
			{
			}
		}

		[MetaData]
		private class AliasSvg : Alias
		{
			public AliasSvg()
				: base(SolidLayerRoot.ContentTypes.SvgFile)
			{
			}
		}

		[MetaData]
		private class AliasTextureLoader : Alias
		{
			public AliasTextureLoader()
				: base(SolidLayerRoot.ContentTypes.TextureLoader)
			{
			}
		}

		[MetaData]
		private class AliasMovieClip : Alias
		{
			public AliasMovieClip()
				: base(SolidLayerRoot.ContentTypes.MovieClip)
			{
			}
		}

		[MetaData]
		private class AliasMovieFrame : Alias
		{
			public AliasMovieFrame()
				: base(SolidLayerRoot.ContentTypes.MovieFrame)
			{
			}
		}

		[MetaData]
		private class AliasMovieStream : Alias
		{
			public AliasMovieStream()
				: base(SolidLayerRoot.ContentTypes.MovieStream)
			{
			}
		}

		[MetaData]
		private class AliasLiveVideo : Alias
		{
			public AliasLiveVideo()
				: base(SolidLayerRoot.ContentTypes.LiveVideo)
			{
			}
		}

		[MetaData]
		private class AliasSpoutTexture : Alias
		{
			public AliasSpoutTexture()
				: base(SolidLayerRoot.ContentTypes.SpoutTexture)
			{
			}
		}

		[MetaData]
		private class AliasNDITexture : Alias
		{
			public AliasNDITexture()
				: base(SolidLayerRoot.ContentTypes.NDITexture)
			{
			}
		}

		private static string _Description = SR.Layer_Description_2D_Layer;

		/// <summary>
		/// Group property that holds whichever mapping variant is selected; Mapping reads and
		/// writes through it.
		/// </summary>
		protected VGroupProperty<PgSolidMappingBase> _Mapping;

		[VBindable(VBindableSupport.None)]
		[PropertyGroupOption(typeof(PgSolidMappingStretch), typeof(PgSolidMappingFit), typeof(PgSolidMappingCrop), typeof(PgSolidMappingExtended), null, typeof(PgSolidMappingTiles), typeof(PgSolidMappingPolar), typeof(PgSolidMappingKaleidoscope))]
		[Sort(15, 0)]
		public PgSolidMappingBase Mapping
		{
			get
			{
				return _Mapping.Value;
			}
			set
			{
				_Mapping.SetValue(value);
			}
		}

		public override bool ShowHE => false;

		public override bool CanNavigateToContent => true;

		/// <summary>
		/// Returns an empty string, not the bare description, when there is no root or the root has
		/// no texture.
		/// </summary>
		public override string Description
		{
			get
			{
				if (root != null && root.Texture != null)
				{
					return _Description + " ← " + root.Texture.DisplayName;
				}
				return string.Empty;
			}
		}

		/// <summary>
		/// Starts with the stretch mapping selected and collapsed, then refreshes properties before
		/// the root exposes itself to this layer.
		/// </summary>
		public SolidLayer(VSite site, string name)
			: base(site, name)
		{
			_Mapping = new VGroupProperty<PgSolidMappingBase>(this, BGroup.A)
			{
				Favored = true
			};
			_Mapping.SelectPreset<PgSolidMappingStretch>(null);
			Mapping.Collapsed = true;
			__RefreshProperties();
			root.ExposeToSolidLayer();
			PropertyDescriptor[] array = Properties.Cast<PropertyDescriptor>().ToArray();
		}

		public PgTextureStageSource ApplyPreset(SolidLayerRoot.ContentTypes preset)
		{
			return root.ApplyPreset(preset);
		}

		/// <summary>
		/// Writes the base state, then version 1, then the mapping group; Deserialize must read in
		/// this same order.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Mapping);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			// Replaces the constructor's mapping group with the stored one.
			_Mapping = (VGroupProperty<PgSolidMappingBase>)deserializer.ReadObject();
		}

		/// <summary>
		/// Returns TextureHandle.Null if the root is missing, its texture is not a PgTextureSource,
		/// or that source reports an empty texture.
		/// </summary>
		public TextureHandle GetTextureHandleForIPP()
		{
			if (root != null)
			{
				PgTextureSource pgTextureSource = root.Texture as PgTextureSource;
				if (pgTextureSource != null && !pgTextureSource.GetTextureEmpty())
				{
					return pgTextureSource.GetTextureHandle();
				}
			}
			return TextureHandle.Null;
		}

		/// <summary>
		/// Without a texture source, reports a zero size, marks the layout as an image and returns
		/// false, so DoLayout skips the mapping's size-based layout.
		/// </summary>
		private bool GetContentAspect(LayoutEngine layout, out float w, out float h)
		{
			PgTextureSource pgTextureSource = root?.Texture as PgTextureSource;
			if (pgTextureSource != null)
			{
				return pgTextureSource.GetContentAspect(layout, out w, out h);
			}
			w = 0f;
			h = 0f;
			layout.layoutIsImage = true;
			return false;
		}

		/// <summary>
		/// Uses the same checks as GetTextureHandleForIPP but returns null instead of a null
		/// handle.
		/// </summary>
		public VTexture GetTextureForIPP()
		{
			if (root != null)
			{
				PgTextureSource pgTextureSource = root.Texture as PgTextureSource;
				if (pgTextureSource != null && !pgTextureSource.GetTextureEmpty())
				{
					return pgTextureSource.GetTexture();
				}
			}
			return null;
		}

		/// <summary>
		/// Adds no mapping to the builder when no mapping is selected or the selected one is
		/// disabled.
		/// </summary>
		public void CreateMappingForIPP(IppBuilder ippBuilder, LayoutEngine layout)
		{
			PgSolidMappingBase mapping = Mapping;
			if (mapping != null && mapping.IsEnabled)
			{
				mapping.CreateMappingIPP(ippBuilder, layout);
			}
		}

		/// <summary>
		/// Only a constant-colour texture yields a value; its channels are copied in red, green,
		/// blue, alpha order.
		/// </summary>
		public Vector4? GetColorForIPP()
		{
			if (root != null && root.Texture is PgConstantColor)
			{
				SlimDX.Color4 useColor = ((PgConstantColor)root.Texture).UseColor;
				return new Vector4(useColor.Red, useColor.Green, useColor.Blue, useColor.Alpha);
			}
			return null;
		}

		/// <summary>
		/// Order matters: the base layout runs first, then the mapping's dynamic update, then
		/// fitRect and the image flag are reset before the orientation is applied.
		/// </summary>
		public override void DoLayout(LayoutEngine layout)
		{
			base.DoLayout(layout);
			Mapping.MappingUpdateDynamic(layout);
			layout.fitRect = layout.displayRect;
			layout.layoutIsImage = true;
			// Normal is the fallback when there is no root node.
			layout.orientation = SolidLayerRoot.OrientationEnum.Normal;
			SolidLayerRoot rootNode = RootNode;
			if (rootNode != null)
			{
				layout.orientation = rootNode.orientation;
			}
			if (GetContentAspect(layout, out var w, out var h))
			{
				// Content sizes are rounded up, so 1920.2 by 1080 becomes 1921 by 1080.
				int width = (int)Math.Ceiling(w);
				int height = (int)Math.Ceiling(h);
				// The orientation is shifted down by one and clamped to 0..7; indices 4 to 7 have
				// bit 0x4 set and swap the sizes, so 1921 by 1080 at index 5 reaches the mapping
				// as 1080 by 1921.
				int orientationIndex = Misc.Clamp((int)(layout.orientation - 1), 0, 7);
				if ((orientationIndex & 0x4) != 0)
				{
					int temp = width;
					width = height;
					height = temp;
				}
				Mapping.DoLayout(layout, width, height);
			}
		}

		/// <summary>
		/// Notifies the root node before the base layout.
		/// </summary>
		public override void NotifyLayout(LayoutEngine layout)
		{
			RootNode.NotifyLayout(layout);
			base.NotifyLayout(layout);
		}
	}
}
