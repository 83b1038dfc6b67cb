/*
 * MirrorNode is a scene component that reflects recorded 3D geometry across a plane taken from its
 * world matrix. It can also render that reflection into an offscreen texture and run
 * post-processing effects on it. The component's properties sit in change groups;
 * ValidateComponent2 turns changed groups into invalidations of the nested ABS render node.
 * ABS.Validate2 then rebuilds the plane, the reflection matrix, the replay filter and the texture
 * state. ABS.Setup creates or reuses the mirror texture, builds an optional effect chain, issues
 * the replay, and pushes texture, filter and clip-plane state, which ABS.Restore undoes
 * afterwards. The selected property group, PgMirrorSimple or PgMirrorEffect, decides between plain
 * replay and texture-with-effects mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;

using SD = SlimDX;
using SDG = SlimDX.Direct3D9;


using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;


namespace Zalrafen.Basics
{
	#region Component

	/// <summary>
	/// Component whose axis, filter, clip-plane and mirror-mode settings drive the ABS render node
	/// below. It publishes the generated mirror texture and its size as bindable output properties.
	/// </summary>
	[MetaData]	
	public class MirrorNode : VSingleLinkable, IDynamicIcon, ILocalTransformation, IAbsBoundingBox
	{
		#region Aliases

		/// <summary>
		/// Alias with no overrides, so an instance keeps the PgMirrorSimple group that the
		/// constructor selects.
		/// </summary>
		[MetaData]
		public class AliasMirrorTB : VComponentAlias<Basics.MirrorNode>
		{

		}

		[MetaData]
		public class MirrorNodeEffects : VComponentAlias<Basics.MirrorNode>
		{
			/// <summary>
			/// Right after creation this switches Mirror to PgMirrorEffect using the fast blur
			/// preset: no anti-aliasing, half resolution, 50 percent visibility and a single blur
			/// effect.
			/// </summary>
			protected override void OnInstanceCreated(Basics.MirrorNode c)
			{
                c._Mirror.SelectPreset<Basics.MirrorNode.PgMirrorEffect>(PgMirrorEffect.PRESET_FAST_BLUR);
			}
		}

		#endregion

		#region Properties

		/// <summary>
		/// Stores the MirrorAxis enum as an int in group B; a change there invalidates the world
		/// and drops the cached bounding box in ValidateComponent2.
		/// </summary>
		protected VInt32 _Axis;
		protected VInt32 _Filter;
		/// <summary>
		/// Holds the mirror mode object. It lives in group A, so switching it invalidates recording
		/// and shows or hides the texture outputs.
		/// </summary>
		protected VGroupProperty<PgMirrorType> _Mirror;
		protected VBoolean _ClipPlane;

		/// <summary>
		/// Output properties in group a. They are written only through UpdateTexture when ABS
		/// creates or drops the mirror texture.
		/// </summary>
		protected VResourceProperty _Texture;
		protected VInt32 _TextureWidth;
		protected VInt32 _TextureHeight;

		/// <summary>
		/// Set after the design-mode warning in ABS.Setup has been logged, so it is logged at most
		/// once per instance; it is not serialized.
		/// </summary>
		private bool noRectMessageShown;
		
		protected override BGroup InputGroups 
		{
			get	
			{ 
				return BGroup.A | BGroup.B | BGroup.C | BGroup.PG;
			}
		}
		
		
		/// <summary>
		/// The name is derived from Filter, so renaming is refused and the Name setter discards its
		/// value.
		/// </summary>
		public override bool CanChangeName
		{
		    get {  return false; }
		}
		
		public override string  Name
		{
		    get 
            {
                // For example, Filter B yields "Mirror B".
                return string.Format("Mirror {0}", Filter);
            }
		    set 
            {
		    }
		}

        /// <summary>
        /// Mirror on a 2D axis or on the Z plane for all directions
        /// </summary>
		[Sort(10, 1)]
		[VCategory("Mirror")]
		[DefaultValue(1)]
		[Visual(VisualFlag.RepaintAll)]
		public MirrorAxis Axis
		{
			// DefaultValue 1 on this property corresponds to MirrorAxis.Y, which matches the value
			// the constructor stores.
			get { return (MirrorAxis)_Axis.Value; }
			set { _Axis.SetValue((int)value); }
		}

        /// <summary>
        /// Masking operator for negative index.
        /// </summary>
		[Sort(11, 1)]
		[VCategory("Mirror")]
		[DefaultValue(0)]
		[Visual(VisualFlag.RepaintAll)]
		public MirrorFilter Filter
		{
			// Besides naming, Filter picks the replay rank mask and the clip-plane filter slot in
			// ABS.Validate2.
			get { return (MirrorFilter)_Filter.Value; }
			set { _Filter.SetValue((int)value); }
		}
		
		[Sort(20, 1)]
		[VCategory("Mirror")]
		[VBindable(VBindableSupport.None)]
		[PropertyGroupOption(typeof(PgMirrorSimple), typeof(PgMirrorEffect))]
		public PgMirrorType Mirror
		{
		    // Assigning a PgMirrorEffect instead of PgMirrorSimple switches ABS to the custom
		    // replay mode that renders into a texture.
		    get { return _Mirror.Value; }
		    set { _Mirror.SetValue(value); }
		}

		[Sort(30, 1)]
		[VCategory("Mirror")]
		[DefaultValue(true)]
		[Visual(VisualFlag.RepaintAll)]
		public bool ClipPlane 
		{
			get { return _ClipPlane.Value; }
			set { _ClipPlane.SetValue(value); }
		}

        [Sort(1, 0)]
        [VCategory("Texture")]
        [VBindable(VBindableSupport.Source)]
        public VResTexture Texture
        {
            // Read-only from outside; only UpdateTexture assigns it.
            get { return (VResTexture)_Texture.Value; }
        }

        [Sort(2, 0)]
        [VCategory("Texture")]
        [VBindable(VBindableSupport.Source)]
        public int TextureWidth
        {
            get { return _TextureWidth.Value; }
            set
            {
                _TextureWidth.SetValue(value);
            }
        }

        [Sort(3, 0)]
        [VCategory("Texture")]
        [VBindable(VBindableSupport.Source)]
        public int TextureHeight
        {
            get { return _TextureHeight.Value; }
            set
            {
                _TextureHeight.SetValue(value);
            }
        }

        /// <summary>
        /// Publishes a new mirror texture and its size; a null texture resets both sizes to zero.
        /// Invalidating C makes ValidateComponent2 add group a, so consumers bound to these outputs
        /// are refreshed.
        /// </summary>
        protected void UpdateTexture(VResTexture tex)
        {
            int tx = 0;
            int ty = 0;
            if (tex != null)
            {
                tx = tex.Texture.Info.SizeX;
                ty = tex.Texture.Info.SizeY;
            }
            _Texture.Value = tex;
            TextureWidth = tx;
            TextureHeight = ty;
            Invalidate(BGroup.C);
        }

		#endregion
		#region Construction / Destruction

		public MirrorNode(VSite site, string name)
			: base(site, name)
		{
			// Axis, Filter and ClipPlane go into group B because they affect the world transform
			// and clip plane, not the recording mode.
			_Axis = new VInt32(BGroup.B, this, (int)MirrorAxis.Y) { Favored = true };
			_Filter = new VInt32(BGroup.B, this, 0) { Favored = true };
			_Mirror = new VGroupProperty<PgMirrorType>(this, BGroup.A) { Favored = true };
			_ClipPlane = new VBoolean(BGroup.B, this, true) { Favored = true };
			_Texture = new VResourceProperty(BGroup.a, this, typeof(VResTexture));
			_TextureWidth = new VInt32(BGroup.a, this, 0);
			_TextureHeight = new VInt32(BGroup.a, this, 0);
            // New nodes start in simple mode; MirrorNodeEffects overrides this after creation.
            _Mirror.SelectPreset<Basics.MirrorNode.PgMirrorSimple>(null);
		}

		#endregion
		#region VObject

		/// <summary>
		/// The write order here must match the read order in Deserialize; fields added in later
		/// versions are appended at the end.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			//             v1: Initial
			//             v2: ClipPlane
			//             v3: Texture ouput
			serializer.WriteVersion(3);
			serializer.Write(_Axis);
			serializer.Write(_Filter);
			serializer.Write(_Mirror);
			serializer.Write(_ClipPlane);
			serializer.Write(_Texture);
			serializer.Write(_TextureWidth);
			serializer.Write(_TextureHeight);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// Fields are read in the same order they were written. Fields missing from older
			// streams get the same defaults the constructor uses.
			int version = deserializer.ReadVersion(4);
			_Axis = (VInt32)deserializer.ReadObject();
			_Filter = (VInt32)deserializer.ReadObject();
			_Mirror = (VGroupProperty<PgMirrorType>)deserializer.ReadObject();
			if (version >= 2)
				_ClipPlane = (VBoolean)deserializer.ReadObject();
			else
				_ClipPlane = new VBoolean(BGroup.A, this, true) { Favored = true }; 
			if (version >= 3)
			{
				_Texture = (VResourceProperty)deserializer.ReadObject();
				_TextureWidth = (VInt32)deserializer.ReadObject();
				_TextureHeight = (VInt32)deserializer.ReadObject();
			}
			else
			{
				_Texture = new VResourceProperty(BGroup.a, this, typeof(VResTexture));
				_TextureWidth = new VInt32(BGroup.a, this, 0);
				_TextureHeight = new VInt32(BGroup.a, this, 0);
			}
		}

		/// <summary>
		/// Forces the group-B assignment after loading, so restored properties invalidate the world
		/// just as freshly constructed ones do.
		/// </summary>
		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);
			_Axis.SetBGroup(BGroup.B);
			_Filter.SetBGroup(BGroup.B);
			_ClipPlane.SetBGroup(BGroup.B);
		}

		#endregion
		#region VComponent

		/// <summary>
		/// Fixed 90° rotations used by GetLocalMatrix. They match the rotations Validate2 prepends
		/// to the world so that the third row, used as plane normal, points along local X or Y.
		/// </summary>
		private static SD.Matrix MAxisY = SD.Matrix.RotationX((float)(System.Math.PI / 2));
		private static SD.Matrix MAxisX = SD.Matrix.RotationY((float)(System.Math.PI / 2));

		/// <summary>
		/// Group B changes invalidate the world and the reverse nodes and force the bounding box to
		/// be rebuilt. Group A or PG changes invalidate recording and hide the texture outputs
		/// unless the mirror is in effect mode. C is widened to include a so texture outputs
		/// revalidate.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.B) != 0 && absNodes != null)
			{
				absNodes.Invalidate(AbsGroup.World);
				absNodes.InvalidateRevNodes();
				haveBB = false;
			}

			if ((groups & (BGroup.A | BGroup.PG)) != 0)
			{
				if (absNodes != null)
					absNodes.Invalidate(AbsGroup.Recording);
                var enabstate = Mirror is PgMirrorEffect;
                _Texture.Hidden =  ! enabstate;
                _TextureWidth.Hidden = !enabstate;
                _TextureHeight.Hidden = !enabstate;
			}
			if ((groups & BGroup.C) != 0)
				groups |= BGroup.a;

			return groups;
		}

		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this);
		}
		/// <summary>
		/// Icon index 0 is used for simple mode and 1 for effect mode.
		/// </summary>
		Image IDynamicIcon.GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(typeof(MirrorNode), (Mirror is PgMirrorSimple) ? 0 : 1); 
		}

		#endregion

		#region ABS Node

		/// <summary>
		/// Render-tree node that replays recorded geometry through the mirror matrix. It supplies
		/// the world, view, projection and viewport interfaces by wrapping its base node. It also
		/// takes part in recording through IRecordingAbsNode.
		/// </summary>
		private class ABS : AbsNode, IAbsWorld, IAbsView, IAbsProjection, IAbsViewport, ILayoutEngine, IRecordingAbsNode
		{
			private MirrorNode mirrorNode;

			public ABS(MirrorNode mirror)
				: base(mirror)
			{
				mirrorNode = mirror;

				InitializeRendering();
			}

			ReplayFilter IRecordingAbsNode.RankFilter
			{
				// Returns an empty filter rank.
				get { return 0; }
			}
			/// <summary>
			/// Registers this node with the nearest Layer3DRoot found from here so that it receives
			/// the recording Setup and Restore calls; if none is found, nothing is registered.
			/// </summary>
			void IRecordingAbsNode.AdviseAbsTree(AbsTree tree)
			{
				Layer3DRoot layer = tree.FindNode<Layer3DRoot>(this, false);
				if (layer != null)
					layer.RegisterRecordingAbsNode(this);
			}


			#region ClipPlane

			/// <summary>
			/// Copied from the component in Validate2; ClipPlaneIndex records which device slot
			/// Setup used, for the mask change in Setup and Restore.
			/// </summary>
			private bool ClipPlaneEnable;
			private bool needRestoreClipPlane;
			private int ClipPlaneIndex;

			/// <summary>
			/// Pushes one user clip plane while fewer than six are in use. For example, with count
			/// 2 the plane goes into slot 2, the count becomes 3, and bit 4 is set in the filter
			/// entry at FilterIndex. With six planes already in use, nothing is pushed and
			/// needRestoreClipPlane stays false.
			/// </summary>
			void IRecordingAbsNode.Setup(VRenderer renderer, VRenderContext context)
			{
				needRestoreClipPlane = false;
				if (BlockFlags == 0 && !Inactive && ClipPlaneEnable)
				{
					VDevice d = renderer.Device;
					byte count = d.GfxState.ClipPlaneCount;
					ClipPlaneIndex = count;
					if (count < 6)
					{
						d.GfxState.ClipPlaneCount = (byte)(count + 1);
						d.GfxState.SetClipPlane(count, ref Plane);
						d.GfxStateTracker.MirrorClipPlaneFilter[FilterIndex] |= (byte)(1 << count);
						needRestoreClipPlane = true;
					}
				}
			}

			/// <summary>
			/// Pops the plane by decrementing the count rather than restoring a saved value, so
			/// nested mirrors must restore in reverse order of setup.
			/// </summary>
			void IRecordingAbsNode.Restore(VRenderer renderer, VRenderContext context)
			{
				if (needRestoreClipPlane)
				{
					VDevice d = renderer.Device;
					byte count = d.GfxState.ClipPlaneCount;
					d.GfxState.ClipPlaneCount = (byte)(count - 1);
					needRestoreClipPlane = false;
				}
			}
			#endregion
			#region IAbsWorld Member
			/// <summary>
			/// World matrix with the axis rotation prepended; it is rebuilt in Validate2 and handed
			/// to the device by ApplyWorld.
			/// </summary>
			private SD.Matrix RotatedWorld;
			/// <summary>
			/// Index into the device's MirrorClipPlaneFilter array, clamped to its bounds in
			/// Validate2.
			/// </summary>
			private int FilterIndex;

			public SD.Matrix WorldMatrix { get { return RotatedWorld; } }

			/// <summary>
			/// This member and the viewport, view and projection members below forward to the base
			/// node's World, Viewport, View and Projection providers unchanged.
			/// </summary>
			public GeoSystem GetGeoSystem
			{
				get
				{
					return World.GetGeoSystem;
				}
			}

			public void ApplyWorld(VDevice device)
			{
				device.GfxState.SetMs2Ws(ref RotatedWorld);
			}

			#endregion

			#region IAbsViewport Member

			public Viewport RootViewport
			{
				get { return Viewport.RootViewport; }
			}

			public Viewport ViewportD3D
			{
				get { return Viewport.ViewportD3D; }
			}

			public Viewport GetViewport(VDevice device, bool inClusterSpace = false)
			{
				return Viewport.GetViewport(device, inClusterSpace);
			}

			public void ApplyViewport(VDevice device)
			{
				Viewport.ApplyViewport(device);
			}

			public bool Cleared { get { return Viewport.Cleared; } set { Viewport.Cleared = value; } }

			public LayoutEngine Layoutengine { get { return Viewport.Layoutengine; } }

			#endregion

			#region IAbsView Member

			public SD.Matrix ViewMatrix
			{
				get	{ return View.ViewMatrix; }
			}

			public SD.Vector3 ViewDirection
			{
				get	{ return View.ViewDirection; }
			}

			public SD.Vector3 ViewPosition
			{
				get	{ return View.ViewPosition; }
			}

			public SD.Matrix ViewOrigin
			{
				get	{ return View.ViewOrigin; }
			}

			public void ApplyView(VDevice device, RenderSetupManipulator allowedSetup)
			{
				View.ApplyView(device, allowedSetup);
			}

			public SD.Matrix GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Viewport? viewport)
			{
				return Projection.GetProjectionMatrix(device, allowedSetup, viewport);
			}

			public void ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup)
			{
				Projection.ApplyProjection(device, allowedSetup);
			}

			#endregion



			#region Setup / Restore Validate

			#region Effects

            /// <summary>
            /// Set by Validate2 whenever mirror settings change; Setup consumes it and then clears
            /// it.
            /// </summary>
            private bool ReloadTexture = true; 

			private V5TextureState TexState;
			private VSamplerState TexSampler;
			/// <summary>
			/// Border addressing with border colour 0 makes lookups outside the texture return
			/// zero. The UV source and the ReciprocalW extra stay fixed; colour and alpha
			/// operations are chosen per validation in Validate2.
			/// </summary>
			private void InitializeRendering()
			{
                TexState = new V5TextureState(TexType.Pass1);
				TexSampler = new VSamplerState(VStructUsage.Custom);
				TexSampler.AddressU = TexSampler.AddressV = TexAddress.Border;
				TexSampler.BorderColor = 0;


                TexState.t.UvSource = TexUvSource.Pass1;
				TexState.t.UvTransform = TexUvTransform.None;
				TexState.t.Extra = TexExtra.ReciprocalW;
			}
			#endregion


			/// <summary>
			/// Recomputes everything only when not manually blocked and the world or recording
			/// groups are invalid. Inactive nodes just copy the world matrix.
			/// </summary>
			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
				if (manualBlocked == false)
				{
					// Matrices
					if ((InvalidGroups & AbsGroup.InactiveWorld) != 0 || (InvalidGroups & AbsGroup.InactiveRecording) != 0)
					{
						RotatedWorld = World.WorldMatrix;

						if (!Inactive)
						{
							// Keeps Filter inside the array, so an out-of-range enum value maps to
							// the nearest valid slot.
							FilterIndex = Misc.Clamp((int)mirrorNode.Filter, 0,
													 device.GfxStateTracker.MirrorClipPlaneFilter.Length - 1);

							ClipPlaneEnable = mirrorNode.ClipPlane;

							// Mirror
							bool mirrorEffectNode;
							ReplayFilter rankMask;
							float visibility;
							Matrix44A outputMatrix;
							PgMirrorEffect.ResolutionEnum size;


							PgMirrorEffect pgmirroreffect = mirrorNode.Mirror as PgMirrorEffect;
							// Simple mode drops effects and anti-aliasing and sets full size with
							// zero visibility; the texture is never created in this mode.
							if (pgmirroreffect == null)
							{
								FX = null;
								AA = null;
								mirrorEffectNode = false;
								visibility = 0;
								size = PgMirrorEffect.ResolutionEnum.Full;
							}
							else
							{
								FX = pgmirroreffect.FX;
								AA = pgmirroreffect.AntiAliasing;
								// A disabled anti-aliasing group is treated the same as no
								// anti-aliasing in NeedsIpp and ScanEffects.
								if (AA != null && !AA.IsEnabled)
									AA = null;
								mirrorEffectNode = true;
								visibility = pgmirroreffect.Visibility;
								size = pgmirroreffect.Resolution;
								// With UseAlpha, the texture's alpha is used as the colour source.
								// Otherwise the texture colour is modulated and multiplied by
								// alpha.
								if (pgmirroreffect.UseAlpha)
								{
									TexState.t.ColorTarget = TexTarget.TexResult;
									TexState.t.ColorOp = TexOperation.ColorSel;
									TexState.t.ColorPrep = TexPreparation.Alpha;
									TexState.t.AlphaTarget = TexTarget.Disabled;
									TexState.t.AlphaOp = TexOperation.AlphaReplicate;
									TexState.t.AlphaPrep = TexPreparation.Disabled;
								}
								else
								{
									TexState.t.ColorTarget = TexTarget.Modulate;
									TexState.t.ColorOp = TexOperation.MulAlpha;
									TexState.t.ColorPrep = TexPreparation.Disabled;
									TexState.t.AlphaTarget = TexTarget.None;
								}
							}

							// Maps A, B, C and D to rank masks 1, 2, 4 and 8; any other value
							// yields no rank bit.
							switch (mirrorNode.Filter)
							{
								case MirrorFilter.A:
									rankMask = ReplayFilter.RankMask1;
									break;
								case MirrorFilter.B:
									rankMask = ReplayFilter.RankMask2;
									break;
								case MirrorFilter.C:
									rankMask = ReplayFilter.RankMask4;
									break;
								case MirrorFilter.D:
									rankMask = ReplayFilter.RankMask8;
									break;
								default:
									rankMask = 0;
									break;
							}
							// Prepending the rotation turns the third matrix row toward local X or
							// Y; MirrorAxis.Z leaves the world unchanged.
							switch (mirrorNode.Axis)
							{
								case MirrorAxis.X:
									RotatedWorld = SD.Matrix.RotationY((float)(System.Math.PI / 2)) * RotatedWorld;
									break;
								case MirrorAxis.Y:
									RotatedWorld = SD.Matrix.RotationX((float)(System.Math.PI / 2)) * RotatedWorld;
									break;
							}
							outputMatrix = Matrix44A.FromSlim(ref RotatedWorld);
							// The plane normal is the negated third row, and w is minus the dot
							// product of that normal with the origin row l. For example, an
							// unrotated world at origin (0,0,5) gives plane (0,0,-1,5), which is
							// zero at z = 5 and positive below it.
							Plane = -new Zalrafen.Kernel.Engine.Vector4(ref outputMatrix.k);
							Plane.w = -(Plane.x * outputMatrix.l.x + Plane.y * outputMatrix.l.y + Plane.z * outputMatrix.l.z);

							// Builds the reflection as translate-to-origin (t0), then I − 2nnᵀ
							// (mirror), then translate back (t1). With n = (0,0,1) and origin z =
							// 5, a point at z = 7 goes 7 → 2 → −2 → 3.
							Matrix44A ms2ws = Matrix44A.FromSlim(ref RotatedWorld);
							Vector40 n = ms2ws.k;
							Matrix44A t1 = Matrix44A.Identity;
							t1.l = ms2ws.l;
							Matrix44A t0 = Matrix44A.Identity;
							t0.l.Set(-t1.l.x, -t1.l.y, -t1.l.z);
							n = Vector40.Normalize(ref n);
							Matrix44A mirror = Matrix44A.Identity;
							mirror.i.x -= n.x * n.x * 2;
							mirror.i.y -= n.x * n.y * 2;
							mirror.i.z -= n.x * n.z * 2;
							mirror.j.x -= n.y * n.x * 2;
							mirror.j.y -= n.y * n.y * 2;
							mirror.j.z -= n.y * n.z * 2;
							mirror.k.x -= n.z * n.x * 2;
							mirror.k.y -= n.z * n.y * 2;
							mirror.k.z -= n.z * n.z * 2;
							Matrix44A buff = Matrix44A.Mul(ref t0, ref mirror);
							outputMatrix = Matrix44A.Mul(ref buff, ref t1);

							// Effect mode uses Custom replay, which feeds the mirror texture;
							// simple mode uses ApplyEffects.
							RecReplay.Mode = (mirrorEffectNode ? RecordingReplayMode.Custom
																			: RecordingReplayMode.ApplyEffects);

							RecReplay.Extra.Shader = ShaderVariant.Default;
							RecReplay.Extra.State = StateVariant.Default;
							RecReplay.Extra.MirrorMatrix = outputMatrix;
							RecReplay.Extra.Flags = ExtraFlags.Enabled | ExtraFlags.MirrorAll;

							RecReplay.Matrix = outputMatrix;
							RecReplay.Filter = rankMask | ReplayFilter.GroupMaskMirror; // Filtering
							RecReplay.IppEngine = IntPtr.Zero;

							// A reflection has determinant −1, so this normally adds FlipFaceOrder
							// to keep triangle winding correct after mirroring.
							if (RecReplay.Extra.MirrorMatrix.Determinant < 0)
								RecReplay.Extra.Flags |= ExtraFlags.FlipFaceOrder;

							// Resolution becomes the integer divider applied to the viewport size
							// in Setup and to the layout in LayoutCallback.
							switch (size)
							{
								case PgMirrorEffect.ResolutionEnum.Full:
									TextureSizeDivider = 1;
									break;
								case PgMirrorEffect.ResolutionEnum.Half:
									TextureSizeDivider = 2;
									break;
								case PgMirrorEffect.ResolutionEnum.Quarter:
									TextureSizeDivider = 4;
									break;
								default:
									TextureSizeDivider = 1;
									break;
							}

							// Visibility is a percentage: 50 gives opacity 0.5. The property has
							// no upper bound, so values above 100 give opacity above 1.
							TexState.Opacity = visibility / 100;
							// At full resolution texels map one-to-one onto pixels, so point
							// sampling is used; reduced sizes are stretched with linear filtering.
							TexSampler.MagFilter = (size == PgMirrorEffect.ResolutionEnum.Full ? VTextureFilterMag.Point
																				: VTextureFilterMag.Linear);

							ReloadTexture = true;
						}
						if ((InvalidGroups & AbsGroup.InactiveWorld) != 0)
							InvalidateWorld();
					}
				}
			}

			private RecordingReplay RecReplay;
			private Zalrafen.Kernel.Engine.Vector4 Plane;
			VResTexture MirrorTex;
            int TextureSizeDivider = 1;
			#region Effects
			// Effects
			private IGroupPropertyList<PgIppEffect> FX;
			private PgAntiAliasing AA;

			private Zalrafen.Kernel.Engine.IppEngine Engine;
			private IppBuilder Builder;



			/// <summary>
			/// Post-processing is needed when anti-aliasing asks to disable sRGB, when the G-buffer
			/// spec for the current requirements includes post transform or auto tonemap, or when
			/// any FX entry is enabled.
			/// </summary>
			private bool NeedsIpp(VRenderContext context)
			{
				if (AA != null)
				{
					RenderRequirements reqs = AA.RenderRequirements;
					if ((reqs & RenderRequirements.DisableSrgb) != 0)
						return true;
					bool tiles;
					IppGBufferSpec spec = Layer3DRoot.SpecFromReq(AA.RenderRequirements, context, out tiles);
					if ((spec & (IppGBufferSpec.usePostTransform | IppGBufferSpec.useAutoTonemap)) != 0)
						return true;
				}
				else
				{
					bool tiles;
					IppGBufferSpec spec = Layer3DRoot.SpecFromReq(RenderRequirements.None, context, out tiles);
					if ((spec & (IppGBufferSpec.usePostTransform | IppGBufferSpec.useAutoTonemap)) != 0)
						return true;
				}
				if (FX != null && FX.Count > 0)
				{
					foreach (PgIppEffect e in FX.Items)
					{
						if (e.IsEnabled)
							return true;
					}
				}
				return false;
			}

			private LayoutEngine ScaledLayout;

			public PgIppEffect.EffectFlag LayoutCallback(LayoutEngine layer)
			{
				// Shrinks the layout by the texture divider. For example, a 1920×1080 display rect
				// with divider 2 becomes 960×540 at half the origin; cluster sizes are halved with
				// a minimum of 1.
				int w = Math.Max(1, (int)layer.displayRect.SizeX / this.TextureSizeDivider);
				int h = Math.Max(1, (int)layer.displayRect.SizeY / this.TextureSizeDivider);
				float diviFactor = (1.0f / TextureSizeDivider);

				layer.clusterSizeX = Math.Max(1, layer.clusterSizeX / TextureSizeDivider);
				layer.clusterSizeY = Math.Max(1, layer.clusterSizeY / TextureSizeDivider);

				layer.displayRect.x0 *= diviFactor;
				layer.displayRect.y0 *= diviFactor;
				layer.displayRect.x1 = layer.displayRect.x0 + w;
				layer.displayRect.y1 = layer.displayRect.y0 + h;

				layer.machineRect.x0 /= TextureSizeDivider;
				layer.machineRect.y0 /= TextureSizeDivider;

				// Integer division can collapse a machine rect, so each side keeps a width of at
				// least one.
				layer.machineRect.x1 = Math.Max(layer.machineRect.x0 + 1, layer.machineRect.x1 / TextureSizeDivider);
				layer.machineRect.y1 = Math.Max(layer.machineRect.y0 + 1, layer.machineRect.y1 / TextureSizeDivider);

				layer.fitRect = layer.displayRect;

				ScaledLayout.layoutIsOffscreen = true;
				return PgIppEffect.EffectFlag.None;
			}

			public void NotifyLayout(LayoutEngine layout)
			{
			}

			/// <summary>
			/// Builds the effect chain for the current recording into Engine. It uses one render
			/// state with the recording's colour and depth buffers, output sized to the texture, a
			/// custom resolve when tiles are requested, then anti-aliasing and FX in list order,
			/// ending in the mirror texture.
			/// </summary>
			private IntPtr ScanEffects(TextureHandle outputtex, VRenderContext context)
			{
				BeginRecordingPara para = new BeginRecordingPara();
				EngineApi.GetCurrentRecordingPara(ref para);

				CreateTexturePara outinfo = outputtex.GetInfo();

				LayoutEngine layout = this.Layoutengine;

				// With a divider other than 1, effects lay out against a scaled copy built through
				// LayoutCallback, so their sizes match the smaller texture.
				if (TextureSizeDivider != 1)
				{
					if (ScaledLayout == null)
						ScaledLayout = new LayoutEngine();
					ScaledLayout.Layout(layout, this);
					layout = ScaledLayout;
				}

				IppGBufferSpec spec = para.GBuffer & (IppGBufferSpec.Colors | IppGBufferSpec.Depth);
				bool dummyReqTiles;

				if (AA != null)
					spec |= Layer3DRoot.SpecFromReq(AA.RenderRequirements, context, out dummyReqTiles) & (IppGBufferSpec.usePostTransform | IppGBufferSpec.useAutoTonemap);
				else
					spec |= Layer3DRoot.SpecFromReq(RenderRequirements.None, context, out dummyReqTiles) & (IppGBufferSpec.usePostTransform | IppGBufferSpec.useAutoTonemap);

				Builder.IsHdr = (para.Requirements & RenderRequirements.RequireHdr) != 0;
				Builder.Begin();

				Builder.NewState();
				Builder.Current.ModeRender(IppSampleMode.Single, spec, -1);
				Builder.Current.OutputSizeAbs(outinfo.SizeX, outinfo.SizeY);

				if (dummyReqTiles)
					Builder.CustomResolve();

				Builder.NewHead(IppSampleMode.Monobuffer, false, false);
				Builder.Current.HeadDefault();

				if (AA != null)
					AA.Add3dEffects(Builder, layout, delegate() { });

				if (FX != null)
				{
					foreach (PgIppEffect e in FX.Items)
					{
						if (e != null)
							e.CreateIPP(Builder, layout, delegate() { });
					}
				}

				Builder.End(Engine);

				Builder.FinalOutput(outputtex);

				return Engine.Engine;
			}
			#endregion

			/// <summary>
			/// Order matters: the texture is sized and possibly recreated, the effect engine is
			/// created or dropped, the replay is recorded, effects are built, and only then are
			/// texture, filter, world and clip-plane state pushed for Restore to undo.
			/// </summary>
			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				restoreTex = false;
				// Viewport
				Rect viewport = new Rect();
				EngineApi.GetViewport(ref viewport);
				// For example, a 1920-pixel viewport at Half resolution gives a 960-pixel texture;
				// the minimum is 1.
				int width = Math.Max(1, viewport.SizeX / TextureSizeDivider);
				int height = Math.Max(1, viewport.SizeY / TextureSizeDivider);

				if (MirrorTex != null)
					if (MirrorTex.Texture.SizeX != width || MirrorTex.Texture.SizeY != height)
						ReloadTexture = true;
				if (ReloadTexture)
				{
					MirrorNode mirror = Linkable as MirrorNode;

					if (RecReplay.Mode == RecordingReplayMode.Custom && mirror != null)
					{
						BeginRecordingPara para = new BeginRecordingPara();
						EngineApi.GetCurrentRecordingPara(ref para);

						CreateTexturePara info = new CreateTexturePara()
						{
							Flags = CreateTextureFlag.RenderTarget | CreateTextureFlag.Label | 
														CreateTextureFlag.ShaderResource,
							SizeX = width,
							SizeY = height
						};



						// The texture format follows the recording's colour buffer precision;
						// unknown specs fall back to 32-bit BGRA.
						switch (para.GBuffer & IppGBufferSpec.Colors)
						{
							case IppGBufferSpec.Colors8:
								info.Format = PixelFormat.Pixel_32_BGRA;
								break;
							case IppGBufferSpec.Colors11:
								info.Format = PixelFormat.Pixel_32_f_R11G11B10;
								break;
							case IppGBufferSpec.Colors16:
								info.Format = PixelFormat.Pixel_64_f_RGBA;
								break;
							default:
								info.Format = PixelFormat.Pixel_32_BGRA;
								break;
						}

						info.Mipmaps = 1;
						info.Gamma = (para.Requirements & RenderRequirements.RequireHdr) != 0
										   ? GammaEnum.GammaSRgbSlow
										   : GammaEnum.GammaLinear;

						// An existing texture is reused unless its size, format or gamma differs,
						// which avoids reallocating it on every reload.
						bool create = true;
						if (MirrorTex != null)
						{
							create = false;
							if (info.SizeX != MirrorTex.Texture.Info.SizeX)
								create = true;
							if (info.SizeY != MirrorTex.Texture.Info.SizeY)
								create = true;
							if (info.Format != MirrorTex.Texture.Info.Format)
								create = true;
							if (info.Gamma != MirrorTex.Texture.Info.Gamma)
								create = true;
						}

						if (create)
						{
							MirrorTex = (VResTexture)renderer.ResourceManager.GetResource(
								mirror, MirrorTex, CreateTextureRG.Singleton,
								new CreateTexturePS(info, mirror.ID), device);
							mirror.UpdateTexture(MirrorTex);
						}
					}
					else
					{
						// Leaving effect mode disposes the texture and clears the published
						// outputs.
						if (MirrorTex != null)
						{
							MirrorTex.Dispose();
							MirrorTex = null;
							mirror.UpdateTexture(MirrorTex);
						}
					}

					ReloadTexture = false;
				}

				// The engine is created lazily and destroyed when no longer needed;
				// RecReplay.IppEngine is zero whenever no engine exists.
				if (RecReplay.Mode == RecordingReplayMode.Custom && NeedsIpp(context))
				{
					if (Engine == null)
						Engine = new Zalrafen.Kernel.Engine.IppEngine();
					if (Builder == null)
						Builder = new IppBuilder();
					RecReplay.IppEngine = Engine.Engine;
				}
				else
				{
					if (Engine != null)
					{
						Engine.Destroy();
						Engine = null;
					}
					RecReplay.IppEngine = IntPtr.Zero;
				}

				RecReplay.ClusterClock = renderer.ClusterFrameCounter;
				RecReplay.Texture = MirrorTex != null ? MirrorTex.Texture.Handle : TextureHandle.Null;

				EngineApi.RecordReplay2(ref RecReplay);

				if (RecReplay.Mode == RecordingReplayMode.Custom && MirrorTex != null)
				{
					if (Engine != null)
						ScanEffects(RecReplay.Texture, context);

					// Binds the mirror texture to the next texture stage; restoreTex tells Restore
					// whether this binding must be undone.
					restoreTex = device.VRS.Texture.Setup(VTextureStage.Next, MirrorTex.Texture, TexState, TexSampler);

                    ReportOverflowError(restoreTex);


				}

				// Saves the device's replay filter for Restore. The rank bits are applied only
				// when Filter produced one.
				OldFilterMask = device.GfxState.ReplayFilterMask;
				OldFilterValue = device.GfxState.ReplayFilterValue;
				ReplayFilter rankMasks = ReplayFilter.RankMask1 | ReplayFilter.RankMask2 | ReplayFilter.RankMask4 | ReplayFilter.RankMask8;
				if ((RecReplay.Filter & rankMasks) != 0)
					device.GfxState.ChangeReplayFilter(RecReplay.Filter & rankMasks, ReplayFilterChange.SetEverything);

				device.VRS.World.Setup(this);

				// In design mode, an effect-mode mirror with no DepBlocking entries logs a
				// design-only warning once.
				if (Linkable.DesignMode)
				{
					MirrorNode cType = Linkable as MirrorNode;
					if (cType.noRectMessageShown == false)
					{
						if (DepBlocking == null || DepBlocking.Count == 0)
						{
							if (cType.Mirror is PgMirrorEffect)
							{
								cType.noRectMessageShown = true;
								VLog.Warning(Linkable, SR.E20708, VPopup.DesignOnly);
							}
						}
					}
				}

				// Enables the slot pushed in IRecordingAbsNode.Setup in the clip-plane mask; the
				// previous mask is kept for Restore.
				if (needRestoreClipPlane)
				{
					OldClipPlaneMask = device.GfxState.ClipPlaneMask;
					device.GfxState.ClipPlaneMask |= (byte)(1 << ClipPlaneIndex);
				}
				//Fehlercheck rendering
				HandleTextureOverflow();
				return true;
			}

			byte OldClipPlaneMask;

			private ReplayFilter OldFilterMask, OldFilterValue;
			bool restoreTex;
			/// <summary>
			/// Undoes Setup's state: replay filter, texture stage and clip-plane mask. It draws
			/// bounding boxes or the editing overlay when the renderer asks for them, then restores
			/// the world.
			/// </summary>
			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				device.GfxState.ReplayFilterMask = OldFilterMask;
				device.GfxState.ReplayFilterValue = OldFilterValue;

				if (restoreTex)
				{
					device.VRS.Texture.Restore();
					restoreTex = false;
				}

				if (needRestoreClipPlane)
					device.GfxState.ClipPlaneMask = OldClipPlaneMask;

				if ((renderer.RenderFlags & VRenderFlags.ShowBoundingBoxes) != 0)
					device.RenderAbsBoundingBoxes(device, this);

				if ((renderer.InRendererEditModeFlags & VRendererEditModeFlags.EditModeActive) != 0)
					device.RenderSceneEditingOverlay(this);

				device.VRS.World.Restore();
			}
			#endregion
		}
		#endregion

		#region IABSBoundingBox

		/// <summary>
		/// A blocked node reports false with default data. Otherwise the box is empty with no
		/// flags, so the mirror contributes no extent; inactive nodes also clear haveBB.
		/// </summary>
		public bool GetBoundingBoxData(ref BBData bbData)
		{
			if (__blocked)
			{
				haveBB = false;
				bbData = new BBData();
				return false;
			}

			bbData.V1 = Vector3Ex.Empty;
			bbData.V2 = Vector3Ex.Empty;
			bbData.V3 = Vector3Ex.Empty;
			bbData.Flags = AbsBBFlags.None;
			bbData.Type = AbsBoundingBoxType.Axis;

			if (__inactive)
			{
				haveBB = false;
				return true;
			}

			if (!haveBB)
			{
				haveBB = true;
			}

			return true;
		}

		protected bool haveBB;
		#endregion

		#region ILocalTransform

		/// <summary>
		/// Inactive nodes report identity. X and Y return the fixed rotations, and Z returns
		/// identity flagged as such; any other axis value returns identity not flagged.
		/// </summary>
		public SlimDX.Matrix GetLocalMatrix(out bool isIdentity)
		{
			if (__inactive)
			{
				isIdentity = true;
				return SlimDX.Matrix.Identity;
			}
			isIdentity = false;
			SlimDX.Matrix result = SlimDX.Matrix.Identity;
			switch ((MirrorAxis)_Axis.Value)
			{
				case MirrorAxis.X:
					result = MAxisX;
					break;
				case MirrorAxis.Y:
					result = MAxisY;
					break;
				case MirrorAxis.Z:
					isIdentity = true;
					break;
				default:
					break;
			}
			return result;
		}

		#endregion
		#region PropertyGroup

		/// <summary>
		/// Base of the two mirror modes; it adds only its own version marker to serialization.
		/// </summary>
		[MetaData]
		public abstract class PgMirrorType : PropertyGroup
		{
			public PgMirrorType(IGroupProperty groupProperty, PropertyGroupPreset preset)
				: base(groupProperty, preset)
			{
			}
			protected override void CreateMembers()
			{
				base.CreateMembers();
			}
			protected override void Serialize(ISerializer serializer, StreamingContext context)
			{
				base.Serialize(serializer, context);
				serializer.WriteVersion(1);
			}
			protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
			{
				base.Deserialize(deserializer, context);
				deserializer.ReadVersion(1);
			}
		}
		/// <summary>
		/// Mode with no settings; selecting it puts ABS into ApplyEffects replay with no texture.
		/// </summary>
		[MetaData]
		public class PgMirrorSimple : PgMirrorType
		{
			public override string StaticName
			{
				get { return DN; }
			}
			public override string DisplayName
			{
				get { return ""; }
			}
			public PgMirrorSimple(IGroupProperty groupProperty, PropertyGroupPreset preset)
				: base(groupProperty, preset)
			{
			}
			protected override void CreateMembers()
			{
				base.CreateMembers();
			}
			protected override void Serialize(ISerializer serializer, StreamingContext context)
			{
				base.Serialize(serializer, context);
				serializer.WriteVersion(1);
			}
			protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
			{
				base.Deserialize(deserializer, context);
				deserializer.ReadVersion(1);
			}
		}

		/// <summary>
		/// Mode that renders the reflection into a texture with a resolution divider, opacity,
		/// alpha handling, anti-aliasing and a list of post-processing effects.
		/// </summary>
		[MetaData]
		public class PgMirrorEffect : PgMirrorType
		{
			#region BaseProperties
			protected VInt32 _Resolution;
			protected VSingle _Visibility;
			protected VBoolean _UseAlpha;
			protected VGroupProperty<PgAntiAliasing> _AntiAliasing;
			protected VGroupPropertyList<PgIppEffect> _FX;

			public override string StaticName
			{
				get { return DN; }
			}
			public override string DisplayName
			{
				get { return ""; }
			}
			#endregion

			#region Properties
			/// <summary>
			/// Set the Size of the Texture
			/// </summary>
			[Sort(21, 2)]
			[VCategory("Rendertarget")]
			[DefaultValue(0)]
			[Visual(VisualFlag.RepaintAll)]
			public ResolutionEnum Resolution
			{
				get { return (ResolutionEnum)_Resolution.Value; }
				set { _Resolution.SetValue((int)value); }
			}

			/// <summary>
			/// Controls the visibility
			/// </summary>
			[Sort(22, 2)]
			[VCategory("Rendertarget")]
			[DefaultValue(100f)]
			[MinMax(0.0f, float.MaxValue, .1f)]
			[Percentage]
			public float Visibility
			{
				get { return _Visibility.Value; }
				set { _Visibility.SetValue(value); }
			}

            // Use for an alpha channel in texture rendering.
            [Sort(23, 2)]
            [VCategory("Rendertarget")]
            [DefaultValue(false)]
            public bool UseAlpha
            {
                get { return _UseAlpha.Value; }
                set { _UseAlpha.SetValue(value); }
            }

			/// <summary>
			/// Antialiasing implementatipon
			/// </summary>
			[PropertyGroupOption("AVConfig", typeof(PgNoaa), typeof(PgMsaa), typeof(PgFxaa))]
			[Sort(24, 2)]
			[VCategory("Rendertarget")]
			[VBindable(VBindableSupport.None)]
			public PgAntiAliasing AntiAliasing
			{
				get { return _AntiAliasing.Value; }
				set { _AntiAliasing.SetValue(value); }
			}

			/// <summary>
			/// Image based effects after rendering
			/// </summary>
			[PropertyGroupOption(new Type[]
			{
				// Masks
				typeof(PropertyGroupOptionBreak), typeof(PgIppMaskedGroup),   typeof(PgIppMask), typeof(PgIppMaskVignette), typeof(PgIppMaskBorder),
				// Color effects
				typeof(PropertyGroupOptionBreak), typeof(PgIppGray), typeof(PgIppInvert), typeof(PgIppLiftGain), typeof(PgIppHSV), typeof(PgIppGain),
				// Effects
				typeof(PropertyGroupOptionBreak), typeof(PgIppDropshadow), typeof(PgIppMosaic2),typeof(PgIppBlur), typeof(PgIppGlare), typeof(PgIppCrashZoom), typeof(PgIppRgbNoise),
				typeof(PgIppDelay), typeof(PgIppPosterizeRGB), typeof(PgIppPosterizeHSV), typeof(PgIppEdgeDetect), typeof(PpIppColorDiffKey),
				// Distortion
				typeof(PropertyGroupOptionBreak), typeof(PgIppUvLens), typeof(PgIppUvRationalLens),typeof(PgIppUvDistort),typeof(PgIppUvChroma), typeof(PgIppUvBump), typeof(PgIppUvNoise), typeof(PgIppUvPolar), typeof(PgIppUvKaleidoscope) 
			}
			, Breaks = "Group/Masks;Color;+Effects;+Distortion", TableLayout = System.Windows.Forms.ToolStripItemDisplayStyle.Text, Label = "Effect")]
			[Sort(24, 2)]
			[VCategory("Postprocessing")]
			[VBindable(VBindableSupport.None)]
			public IGroupPropertyList<PgIppEffect> FX
			{
				get { return _FX.Value; }
			}
			#endregion

			public PgMirrorEffect(IGroupProperty groupProperty, PropertyGroupPreset preset)
				: base(groupProperty, preset)
			{
			}
            protected override void CreateMembers()
            {
                base.CreateMembers();
                // All members are created in group A, so edits reach ValidateComponent2's
                // recording branch.
                _Resolution = new VInt32(BGroup.A, Component, (int)ResolutionEnum.Full) { Favored = true };
                _Visibility = new VSingle(BGroup.A, Component, 100f) { Favored = true };
                _AntiAliasing = new VGroupProperty<PgAntiAliasing>(this, BGroup.A);
                _FX = new VGroupPropertyList<PgIppEffect>(this, BGroup.A);
                _UseAlpha = new VBoolean(BGroup.A, Component, false) { Favored = true };
            }
			/// <summary>
			/// UseAlpha is written last because version 2 appended it; Deserialize depends on this
			/// order.
			/// </summary>
			protected override void Serialize(ISerializer serializer, StreamingContext context)
			{
				base.Serialize(serializer, context);
				serializer.WriteVersion(2);
				serializer.Write(_Resolution);
				serializer.Write(_Visibility);
				serializer.Write(_AntiAliasing);
				serializer.Write(_FX);
                serializer.Write(_UseAlpha);
			}
			protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
			{
				base.Deserialize(deserializer, context);
				int version = deserializer.ReadVersion(2);
				_Resolution = (VInt32)deserializer.ReadObject();
				_Visibility = (VSingle)deserializer.ReadObject();
				_AntiAliasing = (VGroupProperty<PgAntiAliasing>)deserializer.ReadObject();
				_FX = (VGroupPropertyList<PgIppEffect>)deserializer.ReadObject();
                if (version >= 2)
                    _UseAlpha = (VBoolean)deserializer.ReadObject();
                else
                    _UseAlpha = new VBoolean(BGroup.A, Component, false) { Favored = true }; 
			}

			/// <summary>
			/// Adds group pg to the groups being validated whenever this group validates.
			/// </summary>
			public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
			{
				groups |= BGroup.pg;
			}

			/// <summary>
			/// Full, Half and Quarter map to texture dividers 1, 2 and 4 in Validate2.
			/// </summary>
			public enum ResolutionEnum
			{
				Full,
				Half,
				Quarter
			}



			/// <summary>
			/// Clears the anti-aliasing selection and sets visibility 50 at full resolution; the
			/// existing FX list is left unchanged.
			/// </summary>
			internal static PropertyGroupPreset<PgMirrorEffect> PRESET_FULL =
				new PropertyGroupPreset<PgMirrorEffect>("Full", delegate(PgMirrorEffect pg)
												 			{
																pg._AntiAliasing.SelectPreset(null, null, MigrationData.None);
																pg.Visibility = 50;
																pg.Resolution = ResolutionEnum.Full;
															});

			/// <summary>
			/// Half resolution with no anti-aliasing, and the FX list replaced by a single blur.
			/// </summary>
			internal static PropertyGroupPreset<PgMirrorEffect> PRESET_FAST_BLUR =
				new PropertyGroupPreset<PgMirrorEffect>("Fast Blur", delegate(PgMirrorEffect pg)
                                {
                                    pg._AntiAliasing.SelectPreset<PgNoaa>(null);
                                    pg.Visibility = 50;
                                    pg.Resolution = ResolutionEnum.Half;

                                    pg.FX.RemoveAll();
                                    pg.FX.Add<PgIppBlur>(null);
                                });


			/// <summary>
			/// Same as the fast blur preset but at full resolution.
			/// </summary>
			internal static PropertyGroupPreset<PgMirrorEffect> PRESET_HQ_BLUR =
				new PropertyGroupPreset<PgMirrorEffect>("High Quality Blur", delegate(PgMirrorEffect pg)
                                {
                                    pg._AntiAliasing.SelectPreset<PgNoaa>(null);
                                    pg.Visibility = 50;
                                    pg.Resolution = ResolutionEnum.Full;

                                    pg.FX.RemoveAll();
                                    pg.FX.Add<PgIppBlur>(null);
                                });

			/// <summary>
			/// Preset list in the order Full, Fast Blur, High Quality Blur.
			/// </summary>
			internal static readonly IEnumerable<PropertyGroupPreset> PRESETS =
				new PropertyGroupPreset[]
										{
											PRESET_FULL,
											PRESET_FAST_BLUR,
											PRESET_HQ_BLUR
										};
		}

		
		/// <summary>
		/// Axis whose perpendicular plane is used as the mirror; the constructor's default is Y.
		/// </summary>
		public enum MirrorAxis
		{
			X,
			Y,
			Z
		}

		/// <summary>
		/// A, B, C and D select rank masks 1, 2, 4 and 8, and their numeric value is the clamped
		/// index into the clip-plane filter array.
		/// </summary>
		public enum MirrorFilter
		{
			A, B, C, D
		}


		#endregion
	}
	#endregion
}
