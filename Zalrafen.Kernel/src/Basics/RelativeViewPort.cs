/*
 * Restricts rendering to a sub-rectangle of the parent viewport, with position and size given as
 * percentages, and clears that area's color, depth and stencil, optionally drawing a background
 * texture into it. ValidateComponent2 clamps the edited values and caches corners, clear values
 * and the texture for the nested render node ABS. ABS.Validate2 turns those percentages into pixel
 * viewports and writes the machine, cluster and background rectangles back as read-only outputs,
 * then invalidates group C so they are republished. At render time Setup swaps this viewport in,
 * ApplyViewport sets it and clears at most once per Setup, and Restore puts the saved device state
 * back.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.CModel;
using DisplayNameAttribute = Zalrafen.Kernel.CModel.DisplayNameAttribute;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Layers;
using MachineManager = Zalrafen.Kernel.Sys.MachineManager;

namespace Zalrafen.Basics
{
	/// <summary>
	/// Edited values live in V-typed fields tagged with a BGroup, so validation recomputes only the
	/// groups that changed; all per-frame rendering work happens in the ABS node that CreateAbsNode
	/// returns.
	/// </summary>
	[MetaData]
	public class RelativeViewPort : VSingleLinkable, IManagedCategories, IBBSumBlocker, IDynamicIcon, IDoNotOptimize
	{
		#region Fields
		/// <summary>
		/// _Relation and the four geometry fields are created in group A; a change to any of them
		/// makes ValidateComponent2 rebuild the x1..y2 corner cache.
		/// </summary>
		VInt32 _Relation;
		VSingle _X;
		VSingle _Y;
		VSingle _Width;
		VSingle _Height;
		/// <summary>
		/// The clear, depth, stencil, texture and alignment settings from here down to _Stencil are
		/// created in group B.
		/// </summary>
		VBoolean _ClearColor;
		VColor _Color;
		protected VSingle _AlphaValue;
		protected VResourceProperty _Texture;
		protected VInt32 _StretchMode;
		VInt32 _ScreenAligned;
		VBoolean _ClearZ;
		VSingle _ZValue;
		VBoolean _ClearStencil;
		VInt32 _Stencil;
		/// <summary>
		/// Cluster, machine and background fields are created in group a: ABS.Validate2 writes them
		/// and only read-only getters expose them. Group a is not part of InputGroups;
		/// ValidateComponent2 adds it only when group C is invalid.
		/// </summary>
		VInt32 _ClusterViewportX;
		VInt32 _ClusterViewportY;
		VInt32 _ClusterViewportWidth;
		VInt32 _ClusterViewportHeight;
		VSingle _ClusterViewportAspect;
		VInt32 _MachineViewportX;
		VInt32 _MachineViewportY;
		VInt32 _MachineViewportWidth;
		VInt32 _MachineViewportHeight;
		VSingle _MachineViewportAspect;
		VSingle _BackgroundX;
		VSingle _BackgroundY;
		VSingle _BackgroundWidth;
		VSingle _BackgroundHeight;
		#endregion

		#region Editor Display and Icon
		/// <summary>
		/// Category names in the order GetSortedCats hands them out for the property display.
		/// </summary>
		[Localizable(false)]
		static string[] SORTED = new string[] {
												  "Viewport",
												  "Relation",
												  "Size",
												  "Position",
												  "Background",
												  "Depth",
												  "Stencil",
												  "ZBuffer",
												  "State",
												  "ClusterViewport",
												  "MachineViewport"};
		/// <summary>
		/// Categories that GetDefaultCollapsed reports as collapsed by default.
		/// </summary>
		[Localizable(false)]
		static string[] COLLAPSED = new string[] {
													 "Relation",
													 "Depth"};

		bool IManagedCategories.CanSort
		{
			get
			{
				return true;
			}
		}

		string[] IManagedCategories.GetSortedCats()
		{
			return SORTED;
		}

		string[] IManagedCategories.GetDefaultCollapsed()
		{
			return COLLAPSED;
		}

		/// <summary>
		/// Answers IDoNotOptimize with Rendering as the reason this component must not be optimized
		/// away.
		/// </summary>
		public OptimzationBanReason GetReason()
		{
			return OptimzationBanReason.Rendering;
		}
		
		/// <summary>
		/// Uses the icon of the object bound to the Texture property when that object supplies a
		/// dynamic icon; otherwise falls back to the class icon for this type.
		/// </summary>
		public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			if (_Texture.Binding != null && _Texture.Binding.SourceC is IDynamicIcon)
				return ((IDynamicIcon)_Texture.Binding.SourceC).GetImage(classIconProvider, renderer);

			return classIconProvider.GetClassIcon(GetType());
		}
		#endregion

		#region Constructor
		/// <summary>
		/// Defaults describe a full-size relative viewport that clears to opaque black, depth 1.0
		/// and stencil 0, with a Fit background and Inherit alignment. All output fields start at
		/// zero until the first ABS.Validate2 fills them.
		/// </summary>
		public RelativeViewPort(VSite site, string name)
			: base(site, name)
		{
			this._X = new VSingle(BGroup.A, this, 0.0f);
			this._Y = new VSingle(BGroup.A, this, 0.0f);
			this._Width = new VSingle(BGroup.A, this, 100.0f);
			this._Height = new VSingle(BGroup.A, this, 100.0f);
			this._Relation = new VInt32(BGroup.A, this, (int)ViewPortRelation.Relative);
			this._ClearColor = new VBoolean(BGroup.B, this, true);
			this._Color = new VColor(BGroup.B, this, Color.Black);
			this._AlphaValue = new VSingle(BGroup.B, this, 100.0f);
			this._ClearZ = new VBoolean(BGroup.B, this, true);
			this._ZValue = new VSingle(BGroup.B, this, 1.0f);
			this._ClearStencil = new VBoolean(BGroup.B, this, true);
			this._Stencil = new VInt32(BGroup.B, this, 0);
			this._Texture = new VResourceProperty(BGroup.B, this, typeof(VResTexture));
			this._StretchMode = new VInt32(BGroup.B, this, (int)TextureStretchMode.Fit);
			this._ScreenAligned = new VInt32(BGroup.B, this, (int)YesNo.Inherit);

			this._ClusterViewportX = new VInt32(BGroup.a, this, 0);
			this._ClusterViewportY = new VInt32(BGroup.a, this, 0);
			this._ClusterViewportWidth = new VInt32(BGroup.a, this, 0);
			this._ClusterViewportHeight = new VInt32(BGroup.a, this, 0);
			this._ClusterViewportAspect = new VSingle(BGroup.a, this, 0.0f);

			this._MachineViewportX = new VInt32(BGroup.a, this, 0);
			this._MachineViewportY = new VInt32(BGroup.a, this, 0);
			this._MachineViewportWidth = new VInt32(BGroup.a, this, 0);
			this._MachineViewportHeight = new VInt32(BGroup.a, this, 0);
			this._MachineViewportAspect = new VSingle(BGroup.a, this, 0.0f);

			this._BackgroundX = new VSingle(BGroup.a, this, 0.0f);
			this._BackgroundY = new VSingle(BGroup.a, this, 0.0f);
			this._BackgroundWidth = new VSingle(BGroup.a, this, 0.0f);
			this._BackgroundHeight = new VSingle(BGroup.a, this, 0.0f);

			this._Color.Favored = true;

			this._X.Favored = true;
			this._Y.Favored = true;
			this._Width.Favored = true;
			this._Height.Favored = true;

			this._ClusterViewportX.Favored = true;
			this._ClusterViewportY.Favored = true;
			this._ClusterViewportWidth.Favored = true;
			this._ClusterViewportHeight.Favored = true;

			this._Texture.Favored = true;
			this._StretchMode.Favored = true;
		}
		#endregion

		/// <summary>
		/// Groups A, B and C trigger validation from input changes. Group a is absent because it
		/// holds outputs that the render node sets itself.
		/// </summary>
		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.A | BGroup.B | BGroup.C;
			}
		}

		#region Serialization
		/// <summary>
		/// Writes every field in a fixed order under format version 10. Deserialize must read the
		/// same order, which differs from the field declaration order (AlphaValue comes after
		/// Stencil). Any new field must be appended in both methods.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(10);

			serializer.Write(this._X);
			serializer.Write(this._Y);
			serializer.Write(this._Width);
			serializer.Write(this._Height);
			serializer.Write(this._Relation);
			serializer.Write(this._ClearColor);
			serializer.Write(this._Color);
			serializer.Write(this._ClearZ);
			serializer.Write(this._ZValue);
			serializer.Write(this._ClearStencil);
			serializer.Write(this._Stencil);
			serializer.Write(this._AlphaValue);
			serializer.Write(this._ClusterViewportX);
			serializer.Write(this._ClusterViewportY);
			serializer.Write(this._ClusterViewportWidth);
			serializer.Write(this._ClusterViewportHeight);
			serializer.Write(this._Texture);
			serializer.Write(this._StretchMode);
			serializer.Write(this._ClusterViewportAspect);
			serializer.Write(this._BackgroundX);
			serializer.Write(this._BackgroundY);
			serializer.Write(this._BackgroundWidth);
			serializer.Write(this._BackgroundHeight);
			serializer.Write(this._ScreenAligned);
			serializer.Write(this._MachineViewportX);
			serializer.Write(this._MachineViewportY);
			serializer.Write(this._MachineViewportWidth);
			serializer.Write(this._MachineViewportHeight);
			serializer.Write(this._MachineViewportAspect);
		}
		
		/// <summary>
		/// Replaces the instances built by the constructor with deserialized ones, cast in exactly
		/// the order Serialize wrote them; a mismatch would make a cast fail.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(10);

			this._X = (VSingle)deserializer.ReadObject();
			this._Y = (VSingle)deserializer.ReadObject();
			this._Width = (VSingle)deserializer.ReadObject();
			this._Height = (VSingle)deserializer.ReadObject();
			this._Relation = (VInt32)deserializer.ReadObject();
			this._ClearColor = (VBoolean)deserializer.ReadObject();
			this._Color = (VColor)deserializer.ReadObject();
			this._ClearZ = (VBoolean)deserializer.ReadObject();
			this._ZValue = (VSingle)deserializer.ReadObject();
			this._ClearStencil = (VBoolean)deserializer.ReadObject();
			this._Stencil = (VInt32)deserializer.ReadObject();
			this._AlphaValue = (VSingle)deserializer.ReadObject();
			this._ClusterViewportX = (VInt32)deserializer.ReadObject();
			this._ClusterViewportY = (VInt32)deserializer.ReadObject();
			this._ClusterViewportWidth = (VInt32)deserializer.ReadObject();
			this._ClusterViewportHeight = (VInt32)deserializer.ReadObject();
			this._Texture = (VResourceProperty)deserializer.ReadObject();
			this._StretchMode = (VInt32)deserializer.ReadObject();
			this._ClusterViewportAspect = (VSingle)deserializer.ReadObject();
			this._BackgroundX = (VSingle)deserializer.ReadObject();
			this._BackgroundY = (VSingle)deserializer.ReadObject();
			this._BackgroundWidth = (VSingle)deserializer.ReadObject();
			this._BackgroundHeight = (VSingle)deserializer.ReadObject();
			this._ScreenAligned = (VInt32)deserializer.ReadObject();
			this._MachineViewportX = (VInt32)deserializer.ReadObject();
			this._MachineViewportY = (VInt32)deserializer.ReadObject();
			this._MachineViewportWidth = (VInt32)deserializer.ReadObject();
			this._MachineViewportHeight = (VInt32)deserializer.ReadObject();
			this._MachineViewportAspect = (VSingle)deserializer.ReadObject();
		}
		#endregion

		#region Public Properties
		[VCategory("Relation")]
		[Browsable(false)]
		[DefaultValue(ViewPortRelation.Relative)]
		public ViewPortRelation Relation
		{
			// Any stored value other than Relative, including out-of-range integers, reads back as
			// Absolute.
			get
			{
				if (this._Relation.Value != (int)ViewPortRelation.Relative)
					return ViewPortRelation.Absolute;

				return ViewPortRelation.Relative;
			}
			set
			{
				this._Relation.SetValue((int)value);
			}
		}

		/// <summary>
		/// The MinMax range is only a hint here; ValidateComponent2 clamps the value to 0..100
		/// again before using it.
		/// </summary>
		[VCategory("Position")]
		[MinMax(0.0f, 100.0f)]
		[DefaultValue(0.0f)]
		[Percentage]
		[VBindable]
		public float X
		{
			get
			{
				return this._X.Value;
			}
			set
			{
				this._X.SetValue(value);
			}
		}

		[VCategory("Position")]
		[MinMax(0.0f, 100.0f)]
		[DefaultValue(0.0f)]
		[Percentage]
		[VBindable(VBindableSupport.Both)]
		public float Y
		{
			get
			{
				return _Y.Value;
			}
			set
			{
				this._Y.SetValue(value);
			}
		}

		[VCategory("Size")]
		[MinMax(0.0f, 100.0f)]
		[DefaultValue(100.0f)]
		[Percentage]
		[VBindable(VBindableSupport.Both)]
		[Sort(1)]
		public float Width
		{
			get
			{
				return _Width.Value;
			}
			set
			{
				this._Width.SetValue(value);
			}
		}

		[VCategory("Size")]
		[MinMax(0.0f, 100.0f)]
		[DefaultValue(100.0f)]
		[Percentage]
		[VBindable]
		[Sort(2)]
		public float Height
		{
			get
			{
				return this._Height.Value;
			}
			set
			{
				this._Height.SetValue(value);
			}
		}

		[VCategory("Background")]
		[DefaultValue(true)]
		[Sort(1)]
		public bool ClearColor
		{
			get
			{
				return this._ClearColor.Value;
			}
			set
			{
				this._ClearColor.SetValue(value);
			}
		}

		[VCategory("Background")]
		[WithAlpha(false)]
		[DefaultValue(typeof(Color), "Black")]
		[Sort(3)]
		public Color Color
		{
			get
			{
				return this._Color.Value;
			}
			set
			{
				this._Color.SetValue(value);
			}
		}

		/// <summary>
		/// Stored as a percentage. ValidateComponent2 scales it to a 0..255 alpha byte for the
		/// clear color.
		/// </summary>
		[VCategory("Background")]
		[DefaultValue(100.0f)]
		[Percentage]
		[MinMax(0.0f, 100.0f, 1.0f)]
		[Visual(VisualFlag.RepaintAll)]
		[Sort(2)]
		public float AlphaValue
		{
			get
			{
				return this._AlphaValue.Value;
			}
			set
			{
				this._AlphaValue.SetValue(value);
			}
		}

		/// <summary>
		/// Any resource that is not a VResTexture is treated as no texture when ValidateComponent2
		/// caches it.
		/// </summary>
		[VCategory("Background")]
		[VBindable(Substitutable = true)]
		[Sort(4)]
		public VResTexture Texture
		{
			get
			{
				return (VResTexture)this._Texture.Value;
			}
			set
			{
				this._Texture.SetValue(value);
			}
		}

		[VCategory("Background")]
		[VBindable]
		[DefaultValue(TextureStretchMode.Fit)]
		[Sort(5)]
		public TextureStretchMode StretchMode
		{
			get
			{
				return (TextureStretchMode)this._StretchMode.Value;
			}
			set
			{
				this._StretchMode.SetValue((int)value);
			}
		}
		/// <summary>
		/// Read by DummyABS.RenderSetupFlags when the background quad is drawn. Only Yes keeps
		/// render setup applied to that quad; No and Inherit both strip it.
		/// </summary>
		[VCategory("Background")]
		[DefaultValue(YesNo.Inherit)]
		[Sort(6)]
		public YesNo ScreenAligned
		{
			get
			{
				return (YesNo)this._ScreenAligned.Value;
			}
			set
			{
				this._ScreenAligned.SetValue((int)value);
			}
		}

		[VCategory("ZBuffer")]
		[DefaultValue(true)]
		public bool ClearZ
		{
			get
			{
				return this._ClearZ.Value;
			}
			set
			{
				this._ClearZ.SetValue(value);
			}
		}

		/// <summary>
		/// Clamped to 0..1 in ValidateComponent2 before being used as the depth clear value.
		/// </summary>
		[VCategory("ZBuffer")]
		[MinMax(0.0f, 1.0f, 0.01f)]
		[DefaultValue(1.0f)]
		[VBindable]
		public float ZValue
		{
			get
			{
				return this._ZValue.Value;
			}
			set
			{
				this._ZValue.SetValue(value);
			}
		}

		[VCategory("Stencil")]
		[DefaultValue(true)]
		public bool ClearStencil
		{
			get
			{
				return this._ClearStencil.Value;
			}
			set
			{
				this._ClearStencil.SetValue(value);
			}
		}

		/// <summary>
		/// Clamped to 0..255 in ValidateComponent2 before being passed as the stencil clear value.
		/// </summary>
		[VCategory("Stencil")]
		[MinMax(0, 255)]
		[DefaultValue(0)]
		[VBindable]
		public int Stencil
		{
			get
			{
				return this._Stencil.Value;
			}
			set
			{
				this._Stencil.SetValue(value);
			}
		}

		/// <summary>
		/// Read-only output that ABS.Validate2 sets from the cluster-space mapping of this
		/// viewport; it is bindable only as a source.
		/// </summary>
		[VCategory("ClusterViewport")]
		[VBindable(VBindableSupport.Source)]
		[Sort(1)]
		public int ClusterViewportX
		{
			get
			{
				return this._ClusterViewportX.Value;
			}
		}

		[VCategory("ClusterViewport")]
		[VBindable(VBindableSupport.Source)]
		[Sort(2)]
		public int ClusterViewportY
		{
			get
			{
				return this._ClusterViewportY.Value;
			}
		}

		[VCategory("ClusterViewport")]
		[VBindable(VBindableSupport.Source)]
		[Sort(3)]
		public int ClusterViewportWidth
		{
			get
			{
				return this._ClusterViewportWidth.Value;
			}
		}

		[VCategory("ClusterViewport")]
		[VBindable(VBindableSupport.Source)]
		[Sort(4)]
		public int ClusterViewportHeight
		{
			get
			{
				return this._ClusterViewportHeight.Value;
			}
		}

		[VCategory("ClusterViewport")]
		[VBindable(VBindableSupport.Source)]
		[Sort(5)]
		public float ClusterViewportAspect
		{
			get
			{
				return this._ClusterViewportAspect.Value;
			}
		}

		/// <summary>
		/// Machine outputs are pixel rectangles taken from the layout engine's viewportV4 after
		/// scaling it by this component's corners.
		/// </summary>
		[VCategory("MachineViewport")]
		[VBindable(VBindableSupport.Source)]
		[Sort(1)]
		public int MachineViewportX
		{
			get
			{
				return this._MachineViewportX.Value;
			}
		}

		[VCategory("MachineViewport")]
		[VBindable(VBindableSupport.Source)]
		[Sort(2)]
		public int MachineViewportY
		{
			get
			{
				return this._MachineViewportY.Value;
			}
		}

		[VCategory("MachineViewport")]
		[VBindable(VBindableSupport.Source)]
		[Sort(3)]
		public int MachineViewportWidth
		{
			get
			{
				return this._MachineViewportWidth.Value;
			}
		}

		[VCategory("MachineViewport")]
		[VBindable(VBindableSupport.Source)]
		[Sort(4)]
		public int MachineViewportHeight
		{
			get
			{
				return this._MachineViewportHeight.Value;
			}
		}

		[VCategory("MachineViewport")]
		[VBindable(VBindableSupport.Source)]
		[Sort(5)]
		public float MachineViewportAspect
		{
			get
			{
				return this._MachineViewportAspect.Value;
			}
		}

		/// <summary>
		/// Background outputs give the part of the viewport the background texture covers, in
		/// percent. They are derived from bgdW and bgdH, which PerformActualClear computes.
		/// </summary>
		[VCategory("Background")]
		[VBindable(VBindableSupport.Source)]
		[Percentage]
		[Sort(1)]
		public float BackgroundX
		{
			get
			{
				return this._BackgroundX.Value;
			}
		}

		[VCategory("Background")]
		[VBindable(VBindableSupport.Source)]
		[Percentage]
		[Sort(2)]
		public float BackgroundY
		{
			get
			{
				return this._BackgroundY.Value;
			}
		}

		[VCategory("Background")]
		[VBindable(VBindableSupport.Source)]
		[Percentage]
		[Sort(3)]
		public float BackgroundWidth
		{
			get
			{
				return this._BackgroundWidth.Value;
			}
		}

		[VCategory("Background")]
		[VBindable(VBindableSupport.Source)]
		[Percentage]
		[Sort(4)]
		public float BackgroundHeight
		{
			get
			{
				return this._BackgroundHeight.Value;
			}
		}
		#endregion

		#region Component
		/// <summary>
		/// Corner cache in percent, clamped to 0..100 by ValidateComponent2 and read by
		/// ABS.Validate2; x2 and y2 are far edges, not sizes.
		/// </summary>
		float x1, y1, x2, y2;
		float w, h;
		/// <summary>
		/// cf holds the clear flags; c is the packed ARGB clear color; z and s are the depth and
		/// stencil clear values. PerformActualClear uses all four.
		/// </summary>
		TargetFlag cf;
		int c;
		float z;
		int s;
		/// <summary>
		/// True when the clamped width or height truncates to zero. ABS exposes it as AutoBlocked.
		/// </summary>
		bool blocking; 

		/// <summary>
		/// Background resources and mode cached in group B so that PerformActualClear does not
		/// re-read properties each frame.
		/// </summary>
		VResMesh resRect;
		VResTexture resTexture;
		TextureStretchMode stretchMode;


		/// <summary>
		/// Recomputes caches for each invalid group and returns the groups with a added when C was
		/// set. It notifies the render nodes through absNodes so they re-run Validate2.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				x1 = _X.Value;
				// Each value is clamped separately. For example, X=-5 becomes 0 and Width=140
				// becomes 100.
				x1 = x1 < 0.0f ? 0.0f : (x1 > 100.0f ? 100.0f : x1);
				y1 = _Y.Value;
				y1 = y1 < 0.0f ? 0.0f : (y1 > 100.0f ? 100.0f : y1);
				w = _Width.Value;
				w = w < 0.0f ? 0.0f : (w > 100.0f ? 100.0f : w);
				h = _Height.Value;
				h = h < 0.0f ? 0.0f : (h > 100.0f ? 100.0f : h);

				// The far edge is capped, so X=80 with Width=40 gives x2=100, an effective width
				// of 20 percent rather than 40.
				x2 = x1 + w;
				y2 = y1 + h;
				if (x2 > 100.0f)
					x2 = 100.0f;
				if (y2 > 100.0f)
					y2 = 100.0f;


				// Every geometry change invalidates the node's viewport. Alpha is invalidated as
				// well only when the blocking state flips.
				AbsGroup ag = AbsGroup.Viewport;

				// The test truncates before comparing, so a width of 0.5 percent casts to 0 and
				// counts as blocking.
				bool newBlocking = ((int)w <= 0 || (int)h <= 0);
				if (newBlocking != this.blocking)
					ag |= AbsGroup.Alpha;
				this.blocking = newBlocking;

				if (absNodes != null)
					absNodes.Invalidate(ag);
			}

			if ((groups & BGroup.B) != 0)
			{
				// The flag set is rebuilt from zero each time, so a disabled clear drops its bit.
				// Its old cached value stays but is no longer used.
				cf = 0;
				if (_ClearColor.Value)
				{
					cf |= TargetFlag.Color;
					Color c = _Color.Value;
					// Maps percent to a byte: 100 gives 255 and 50 gives 127.5, which truncates to
					// 127. The RGB values of the chosen color are kept.
					int alpha = (int)(_AlphaValue.Value * 2.55f);
					if (alpha < 0)
						alpha = 0;
					else if (alpha > 255)
						alpha = 255;
					this.c = Color.FromArgb(alpha, c).ToArgb();
				}
				if (_ClearZ.Value)
				{
					cf |= TargetFlag.ZBuffer;
					z = _ZValue.Value;
					if (z < 0.0f)
						z = 0.0f;
					else if (z > 1.0f)
						z = 1.0f;
				}
				if (_ClearStencil.Value)
				{
					cf |= TargetFlag.Stencil;
					s = _Stencil.Value;
					if (s < 0)
						s = 0;
					else if (s > 255)
						s = 255;
				}

				if (absNodes != null)
					absNodes.Invalidate(AbsGroup.Viewport);

				// The `as` cast leaves resTexture null for a missing or non-texture resource, and
				// PerformActualClear then skips the background draw.
				resTexture = _Texture.Value as VResTexture;
				stretchMode = (TextureStretchMode)_StretchMode.Value;

				// Fetches or refreshes the 1x1 centered rectangle mesh that the background texture
				// is drawn on; the previous resRect is passed in so the manager can reuse it.
				resRect = (VResMesh)renderer.ResourceManager.GetResource(this, resRect, GeoGenerator.RectangleRG.SINGLETON, new GeoGenerator.RectanglePS(1, 1, VAlignmentX.Center, VAlignmentY.Center, 1, 1), device);
			}

			// Group C comes from the render node after it changes outputs. Adding a makes the
			// output properties revalidate.
			if ((groups & BGroup.C) != 0)
				groups |= (BGroup.a);

			return groups;
		}
		#endregion

		#region Abs
		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this);
		}

		/// <summary>
		/// Decides how PerformActualClear sizes the background texture relative to the cluster
		/// viewport.
		/// </summary>
		public enum TextureStretchMode : int
		{
			Crop,
			Fit,
			Stretch,
			NoResize,
		}

		public enum ViewPortRelation
		{
			[DisplayName("Relative to previous Viewport")]
			Relative = 0,
			[DisplayName("Absolute to Screen")]
			Absolute = 1,
		}

		/// <summary>
		/// Render node that computes the pixel viewport, applies and clears it, and forwards alpha
		/// and projection to its parent. Its gesture handling is empty.
		/// </summary>
		class ABS : AbsNode,
					IAbsViewport,
					IAbsAlpha,
					IAbsGesture,
					IAbsProjection,
					IAbsRenderSetup
		{
			class DummyABS : AbsNode,
							 IAbsProjection,
							 IAbsWorld,
							 IAbsView,
							 IAbsRenderSetup
			{
				RelativeViewPort relViewport;

				public DummyABS(RelativeViewPort relViewport)
					: base(null)
				{
					this.relViewport = relViewport;
				}

				#region Projection
				SlimDX.Matrix projectionMatrix;
				public SlimDX.Matrix ProjectionMatrix
				{
					set
					{
						this.projectionMatrix = value;
					}
				}
				/// <summary>
				/// Without a device the raw matrix is returned. With UseCache in allowedSetup, this
				/// node's own render-setup flags replace the ones passed in.
				/// </summary>
				SlimDX.Matrix IAbsProjection.GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Viewport? viewport)
				{
					if (device != null)
					{
						if (allowedSetup.HasFlag(RenderSetupManipulator.UseCache))
							return device.GetTransform(projectionMatrix, TransformState.PROJECTION, this.RenderSetupFlags(), viewport);
						else
							return device.GetTransform(projectionMatrix, TransformState.PROJECTION, allowedSetup, viewport);
					}
					else
						return projectionMatrix;
				}

				void IAbsProjection.ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup)
				{
					if (allowedSetup.HasFlag(RenderSetupManipulator.UseCache))
						device.SetTransformRef(TransformState.PROJECTION, this.RenderSetupFlags(), ref this.projectionMatrix);
					else
						device.SetTransformRef(TransformState.PROJECTION, allowedSetup, ref this.projectionMatrix);
				}
				#endregion

				#region World
				/// <summary>
				/// Starts as identity and is never changed here, so the quad stays at the origin in
				/// world space.
				/// </summary>
				SlimDX.Matrix worldMatrix = SlimDX.Matrix.Identity;
				public SlimDX.Matrix WorldMatrix
				{
					get
					{
						return this.worldMatrix;
					}
					set
					{
						this.worldMatrix = value;
					}
				}

				public GeoSystem GetGeoSystem
				{
					get { return this.World.GetGeoSystem; }
				}

				public void ApplyWorld(VDevice device)
				{
					device.SetTransformRef(TransformState.WORLD, RenderSetupManipulator.None, ref this.worldMatrix);
				}
				#endregion

				#region View
				SlimDX.Matrix viewMatrix;
				public SlimDX.Matrix ViewMatrix
				{
					get
					{
						return this.viewMatrix;
					}
					set
					{
						this.viewMatrix = value;
					}
				}

				/// <summary>
				/// Fixed zero vectors and an identity origin, because the background camera is
				/// fixed and defined only by the view matrix.
				/// </summary>
				public SlimDX.Vector3 ViewDirection
				{
					get
					{
						return new SlimDX.Vector3(0, 0, 0);
					}
				}

				public SlimDX.Vector3 ViewPosition
				{
					get
					{
						return new SlimDX.Vector3(0, 0, 0);
					}
				}

				SlimDX.Matrix IAbsView.ViewOrigin
				{
					get
					{
						return SlimDX.Matrix.Identity;
					}
				}

				public void ApplyView(VDevice device, RenderSetupManipulator allowedSetup)
				{
					if (allowedSetup.HasFlag(RenderSetupManipulator.UseCache))
						device.SetTransformRef(TransformState.VIEW, this.RenderSetupFlags(), ref this.viewMatrix);
					else
						device.SetTransformRef(TransformState.VIEW, allowedSetup, ref this.viewMatrix);
				}
				#endregion

				/// <summary>
				/// Ignores currentFlags. With ScreenAligned not Yes it returns WithoutAll, so the
				/// background quad is drawn without the machine render setup.
				/// </summary>
				public RenderSetupManipulator RenderSetupFlags(RenderSetupManipulator currentFlags = 0)
				{
					if (this.relViewport._ScreenAligned.Value != (int)YesNo.Yes)
						return RenderSetupManipulator.WithoutAll;
					else
						return RenderSetupManipulator.None;
				}
			}

			DummyABS dummyABS;

			RelativeViewPort relViewport;
			/// <summary>
			/// viewport is the pixel rectangle that gets applied. fullViewport and partViewport are
			/// set only on the non-V4, non-full-layer branch of Validate2.
			/// </summary>
			Viewport viewport, fullViewport, partViewport;
			/// <summary>
			/// Reset by Setup and set after the first clear, so the area is cleared once between a
			/// Setup and the next.
			/// </summary>
			bool VP_Cleared = false;

			static VTextureState TS;
			static VSamplerState SS;

			/// <summary>
			/// Device state saved by Setup and put back by Restore.
			/// </summary>
			bool saveNestedViewport;
			Viewport saveResultViewport;

			/// <summary>
			/// Last texture size, cluster viewport size and stretch mode used to build the
			/// background matrices. A change in any of them triggers a rebuild; bgdW and bgdH are
			/// the fractions of the viewport the texture covers.
			/// </summary>
			int _tw;
			int _th;
			int _vpW;
			int _vpH;
			float bgdW;
			float bgdH;
			TextureStretchMode _stretchMode;
			VTexture _texture;

			/// <summary>
			/// Shared state for the background texture stage, with clamped U and V addressing so
			/// the edges of the texture do not repeat.
			/// </summary>
			static ABS()
			{
				TS = VRSTexture.Default_TextureState_1st_Texture;
				TS.Usage = VStructUsage.Custom;
				TS.TransformFlags = SlimDxTextureTransform.Count2;
				SS = VRSTexture.Default_SamplerState;
				SS.AddressU = TexAddress.Clamp;
				SS.AddressV = TexAddress.Clamp;
				SS.Usage = VStructUsage.Custom;
			}

			/// <summary>
			/// Each node owns its layout engine, which is seeded from the parent's in Validate2 and
			/// exposed to child nodes through Layoutengine.
			/// </summary>
			LayoutEngine _layoutEngine = new LayoutEngine();

			public ABS(RelativeViewPort viewport)
				: base(viewport)
			{
				relViewport = viewport;

				dummyABS = new DummyABS(viewport);
			}

			/// <summary>
			/// A pending InactiveAlpha change is turned into an alpha invalidation before the base
			/// validation runs.
			/// </summary>
			public override void Validate(VRenderer renderer, VDevice device)
			{
				if ((InvalidGroups & AbsGroup.InactiveAlpha) != 0)
					this.InvalidateAlpha();

				base.Validate(renderer, device);
			}

			// Validate ...ClusterViewport... for the rendertree. 
			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
				// Runs only when the viewport or inactive state is invalid and validation is not
				// manually blocked; otherwise the cached viewport stays.
				if (!manualBlocked && (InvalidGroups & AbsGroup.InactiveViewport) != 0)
				{
					// An inactive node simply takes over the parent's viewport.
					if (Inactive == true)
					{
						viewport = Viewport.GetViewport(device, false);
					}
					else
					{
						// Copies the parent layout first, so the scaling below is applied on top
						// of the parent's rectangles.
						LayoutEngine parentLayout = Viewport.Layoutengine;
						_layoutEngine.CopyFrom(parentLayout);

						// Subviewport size is a relative viewport to its parent.
						float szx = relViewport.Width / 100.0f;
						float szy = relViewport.Height / 100.0f;
						// Subviewport is located at the center of its parent.
						// This value is indenpend with the viewport size.
						float shiftx = 0.5f - 0.5f * szx + szx * relViewport.X / 100.0f;
						// With Width=50 and X=20, szx=0.5 and shiftx = 0.5-0.25+0.1 = 0.35. With
						// X=0 the sub-rectangle sits centered at 0.25.
						float shifty = 0.5f - 0.5f * szy + szy * relViewport.Y / 100.0f;
						_layoutEngine.displayRect.Scale(szx, szy);
						_layoutEngine.displayRect.Move(shiftx, shifty);

						_layoutEngine.displayRectPx.Scale(szx, szy);
						_layoutEngine.displayRectPx.Move((int)shiftx, (int)shifty);

						_layoutEngine.isV4Viewport = true;

						float vx, vy, vw, vh;
					    int x, y, w, y2, h, x2;

					    Viewport cv;

						#region Render setup preparation
						cv = Viewport.GetViewport(device, false);

						// When the parent layout is neither V4 nor a full layer, pixels are
						// derived from the parent's display rectangle and clipped to the machine
						// window.
						if (!(parentLayout.isV4Viewport ||
							  parentLayout.IsFullLayer))
						#endregion
						{
							Rect normalizedDisplayRect = parentLayout.displayRectPx;
							// With a parent display width of 1920 and x1=25, x2=75, this gives
							// x=480 and x2=1440.
							x = (int)(relViewport.x1 / 100 * normalizedDisplayRect.SizeX);
							y = (int)(relViewport.y1 / 100 * normalizedDisplayRect.SizeY);
							x2 = (int)(relViewport.x2 / 100 * normalizedDisplayRect.SizeX);
							y2 = (int)(relViewport.y2 / 100 * normalizedDisplayRect.SizeY);
							Rect shiftedRect = new Rect(x, y, x2, y2);

							// Let's cut this to be sure it's on inside the window
							Rect windowRect = _layoutEngine.machineRect;

							// Rect Intersect ...
							Rect window;
							// The first intersection yields the visible window part of the parent;
							// the second clips this viewport against it and updates window to the
							// final visible part.
							Rect intersection = LayoutEngine.AndNormalize(normalizedDisplayRect, windowRect, out window);
							Rect clipped = LayoutEngine.AndNormalize(shiftedRect, window, out window);

							// fullViewport is the unclipped size moved to the origin and
							// partViewport is the visible part. ApplyViewport passes both to
							// SetViewport on this path.
							shiftedRect.Move(-shiftedRect.x0, -shiftedRect.y0);
							this.fullViewport = LayoutEngine.ToViewport(shiftedRect);
							this.partViewport = LayoutEngine.ToViewport(window);

							viewport.X = clipped.x0;
							viewport.Y = clipped.y0;
							viewport.Width = clipped.SizeX;
							viewport.Height = clipped.SizeY;
						}
						else
						{
							// Omit machine window clipping.
							vx = cv.X;
							vy = cv.Y;
							vw = cv.Width;
							vh = cv.Height;

							// Without clipping, percentages scale the current viewport. With
							// cv.X=100 and Width=800, x1=25 and x2=75 give x=300, x2=700 and
							// w=400.
							x = (int)(relViewport.x1 / 100.0f * vw + vx);
							y = (int)(relViewport.y1 / 100.0f * vh + vy);
							x2 = (int)(relViewport.x2 / 100.0f * vw + vx);
							y2 = (int)(relViewport.y2 / 100.0f * vh + vy);
							w = x2 - x;
							h = y2 - y;

							viewport.X = x;
							viewport.Y = y;
							viewport.Width = w;
							viewport.Height = h;
						}

						// Takes a copy of the rectangle before it is changed, so all four edges
						// are scaled from the parent's original viewportV4 rather than partly
						// updated values.
						Rect rect = _layoutEngine.viewportV4;

						_layoutEngine.viewportV4.x0 = (int)(relViewport.x1 / 100.0f * rect.SizeX + rect.x0);
						_layoutEngine.viewportV4.y0 = (int)(relViewport.y1 / 100.0f * rect.SizeY + rect.y0);
						_layoutEngine.viewportV4.x1 = (int)(relViewport.x2 / 100.0f * rect.SizeX + rect.x0);
						_layoutEngine.viewportV4.y1 = (int)(relViewport.y2 / 100.0f * rect.SizeY + rect.y0);

						x = _layoutEngine.viewportV4.x0;
						y = _layoutEngine.viewportV4.y0;
						x2 = _layoutEngine.viewportV4.x1;
						y2 = _layoutEngine.viewportV4.y1;
						w = _layoutEngine.viewportV4.SizeX;
						h = _layoutEngine.viewportV4.SizeY;

						// Always the first node in ComponentAbs is base ViewportComponent.
						if (relViewport.absNodes.Nodes[0] == this)
						{
							// Only the first node publishes outputs, so a component with several
							// nodes writes its output fields from one of them only. Each SetValue
							// result is ORed into change.
							bool change = false;
							change |= relViewport._MachineViewportX.SetValue(x);
							change |= relViewport._MachineViewportY.SetValue(y);
							change |= relViewport._MachineViewportWidth.SetValue(w);
							change |= relViewport._MachineViewportHeight.SetValue(h);
							// The aspect ratio is width over height, such as 400x300 giving 1.333,
							// and becomes 0 when either size is zero.
							change |= relViewport._MachineViewportAspect.SetValue(h > 0 && w > 0 ? (float)w / (float)h : 0.0f);

							// The cluster rectangle maps the local pixel viewport through the
							// machine for this site's pipe.
							Viewport clusterViewport = MachineManager.LocalInternal[relViewport.Site.PipeIndexPositive].GetClusterViewport(viewport);

							change |= relViewport._ClusterViewportX.SetValue(clusterViewport.X);
							change |= relViewport._ClusterViewportY.SetValue(clusterViewport.Y);
							change |= relViewport._ClusterViewportWidth.SetValue(clusterViewport.Width);
							change |= relViewport._ClusterViewportHeight.SetValue(clusterViewport.Height);
							change |= relViewport._ClusterViewportAspect.SetValue(clusterViewport.Height > 0 && clusterViewport.Width > 0 ? (float)clusterViewport.Width / (float)clusterViewport.Height : 0.0f);

							// With no background measured yet, full coverage is reported.
							// Otherwise the texture is centered: bgdW=0.5625 gives
							// X=(1-0.5625)*50=21.875 and Width=56.25.
							if (this.bgdW <= 0.0f || this.bgdH <= 0.0f)
							{
								change |= relViewport._BackgroundX.SetValue(0.0f);
								change |= relViewport._BackgroundY.SetValue(0.0f);
								change |= relViewport._BackgroundWidth.SetValue(100.0f);
								change |= relViewport._BackgroundHeight.SetValue(100.0f);
							}
							else
							{
								change |= relViewport._BackgroundX.SetValue((1.0f - this.bgdW) * 50.0f);
								change |= relViewport._BackgroundY.SetValue((1.0f - this.bgdH) * 50.0f);
								change |= relViewport._BackgroundWidth.SetValue(this.bgdW * 100.0f);
								change |= relViewport._BackgroundHeight.SetValue(this.bgdH * 100.0f);
							}

							// Invalidating group C makes ValidateComponent2 add group a, so
							// bindings on the output properties see the new values.
							if (change)
							{
								relViewport.Invalidate(BGroup.C);
							}
						}
					}

					// Propagates the viewport change to dependents whether or not any output value
					// changed.
					InvalidateViewport();
				}
			}


			// Set Projection & View transform for the true global/relativity ;)
			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				// Saves the nesting flag and result viewport before replacing them, and marks the
				// device as nested inside this viewport. Restore puts back exactly these two
				// values.
				saveNestedViewport = device.IsViewportNested;
				saveResultViewport = device.ResultViewport;
				device.IsViewportNested = true;
				device.ResultViewport = viewport;

				// Resetting here lets the next ApplyViewport clear again in this pass.
				VP_Cleared = false;
				device.VRS.Viewport.Setup(this);
				device.VRS.Viewport.Apply(false);
				device.VRS.Projection.Setup(this);
				device.VRS.Projection.Apply(false);

				return true;
			}

			/// <summary>
			/// Debug overlays are drawn while this viewport is still active, and the device state
			/// is restored only afterwards.
			/// </summary>
			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				if ((renderer.RenderFlags & VRenderFlags.ShowBoundingBoxes) != 0)
					device.RenderAbsBoundingBoxes(device, this);

				if ((renderer.InRendererEditModeFlags & VRendererEditModeFlags.EditModeActive) != 0)
					device.RenderSceneEditingOverlay(this);
				
				device.VRS.Viewport.Restore();
				device.VRS.Projection.Restore();

				device.ResultViewport = this.saveResultViewport;
				device.IsViewportNested = this.saveNestedViewport;
			}


			#region IAbsRenderSetup
			/// <summary>
			/// RenderSetupFlags always ORs in Viewport, so this returns true. ApplyViewport can
			/// still force it to false for non-V4 layouts.
			/// </summary>
			public bool AllowRSViewport
			{
				get
				{
					return this.RenderSetupFlags().HasFlag(RenderSetupManipulator.Viewport);
				}
			}

			public RenderSetupManipulator RenderSetupFlags(RenderSetupManipulator currentFlags = 0)
			{
				return this.RenderSetup.RenderSetupFlags(currentFlags) | RenderSetupManipulator.Viewport;
			}
			#endregion

			/// <summary>
			/// Clears the current viewport with the cached flags and values, then draws the
			/// background texture on the unit quad through DummyABS matrices. The state changes are
			/// undone in reverse order.
			/// </summary>
			private void PerformActualClear(VDevice device)
			{
				// EngineApi clear always clear the missing left viewport space only the size of given viewport not fullview ;(
				EngineApi.ClearViewport(this.relViewport.cf, (uint)relViewport.c, relViewport.z, (uint)relViewport.s);

				// The background is drawn only with a texture and a valid mesh. Any exception
				// during drawing is swallowed and falls through to the reset code below.
				if (this.relViewport.resTexture != null &&
					this.relViewport.resRect != null &&
					this.relViewport.resRect.IsValid)
				{
					try
					{
						VTexture t = this.relViewport.resTexture.Texture;

						// A texture that is not alive clears _texture, so its original size is
						// read again once it becomes alive.
						if (this.relViewport.resTexture.IsAlive)
						{
							int tw = this._tw;
							int th = this._th;

							// The size comes from the cluster viewport, not the local pixel
							// viewport, so the background fits the cluster-space area.
							Viewport v = MachineManager.LocalInternal[relViewport.Site.PipeIndexPositive].GetClusterViewport(viewport);
							int vw = v.Width;
							int vh = v.Height;

							// The original size is reread only when the texture object changes.
							// Otherwise the cached size is kept, so this branch decides whether a
							// rebuild is needed.
							if (t != this._texture)
							{
								this._texture = t;

								tw = this.relViewport.resTexture.OriginalWidth;
								th = this.relViewport.resTexture.OriginalHeight;
							}

							TextureStretchMode stretchMode = this.relViewport.stretchMode;

							// Handle Invalidate Viewport (which changes UV matrix for background Texture)
							SlimDX.Matrix mat;
							if (tw != this._tw || th != this._th ||
								vw != this._vpW || vh != this._vpH ||
								stretchMode != this._stretchMode)
							{
								// I don't know what's wrong to this lag, but it works.
								// RelativeViewPort.ABS fails to invalidae cluster viewport configuration
								// when it is valdiated in RenderThread. Response of "Validate more component"
								// invalidate a bunch of component ABS. If I remove or setup "valdiate more component"
								// by less number, sequence of component abs. invalidationfails as other respose component or resource.
								// This refers VRenderer.Render-> ValidateComponent(false)-> ValidateComponentInternal -> whole sequence may cause this.
								// I wanted to customize ABS.ValidationOrder based on ComponentInvalidFlags.Invalidate
								// but there seems to be no related information remained (or has the first row at the least.
								// Anyway I have just added explicit invalidation group bit so it works.
								InvalidGroups |= AbsGroup.Viewport;

								this._tw = tw;
								this._th = th;
								this._vpW = vw;
								this._vpH = vh;
								this._stretchMode = stretchMode;

								// Stretch never sets wd and hd, so they stay 0 and bgdW and bgdH
								// become 0, which Validate2 reports as full coverage.
								float wOff = 0.0f;
								float hOff = 0.0f;
								float wd = 0.0f;
								float hd = 0.0f;

								switch (stretchMode)
								{
									// Projection width is viewport/texture pixels, so one texel
									// maps to one pixel. The half-pixel offset is 0.5*wd/vw, in
									// projection units per viewport pixel.
									case TextureStretchMode.NoResize:
										wd = (float)vw / tw;
										hd = (float)vh / th;
										wOff = 0.5f / vw * wd;
										hOff = 0.5f / vh * hd;

										dummyABS.ProjectionMatrix = SlimDX.Matrix.OrthoOffCenterRH(
											-wd / 2 + wOff, wd / 2 + wOff,
											-hd / 2 - hOff, hd / 2 - hOff,
											1, 10000);
										dummyABS.ViewMatrix = SlimDX.Matrix.LookAtRH(
											 new SlimDX.Vector3(0, 0, 30),
											 new SlimDX.Vector3(0, 0, 0),
											 new SlimDX.Vector3(0, 1, 0));
										break;
									// A unit-sized projection makes the 1x1 quad fill the viewport
									// exactly, ignoring aspect ratio.
									case TextureStretchMode.Stretch:
										wOff = 0.5f / vw;
										hOff = 0.5f / vh;
										dummyABS.ProjectionMatrix = SlimDX.Matrix.OrthoOffCenterRH(
											-0.5f + wOff, 0.5f + wOff,
											-0.5f - hOff, 0.5f - hOff,
											1, 10000);
										dummyABS.ViewMatrix = SlimDX.Matrix.LookAtRH(
											 new SlimDX.Vector3(0, 0, 30),
											 new SlimDX.Vector3(0, 0, 0),
											 new SlimDX.Vector3(0, 1, 0));
										break;
									// Scales the texture to cover the viewport. For a 1920x1080
									// view and a 1000x1000 texture: th=tw=1920, wd=1, hd=0.5625.
									// bgdH=1.778 then reports the texture as 177.8 percent tall.
									case TextureStretchMode.Crop:
										if ((float)vw / (float)vh < (float)tw / (float)th)
										{
											tw = (int)(vh * ((float)tw / (float)th)); th = vh;
										}
										else
										{
											th = (int)(vw * ((float)th / (float)tw)); tw = vw;
										}
										wd = (float)vw / tw;
										hd = (float)vh / th;
										wOff = 0.5f / vw * wd;
										hOff = 0.5f / vh * hd;
										dummyABS.ProjectionMatrix = SlimDX.Matrix.OrthoOffCenterRH(
											-wd / 2 + wOff, wd / 2 + wOff,
											-hd / 2 - hOff, hd / 2 - hOff,
											1, 10000);
										dummyABS.ViewMatrix = SlimDX.Matrix.LookAtRH(
											 new SlimDX.Vector3(0, 0, 30),
											 new SlimDX.Vector3(0, 0, 0),
											 new SlimDX.Vector3(0, 1, 0));
										break;
									// Scales the texture to fit inside the viewport. For a
									// 1920x1080 view and a 1000x1000 texture: tw=th=1080,
									// wd=1.778, hd=1, so the quad spans 56.25 percent of the
									// width.
									case TextureStretchMode.Fit:
										if ((float)vw / (float)vh > (float)tw / (float)th)
										{
											tw = (int)(vh * ((float)tw / (float)th)); th = vh;
										}
										else
										{
											th = (int)(vw * ((float)th / (float)tw)); tw = vw;
										}
										wd = (float)vw / tw;
										hd = (float)vh / th;
										wOff = 0.5f / vw * wd;
										hOff = 0.5f / vh * hd;

										dummyABS.ProjectionMatrix = SlimDX.Matrix.OrthoOffCenterRH(
											-wd / 2 + wOff, wd / 2 + wOff,
											-hd / 2 - hOff, hd / 2 - hOff,
											1, 10000);
										dummyABS.ViewMatrix = SlimDX.Matrix.LookAtRH(
											 new SlimDX.Vector3(0, 0, 30),
											 new SlimDX.Vector3(0, 0, 0),
											 new SlimDX.Vector3(0, 1, 0));
										break;
								}

								// The inverse of the projection extent is the covered fraction of
								// the viewport; Validate2 converts it into the Background outputs.
								this.bgdW = wd > 0.0f ? 1.0f / wd : 0.0f;
								this.bgdH = hd > 0.0f ? 1.0f / hd : 0.0f;
							}

							// Full-alpha absolute material with lighting off and depth test and
							// write off, so the quad never occludes anything drawn afterwards.
							device.VRS.Material.Setup(1.0f, VRelation.Absolute, new SlimDX.Color4(-1));
							device.VRS.MaterialOptions.Setup(false);
							device.VRS.ZFunction.Setup(YesNo.No, YesNo.No);

							device.VRS.RenderOptions.SetupLight(false);
							device.VRS.World.Setup(dummyABS);
							device.VRS.View.Setup(dummyABS);
							device.VRS.Projection.Setup(dummyABS);

							mat = SlimDX.Matrix.Identity;

							// An identity texture transform maps the quad's UVs unchanged; the
							// sizing is done entirely through the projection.
							device.VRS.Texture.Setup(VTextureStage.Stage1, t, TS, SS, mat);

							device.VRS.Apply();
							// no caching for async change of texture resources.
							SetCached(device.GfxState, -1);
							relViewport.resRect.DrawSubset(0, 0);

							device.VRS.Texture.Restore();
							device.VRS.Projection.Restore();
							device.VRS.View.Restore();
							device.VRS.World.Restore();
							device.VRS.RenderOptions.Restore();
							device.VRS.ZFunction.Restore();
							device.VRS.MaterialOptions.Restore();
							device.VRS.Material.Restore();
							return;
						}
						else
						{
							this._texture = null;
						}
					}
					catch
					{
					}
				}
				else
				{
					this._texture = null;
				}

				// Reset the membres for nil plate.
				this._tw = 0;
				this._th = 0;

				// Zeroing the cache makes the next texture force a rebuild. The viewport is
				// invalidated only when the coverage was non-zero, so Validate2 reports full
				// coverage once.
				if (this.bgdW != 0.0f || this.bgdH != 0.0f)
				{
					this.bgdW = 0.0f;
					this.bgdH = 0.0f;

					InvalidGroups |= AbsGroup.Viewport;
				}
			}

			#region IAbsViewport

			public Viewport RootViewport
			{
				get { return this.Viewport.RootViewport; }
			}

			/// <summary>
			/// An inactive node applies the parent's viewport. Otherwise the parent's viewport is
			/// applied unless it equals this one and has not yet been cleared.
			/// </summary>
			void IAbsViewport.ApplyViewport(VDevice device)
			{
				if (Inactive)
				{
					Viewport.ApplyViewport(device);
				}
				else
				{
					// 501p==02 Back to layout parentviewport 
					if (Viewport != null)
					{
						// The parent is marked cleared when its viewport matches, so the parent
						// does not clear the area this node is about to clear.
						if ((Viewport.Cleared == false) &&
							Viewport.GetViewport(device, false).Equals(viewport))
						{
							// just skip custom viewport setup if same as previous
							Viewport.Cleared = true;
						}
						else
						{
							Viewport.ApplyViewport(device);
						}
					}
					// An empty viewport is neither set nor cleared.
					if (viewport.Width <= 0 ||
						viewport.Height <= 0)
						return;

					Viewport? fullViewport = null;
					Viewport? partViewport = null;

					bool allowrs = AllowRSViewport;
					/* don't use RSViewport if machine set up is none, yet. */

					// 1. doesn't use v4 syntax but 
					if (!Viewport.Layoutengine.isV4Viewport &&
						MachineManager.LocalInternal[relViewport.Site.PipeIndexPositive].RenderSetupMode != VRenderSetupMode.NoRenderSetup)
					{
						// did somebody calls RelativeViewport without v4 layer? 
						// if so, always RSView needs to be tested. 

						LayoutEngine le = Viewport.Layoutengine;

						// For a non-V4 parent that is not a full layer under an active render
						// setup, the precomputed full and part rectangles are used with absolute
						// setup.
						if (!le.IsFullLayer)
						{
							// normalized rect for window rect setup.
							fullViewport = this.fullViewport;
							partViewport = this.partViewport;

							// viewport setup uses absolute value.
							allowrs = false;
						}
					}

					// Sets this viewport relative to the root, with the optional full and part
					// rectangles for window clipping.
					device.SetViewport(
						allowrs,
						RootViewport,
						viewport,
						fullViewport,
						partViewport);
					// Clears only if there is something to clear and no clear has happened since
					// Setup.
					if (relViewport.cf != 0 && VP_Cleared == false)
					{
						PerformActualClear(device);

						VP_Cleared = true;
					}
				}
			}

			/// <summary>
			/// Cluster-space requests map viewportV4 through the machine, while plain requests
			/// return the pixel viewport. Inactive nodes defer to the parent in both cases.
			/// </summary>
			Viewport IAbsViewport.GetViewport(VDevice device, bool inClusterSpace)
			{
				if (Inactive == false)
				{
					if (inClusterSpace)
					{
						int? index = this.relViewport.Site.PipeIndexPositive;
						Viewport vpv = LayoutEngine.ToViewport(_layoutEngine.viewportV4);
						return MachineManager.LocalInternal[index].GetClusterViewport(vpv);
					}
					else
						return viewport;
				}
				else
					return Viewport.GetViewport(device, inClusterSpace);
			}

			Viewport IAbsViewport.ViewportD3D
			{
				get 
				{
					if (Inactive == false)
						return viewport;
					else
						return Viewport.ViewportD3D;
				}
			}

			/// <summary>
			/// The cleared state is kept in the parent while inactive and in VP_Cleared otherwise,
			/// matching the viewport that was applied.
			/// </summary>
			bool IAbsViewport.Cleared
			{
				get
				{
					if (Inactive)
						return Viewport.Cleared;
					else
						return VP_Cleared;
				}
				set
				{
					if (Inactive)
						Viewport.Cleared = value;
					else
						VP_Cleared = value;
				}
			}

			public LayoutEngine Layoutengine
			{
				get { return _layoutEngine; }
			}
			#endregion

			/// <summary>
			/// Reports the blocking flag computed in ValidateComponent2, which is true when the
			/// width or height truncates to zero percent.
			/// </summary>
			public bool AutoBlocked
			{
				get { return relViewport.blocking; }
			}

			#region IAbsAlpha
			/// <summary>
			/// Alpha values pass straight through from the parent alpha node.
			/// </summary>
			public VRelation Relation
			{
				get { return Alpha.Relation; }
			}

			public float AlphaValue
			{
				get { return Alpha.AlphaValue; }
			}
			#endregion

			#region IAbsGesture
			/// <summary>
			/// The gesture interface is satisfied with no mapping and no bound touches. All touch
			/// types are accepted and then ignored.
			/// </summary>
			public GestureMappingType GetGestureMappingType()
			{
				return GestureMappingType.None;
			}

			public bool HasBoundTouch(Touch touch)
			{
				return false;
			}

			public void ReleaseAllTouches()
			{
			}

			public bool CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
			{
				return true;
			}

			public void HandleTouchBegin(VRenderer renderer, DeviceMultiTouch.TouchEventEntry tEventEntry)
			{
			}

			public void HandleTouchUpdate(VRenderer renderer, DeviceMultiTouch.TouchEventEntry tEventEntryn)
			{
			}

			public void HandleTouchRemove(VRenderer renderer, DeviceMultiTouch.TouchEventEntry tEventEntry, bool isCanceled)
			{
			}

			#endregion

			#region IAbsProjection
			/// <summary>
			/// Projection is inherited from the parent. Applying it adds UseSceneProjection to the
			/// allowed setup.
			/// </summary>
			SlimDX.Matrix IAbsProjection.GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Viewport? viewport)
			{
				return Projection.GetProjectionMatrix(device, allowedSetup, viewport);
			}

			void IAbsProjection.ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup)
			{
				Projection.ApplyProjection(device, allowedSetup | RenderSetupManipulator.UseSceneProjection);
			}
			#endregion
		}
		#endregion

	}
}
