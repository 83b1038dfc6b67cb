/*
 * Holds the content of a solid layer: a switchable texture-stage source group (_Texture) and an
 * orientation stored as an integer. Lifecycle calls (activation, device events, pipe index
 * changes, layout notifications, icons) are passed on to whichever source is current, and only
 * when that source implements the matching interface. ApplyPreset turns a ContentTypes value into
 * a source type plus preset. ValidateComponent2 copies Orientation into the public orientation
 * field for groups A or B, invalidates the parent SolidLayer's viewport, and keeps a HandleChanged
 * subscription on the current VTexture. Serialization writes version 2, with the texture group
 * before the orientation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using IGlobalComponent = Zalrafen.Kernel.CModel.IGlobalComponent;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Properties;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.Layers
{
	[MetaData]
	public class SolidLayerRoot : VLinkable, IVContainerRoot, IVComponent, IValidateable, IDisposableEx, IDisposable, IDynamicEdit, IDynamicIcon, IPipeIndexDependant, IGlobalComponent, IUriLoader
	{
		/// <summary>
		/// Each value has a case in ApplyPreset. TextureLoader maps to PgTextureProperty with a
		/// node preset, while Image maps to PgTextureLoader.
		/// </summary>
		public enum ContentTypes
		{
			Color,
			Gradient,
			Image,
			SvgFile,
			SvgText,
			TextureLoader,
			MovieClip,
			MovieFrame,
			MovieStream,
			LiveVideo,
			TextureProperty,
			GradientTexture,
			SpoutTexture,
			NDITexture
		}

		/// <summary>
		/// The numbering starts at 1 and its order matters: SolidLayer.DoLayout treats values 5 to
		/// 8 as the ones that swap width and height, so reordering members changes layout.
		/// </summary>
		public enum OrientationEnum
		{
			[GroupFlags(15, true, DisplayName = "Normal")]
			Normal = 1,
			[GroupFlags(15, true, DisplayName = "Flip Vertical")]
			FlipVertical,
			[GroupFlags(15, true, DisplayName = "Rotate 180")]
			Rotate180,
			[GroupFlags(15, true, DisplayName = "Flip Horizontal")]
			FlipHorizontal,
			[GroupFlags(15, true, DisplayName = "Mirror Downward Diagonal")]
			MirrorDownwardDiagonal,
			[GroupFlags(15, true, DisplayName = "Rotate Clockwise")]
			RotateCW,
			[GroupFlags(15, true, DisplayName = "Mirror Upward Diagonal")]
			MirrorUpwardDiagonal,
			[GroupFlags(15, true, DisplayName = "Rotate Counter-Clockwise")]
			RotateCCW
		}

		/// <summary>
		/// The VTexture this root is subscribed to through HandleChanged. It is changed only in
		/// ValidateComponent2 and cleared in Dispose.
		/// </summary>
		private VTexture CurTexture;

		/// <summary>
		/// The current content source. Deserialize replaces this group with the stored one, so
		/// handlers attached in the constructor do not carry over.
		/// </summary>
		protected VGroupProperty<PgTextureStageSource> _Texture;

		/// <summary>
		/// Stores OrientationEnum as an int; the default of 1 is Normal.
		/// </summary>
		protected VInt32 _Orientation;

		/// <summary>
		/// Cached copy of Orientation, refreshed during validation of groups A or B; DoLayout reads
		/// this field, not the property.
		/// </summary>
		public OrientationEnum orientation;

		[Browsable(false)]
		public override bool Inactive
		{
			set
			{
				// Assignments are forced to false, so this root is never inactive or blocked.
				base.Inactive = false;
			}
		}

		[Browsable(false)]
		public override bool Blocked
		{
			get
			{
				return false;
			}
			set
			{
				base.Blocked = false;
			}
		}

		/// <summary>
		/// Mirrors the parent's name and returns null without a parent; assignments are discarded,
		/// matching CanChangeName.
		/// </summary>
		public override string Name
		{
			get
			{
				if (base.Parent == null)
				{
					return null;
				}
				return base.Parent.Name;
			}
			set
			{
			}
		}

		public override bool CanChangeName => false;

		bool IVContainerRoot.CanSelect => true;

		/// <summary>
		/// The option list holds the six source types that ApplyPreset can select.
		/// </summary>
		[VBindable(VBindableSupport.None)]
		[PropertyGroupOption(typeof(PgConstantColor), typeof(PgTextureLoader), typeof(PgTextureProperty), typeof(PgGradient1D), typeof(PgSvgFileLoader), typeof(PgSvgTextLoader))]
		public PgTextureStageSource Texture
		{
			get
			{
				return _Texture.Value;
			}
			set
			{
				_Texture.SetValue(value);
			}
		}

		/// <summary>
		/// The stored int is cast without a range check, so an out-of-range value reaches layout,
		/// where SolidLayer clamps it.
		/// </summary>
		[Sort(11, 1)]
		[DefaultValue(OrientationEnum.Normal)]
		[VCategory("Layer")]
		public OrientationEnum Orientation
		{
			get
			{
				return (OrientationEnum)_Orientation.Value;
			}
			set
			{
				_Orientation.SetValue((int)value);
			}
		}

		/// <summary>
		/// ValidateComponent2 reacts to A and B explicitly; both _Texture and the constructor's
		/// _Orientation live in group A.
		/// </summary>
		protected override BGroup InputGroups => BGroup.A | BGroup.B | BGroup.PG;

		ILinkList IVContainerRoot.Out => null;

		/// <summary>
		/// A new one-element array is built on each access, with this root as the only entry.
		/// </summary>
		IVComponent[] IVContainerRoot.ForcedTreeSelection => new IVComponent[1]
		{
			this
		};

		/// <summary>
		/// Fixed text shown for this root.
		/// </summary>
		public string ToolTip => "*** Background Root ***";

		public IMember DefaultEditMember => Texture.DefaultEditMember;

		internal SolidLayerRoot(VSite site)
			: base(site, "")
		{
			_Texture = new VGroupProperty<PgTextureStageSource>(this, BGroup.A)
			{
				Favored = true
			};
			// The handler is added here for new instances; deserialized instances add it again in
			// OnDeserialization because the group is replaced by the stored one.
			_Texture.PresetChanged += OnContentPresetChanged;
			_Orientation = new VInt32(BGroup.A, this, 1)
			{
				Favored = true
			};
			// New layers start with a constant colour as content.
			_Texture.SelectPreset(typeof(PgConstantColor), null, MigrationData.None);
			// Hidden because the Inactive setter forces false, so the property could not be
			// changed anyway.
			_Inactive.Hidden = true;
		}

		/// <summary>
		/// Called by the SolidLayer constructor. For version 1 streams, Deserialize does the same
		/// exposure in a late callback.
		/// </summary>
		internal void ExposeToSolidLayer()
		{
			_Orientation.Expose(null, "Layer");
		}

		protected override void Dispose(bool disposing)
		{
			// Unsubscribe so the texture holds no reference back to this disposed root.
			if (CurTexture != null)
			{
				CurTexture.HandleChanged -= OnTextureChanged;
				CurTexture = null;
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Called by SolidLayer.NotifyLayout before its base; a null Texture does nothing.
		/// </summary>
		internal void NotifyLayout(LayoutEngine layout)
		{
			Texture?.NotifyLayout(layout);
		}

		public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			// Falls back to the SolidLayer class icon when there is no Texture or the source
			// returns no image.
			return Texture?.GetImage(classIconProvider, renderer) ?? classIconProvider.GetClassIcon(typeof(SolidLayer));
		}

		void IPipeIndexDependant.PipeIndexChanged(int? newPipeIndex)
		{
			if (Texture is IPipeIndexDependant pipeIndexDependant)
			{
				pipeIndexDependant.PipeIndexChanged(newPipeIndex);
			}
		}

		/// <summary>
		/// This and the following lifecycle methods do nothing when the current source does not
		/// implement IGlobalComponent.
		/// </summary>
		public void Activate(VRenderer renderer, int delay)
		{
			if (Texture is IGlobalComponent globalComponent)
			{
				globalComponent.Activate(renderer, delay);
			}
		}

		public void Deactivate()
		{
			if (Texture is IGlobalComponent globalComponent)
			{
				globalComponent.Deactivate();
			}
		}

		public void DeviceReset(VRenderer renderer)
		{
			if (Texture is IGlobalComponent globalComponent)
			{
				globalComponent.DeviceReset(renderer);
			}
		}

		public void DeviceCreated(VRenderer renderer)
		{
			if (Texture is IGlobalComponent globalComponent)
			{
				globalComponent.DeviceCreated(renderer);
			}
		}

		public void SceneHierarchyModified()
		{
			if (Texture is IGlobalComponent globalComponent)
			{
				globalComponent.SceneHierarchyModified();
			}
		}

		/// <summary>
		/// Selects the source for a content type and exposes it on the layer. For example, Image
		/// selects PgTextureLoader with its checker preset, and MovieClip selects PgTextureProperty
		/// with PRESET_MOVIE_CLIP.
		/// </summary>
		internal PgTextureStageSource ApplyPreset(ContentTypes preset)
		{
			PgTextureStageSource source = null;
			switch (preset)
			{
				case ContentTypes.Color:
					source = _Texture.SelectPreset<PgConstantColor>(null);
					break;
				case ContentTypes.Gradient:
					source = _Texture.SelectPreset<PgGradient1D>(null);
					break;
				case ContentTypes.Image:
					source = _Texture.SelectPreset<PgTextureLoader>(PgTextureLoader.PRESET_Checker);
					break;
				case ContentTypes.SvgFile:
					source = _Texture.SelectPreset<PgSvgFileLoader>(null);
					break;
				case ContentTypes.SvgText:
					source = _Texture.SelectPreset<PgSvgTextLoader>(null);
					break;
				case ContentTypes.LiveVideo:
					source = _Texture.SelectPreset<PgTextureProperty>(PgTextureProperty.PRESET_MOVIE_LIVEVIDEO);
					break;
				case ContentTypes.MovieClip:
					source = _Texture.SelectPreset<PgTextureProperty>(PgTextureProperty.PRESET_MOVIE_CLIP);
					break;
				case ContentTypes.SpoutTexture:
					source = _Texture.SelectPreset<PgTextureProperty>(PgTextureProperty.PRESET_SPOUT_TEXTURE);
					break;
				case ContentTypes.NDITexture:
					source = _Texture.SelectPreset<PgTextureProperty>(PgTextureProperty.PRESET_NDI_TEXTURE);
					break;
				case ContentTypes.MovieFrame:
					source = _Texture.SelectPreset<PgTextureProperty>(PgTextureProperty.PRESET_MOVIE_FRAME);
					break;
				case ContentTypes.MovieStream:
					source = _Texture.SelectPreset<PgTextureProperty>(PgTextureProperty.PRESET_MOVIE_STREAM);
					break;
				case ContentTypes.TextureLoader:
					source = _Texture.SelectPreset<PgTextureProperty>(PgTextureProperty.PRESET_TEXTURE_LOADER_NODE);
					break;
				case ContentTypes.GradientTexture:
					source = _Texture.SelectPreset<PgTextureProperty>(PgTextureProperty.PRESET_GRADIENT_TEXTURE_NODE);
					break;
				case ContentTypes.TextureProperty:
					source = _Texture.SelectPreset<PgTextureProperty>(null);
					break;
			}
			// Unknown preset values fall through with null, so nothing is exposed and null is
			// returned.
			source?.ExposeToSolidLayer();
			return source;
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The texture is written before the orientation, and Deserialize reads them in the
			// same order.
			serializer.WriteVersion(2);
			serializer.Write(_Texture);
			serializer.Write(_Orientation);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// Version 1 streams have no orientation; a default of 1 (Normal) is created and
			// exposed after all other callbacks so the parent layer is fully restored first.
			int version = deserializer.ReadVersion(2);
			_Texture = (VGroupProperty<PgTextureStageSource>)deserializer.ReadObject();
			if (version >= 2)
			{
				_Orientation = (VInt32)deserializer.ReadObject();
			}
			else
			{
				// Built in group B, unlike the constructor which uses group A; validation
				// refreshes the cached orientation for either group.
				_Orientation = new VInt32(BGroup.B, this, 1)
				{
					Favored = true
				};
				deserializer.AddDeserializationCallback(DeserializationCallbackRank.AfterOtherCallbacks, delegate
				{
					_Orientation.Expose(null, "Layer");
				}, null);
			}
			_Inactive.Hidden = true;
		}

		/// <summary>
		/// Re-attaches the preset handler to the group read from the stream, since the
		/// constructor's handler was on the replaced group.
		/// </summary>
		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);
			_Texture.PresetChanged += OnContentPresetChanged;
		}

		/// <summary>
		/// A change of content type invalidates the parent layer's viewport so it is laid out and
		/// drawn again.
		/// </summary>
		private void OnContentPresetChanged(object sender, VGroupProperty<PgTextureStageSource>.PresetChangedEventArgs e)
		{
			SolidLayer solidLayer = Parent as SolidLayer;
			// Invalidation is skipped when the parent is not a SolidLayer or has no abstract nodes
			// yet.
			if (solidLayer != null && solidLayer.AbsNodeCount > 0)
			{
				solidLayer.AbsNodes.Invalidate(AbsGroup.Viewport);
			}
		}

		/// <summary>
		/// Raised by CurTexture's HandleChanged, for example when a texture source gets a new
		/// handle, and invalidates the viewport the same way.
		/// </summary>
		private void OnTextureChanged(object sender, EventArgs e)
		{
			SolidLayer solidLayer = Parent as SolidLayer;
			if (solidLayer != null && solidLayer.AbsNodeCount > 0)
			{
				solidLayer.AbsNodes.Invalidate(AbsGroup.Viewport);
			}
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Groups A and B get identical handling, because orientation may sit in either group
			// depending on how the root was created.
			if (groups.HasFlag(BGroup.A))
			{
				SolidLayer solidLayer = Parent as SolidLayer;
				if (solidLayer != null && solidLayer.AbsNodeCount > 0)
				{
					solidLayer.AbsNodes.Invalidate(AbsGroup.Viewport);
				}
				// Refreshes the cached field that SolidLayer.DoLayout reads.
				orientation = Orientation;
			}
			if (groups.HasFlag(BGroup.B))
			{
				SolidLayer solidLayer = Parent as SolidLayer;
				if (solidLayer != null && solidLayer.AbsNodeCount > 0)
				{
					solidLayer.AbsNodes.Invalidate(AbsGroup.Viewport);
				}
				orientation = Orientation;
			}
			// Only PgTextureSource content gives a texture; switching content moves the
			// HandleChanged subscription from the old texture to the new one so handle changes
			// keep invalidating the viewport.
			VTexture vTexture = (Texture as PgTextureSource)?.GetTexture();
			// The comparison is by reference. A null texture only removes the old subscription and
			// leaves CurTexture null.
			if (vTexture != CurTexture)
			{
				if (CurTexture != null)
				{
					CurTexture.HandleChanged -= OnTextureChanged;
				}
				if (vTexture != null)
				{
					vTexture.HandleChanged += OnTextureChanged;
				}
				CurTexture = vTexture;
			}
			return base.ValidateComponent2(renderer, device, groups);
		}

		/// <summary>
		/// Collects resource URIs from all property groups, including the current source; the
		/// result is empty when none refer to a resource.
		/// </summary>
		public Uri[] GetURIs(UriManager uriManager, object context)
		{
			List<Uri> list = new List<Uri>();
			GetResourceURIsFromPropertyGroups(uriManager, context, list);
			return list.ToArray();
		}

		public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
		{
			if (!test)
				ReplaceURIsInPropertyGroups(oldUri, newUri);
			// Always reports success; the property groups are updated only when test is false.
			return true;
		}
	}
}
