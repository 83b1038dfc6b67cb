/*
 * Layer3DRoot is the root object of a 3D layer. It holds the layer's camera definition, default
 * camera and light settings, render engine and post effects as grouped properties, and it
 * serializes them with versioned upgrades. Scene scanning creates its nested ABS node.
 * ABS.Validate2 asks GetCameraInfo for a CameraInfo, derives the view and projection matrices, and
 * writes the distortion and self-motion state back to the root. ABS.Setup and ABS.Restore then
 * bracket the layer's drawing by pushing device state and putting it back in reverse order. The
 * root also keeps free-flight camera caches, 64 per-frame 3D mask slots and per-group indices of
 * named recording filters, which ABS and other callers read.
 */
using System;
using SlimDX;
using System.Linq;
using System.Drawing;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Vector3 = SlimDX.Vector3;
using Zalrafen.Kernel.Sys;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.Serialization;
using D3D = SlimDX.Direct3D9;
using Zalrafen.Kernel.Tools;

using Zalrafen.Config;
using Zalrafen.Basics;
using static Zalrafen.Basics.Camera;

using Atalasoft.dotImage.WinForms;
using Atalasoft.dotImage.Lib;
using static Zalrafen.Kernel.Layers.Layer3D;
using Zalrafen.Kernel.Layers;
using Zalrafen.OSC;
using Zalrafen.Remoting4;
using static Zalrafen.Kernel.Sys.AbsTree;
using static Zalrafen.Kernel.Sys.VScene;

namespace Zalrafen.Kernel.Layers {
	[MetaDataAttribute()]
	public class Layer3DRoot : VSingleLinkable, IVContainerRoot, IValueGenerator, IDynamicIcon, IUriLoader
	{

		#region Enums / Flags

		/// <summary>
		/// Each setting group occupies its own bits and is read by ANDing with its mask and
		/// comparing for equality. Projection uses 0x300, relation uses 0xE and relation area uses
		/// 0xC00.
		/// </summary>
		[Flags, GroupName((int)DefaultCameraSettings.ProjectionMask, "Projection"), GroupName((int)DefaultCameraSettings.RelationMask, "XY Relation"), GroupName((int)DefaultCameraSettings.RelationAreaMask, "Relation Area")]
		public enum DefaultCameraSettings
		{
			[Browsable(false)]
			ProjectionMask = ProjectionPerspective | ProjectionOrthogonal,
			[GroupFlags((int)ProjectionMask, true, DisplayName = "Perspective")]
			ProjectionPerspective = 0x00000100,     // For performance reasons ProjectionMask needs to be 0x00000300
			[GroupFlags((int)ProjectionMask, true, DisplayName = "Orthogonal")]
			ProjectionOrthogonal = 0x00000200,

			[Browsable(false)]
			RelationMask = RelationNone | RelationLayer | RelationProject | RelationDevice,
			[GroupFlags((int)RelationMask, true, DisplayName = "None")]
			RelationNone = 0x00000002,              			// For performance reasons RelationMask needs to be 0x0000000E
			[GroupFlags((int)RelationMask, true, DisplayName = "Layer")]
			RelationLayer = 0x00000004,     				// Fit Layer
			[GroupFlags((int)RelationMask, true, DisplayName = "Project")]
			RelationProject = 0x00000006,                 			// Fit Project
			[GroupFlags((int)RelationMask, true, DisplayName = "Device")]
			RelationDevice = 0x00000008,                			// Fit Device

			[Browsable(false)]
			RelationAreaMask = RelationAreaScreen | RelationAreaLayer,
			[GroupFlags((int)RelationAreaMask, true, DisplayName = "Screen")]
			RelationAreaScreen = 0x00000400,        			// For performance reasons RelationAreaMask needs to be 0x00000C00
			[GroupFlags((int)RelationAreaMask, true, DisplayName = "Layer")]
			RelationAreaLayer = 0x00000800,

			/// <summary>
			/// The alignment groups are hidden in the property grid, but they are still set by the
			/// version 7 upgrade in Deserialize. AlignmentHRight (0xC0) is Left|Center, so it must
			/// also be compared after masking.
			/// </summary>
			[Browsable(false)]
			AlignmentHMask = 0xC0,
			[Browsable(false), GroupFlags((int)AlignmentHMask, true, DisplayName = "Left")]
			AlignmentHLeft = 0x00000040,
			[Browsable(false), GroupFlags((int)AlignmentHMask, true, DisplayName = "Center")]
			AlignmentHCenter = 0x00000080,
			[Browsable(false), GroupFlags((int)AlignmentHMask, true, DisplayName = "Right")]
			AlignmentHRight = 0x000000C0,

			[Browsable(false)]
			AlignmentVMask = 0x30,
			[Browsable(false), GroupFlags((int)AlignmentVMask, true, DisplayName = "Top")]
			AlignmentVTop = 0x00000010,
			[Browsable(false), GroupFlags((int)AlignmentVMask, true, DisplayName = "Center")]
			AlignmentVCenter = 0x00000020,
			[Browsable(false), GroupFlags((int)AlignmentVMask, true, DisplayName = "Bottom")]
			AlignmentVBottom = 0x00000030,
		}

		#endregion


		#region Fields
		/// <summary>
		/// Holds 64 mask slots, indexed 0..63. The array is created on the first SetMask3D call and
		/// cleared by DisableAllMasks3D at the end of each ABS.Restore, so masks only live for one
		/// render pass of this root.
		/// </summary>
		Mask3D[] masks3D;

		protected VGroupProperty<LayerCameraDefinition> _Camera;
		private VInt32 _DefaultCamera = null;
		protected VInt32 _DefaultLight = null;
		protected VGroupProperty<Pg3DEngine> _Engine;
		protected VGroupProperty<PgAo> _AmbientOcclusion = null;
		protected VGroupProperty<PgDepthOfField> _DepthOfField;
		protected VGroupProperty<PgBloom> _Bloom;
		protected VGroupProperty<PgIblf> _ImageBasedLensFlare;
		protected VGroupProperty<PgAntiAliasing> _AntiAliasing;

		public enum EngineType
		{
			Legacy,
			AdvancedLegacyFalloff,
			AdvancedLinearFalloff,
			Hdr,
			Pbr,
			StandardLegacyFalloff
		}


		protected bool _useFreeFlight = false;
		/// <summary>
		/// The free-flight camera matrices and eyepoint are copied from renderer.FreeFlightCamera
		/// in FreeFlightAction and PrepareFreeFlight. GetCameraInfo returns them in place of the
		/// layer camera while free flight is active and valid.
		/// </summary>
		Matrix FreeFlightView;
		Matrix FreeFlightProjection;
		/// <summary>
		/// Starts true so that the first PrepareFreeFlight after free flight is enabled re-syncs
		/// the free-flight camera from the real camera.
		/// </summary>
		private bool layoutChanged = true;
		private IDesignEyepoint FreeFlightDesignEyepoint;

		/// <summary>
		/// The final projection matrix, including the pixel-space correction, is stored here by
		/// ABS.Validate2 each time the projection is recomputed.
		/// </summary>
		protected Matrix44 cs2ss;
		private CameraInfo.Distortion lensDistortion;
		private float[] lensDistortionMap;

		/// <summary>
		/// Named filters are grouped by filter group. Both dictionaries are dropped together by
		/// ClearNamesFilters when the scene tree changes, and they are rebuilt as recording nodes
		/// register again during the scan.
		/// </summary>
		private Dictionary<RecodringNamedFilterGroup, HashSet<IRecordingNamedFilter>> namedFilters;
		/// <summary>
		/// For each group, maps each filter that has a unique name to that name and its index in
		/// the sorted order of names. CreateFilterIndicies produces this map, and the
		/// GetFilterIndex and GetFilterNames overloads read it.
		/// </summary>
		private Dictionary<RecodringNamedFilterGroup, Dictionary<IRecordingNamedFilter, KeyValuePair<string, int>>> filterIndicies;

		#endregion

		#region Properties

		internal TrackerRef<Tuple<Matrix44A, Matrix44A>> TeleportTracker { get; private set; }
		/// <summary>
		/// The tree and generation from the last full scan. AbsScanDown compares them with the
		/// incoming tree to decide whether to rebuild the nested render nodes.
		/// </summary>
		private AbsTree _lastAbsTree = null;

		/// <summary>
		/// Resets every slot to Mask3DFlags.None and drops its node reference. TryGetMask3D treats
		/// None as empty, so after this call it reports no mask for any index.
		/// </summary>
		internal void DisableAllMasks3D()
		{
			if (masks3D != null)
				for (int i = 0; i < 64; i++)
				{
					masks3D[i].Flags = Zalrafen.Basics.Mask3DFlags.None;
					masks3D[i].AbsNode = null;
				}
		}

		/// <summary>
		/// Writes all fields of one slot. An index outside 0..63 leaves the slots untouched and
		/// returns true.
		/// </summary>
		internal bool SetMask3D (int index, Zalrafen.Basics.Mask3DFlags flags, VTexture texture, ref Matrix44A matrix, ref Matrix33 mapping, ref VSamplerState sampler, AbsNode node, ulong frame)
		{
			bool isChanged = true;

			if (masks3D == null)
				masks3D = new Mask3D[64];

			if (index >= 0 && index < 64)
			{
				// Computed from the slot's previous contents before they are overwritten. It is
				// true when the slot was empty, was written in a different frame, or already held
				// this same node.
				isChanged = (masks3D[index].Flags == Mask3DFlags.None || masks3D[index].Frame != frame || masks3D[index].AbsNode == node);

				masks3D[index].Flags = flags;
				masks3D[index].Texture = texture;
				masks3D[index].Matrix = matrix;
				masks3D[index].Mapping = mapping;
				masks3D[index].Sampler = sampler;
				masks3D[index].AbsNode = node;
				masks3D[index].Frame = frame;
			}

			return isChanged;
		}

		internal bool TryGetMask3D(int index, out Mask3D mask)
		{
			// A slot counts as present only when it is in range and its flags are not None. In
			// every other case the caller gets a default Mask3D and false.
			if (masks3D != null && index >= 0 && index < 64 && masks3D[index].Flags != Mask3DFlags.None)
			{
				mask = masks3D[index];
				return true;
			}

			mask = new Mask3D();
			return false;
		}

		#region IVComponent implementation	 

		[Browsable(false)]
		public override bool Inactive
		{
			// Whatever value is assigned, the base state is forced to false, so the root can never
			// be made inactive. Blocked below behaves the same way.
			set
			{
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
		/// The name mirrors the parent layer and is null without a parent. Assignments are ignored,
		/// which matches CanChangeName returning false.
		/// </summary>
		public override string Name
		{
			get
			{
				if (Parent == null)
					return null;
				return Parent.Name;
			}
			set
			{
				
			}
		}

		public override bool CanChangeName
		{
			get { return false; }
		}

		bool IVContainerRoot.CanSelect
		{
			get { return true; }
		}

		protected override BGroup InputGroups
		{
			get { return BGroup.A | BGroup.K | BGroup.L | BGroup.Z | BGroup.PG; }
		}

		IVComponent[] IVContainerRoot.ForcedTreeSelection
		{
			get { return null; }
		}

		public override string GetToolTip()
		{
			return "*** Layer3DRoot ***";
		}

		#endregion

		/// <summary>
		/// After the normal scan, a DiveOut scan continues into the parent linkable, so a scan that
		/// starts at the root reaches the owning layer.
		/// </summary>
		internal override void ScanBack(ScanBackHandler scanBack, ScanBackMode mode, Object stateObject)
		{
			base.ScanBack(scanBack, mode, stateObject);
			if ((mode & ScanBackMode.DiveOut) != 0 && Parent != null)
				((VLinkable)Parent).ScanBack(scanBack, mode, stateObject);
		}
		#endregion

		#region CTOR / DISPOSE / Serialization


		/// <summary>
		/// Each grouped property is created before any preset is selected, and the preset-change
		/// handlers are attached first, so the camera and engine defaults selected at the end raise
		/// their events on a fully built object.
		/// </summary>
		internal Layer3DRoot(VSite site)
			: base(site, "", "Root")
		{
			TeleportTracker = new TrackerRef<Tuple<Matrix44A, Matrix44A>>(this);

			_Camera = new VGroupProperty<LayerCameraDefinition>(this, BGroup.A) { Favored = true };
			_Camera.PresetChanged += OnCameraPresetChanged;

			// The default camera is a perspective projection with no relation and the screen area,
			// which matches the DefaultValue attribute on DefaultCamera.
			_DefaultCamera = new VInt32(BGroup.A, this, (int)(DefaultCameraSettings.ProjectionPerspective | DefaultCameraSettings.RelationNone | DefaultCameraSettings.RelationAreaScreen)) { Favored = true };
			_DefaultLight = new VInt32(BGroup.A, this, (int)DefaultLights.Inclined) { Favored = true };
			_Engine = new VGroupProperty<Pg3DEngine>(this, BGroup.K) { Favored = true };
			_Engine.PresetChanged += _Engine_PresetChanged;
			_DepthOfField = new VGroupProperty<PgDepthOfField>(this, BGroup.A) { Favored = true };
			_Bloom = new VGroupProperty<PgBloom>(this, BGroup.A) { Favored = true };
			_AntiAliasing = new VGroupProperty<PgAntiAliasing>(this, BGroup.A) { Favored = true };
			_ImageBasedLensFlare = new VGroupProperty<PgIblf>(this, BGroup.A) { Favored = true };
			_AmbientOcclusion = new VGroupProperty<PgAo>(this, BGroup.A) { Favored = true };


			// Without these two calls, Camera and Engine would start without a selected preset.
			_Camera.SelectPreset(typeof(LayerCameraDefault), null, MigrationData.None);
			_Engine.SelectPreset<PgAdvanced3D>(null);

			// The inherited Inactive and Blocked properties are hidden because the overrides above
			// pin both of them to false.
			_Inactive.Hidden = true;
			_Blocked.Hidden = true;
		}



		protected override void Dispose(bool disposing)
		{
			_lastAbsTree = null;
			base.Dispose(disposing);
		}


		void _Engine_PresetChanged(object sender, VGroupProperty<Pg3DEngine>.PresetChangedEventArgs e)
		{
			// Refreshes the editors registered under the SETUP_DEPRECATED_TOOLBAR key rather than
			// this object, so toolbars that depend on the engine type update.
			Global.GLOBALBRIDGE?.RefreshEditors(SETUP_DEPRECATED_TOOLBAR, false);
		}

		#endregion

		#region Camera etc.

		[VBindable(VBindableSupport.None)]
		[PropertyGroupOption(typeof(LayerCameraDefault), typeof(LayerCameraABMode))]
		[Sort(10, 0)]
		public LayerCameraDefinition Camera
		{
			get { return _Camera.Value; }
			set { _Camera.SetValue(value); }
			
		}
		/// <summary>
		/// Runs when the camera definition switches preset, for example between LayerCameraDefault
		/// and LayerCameraABMode, because the new preset brings a new set of property descriptors
		/// that must be exposed again.
		/// </summary>
		private void OnCameraPresetChanged(object sender, VGroupProperty<LayerCameraDefinition>.PresetChangedEventArgs e)
		{
			foreach (var desc in Properties.OfType<VPropertyDescriptor>())
			{
				// This is just to update the Camera properties in VConfig from Camera to 3d and to work. 
				// There might be a better way to do this, but, this is at least a backwards compatible way to do it.
				if (desc.Name == "CameraCamera")
					desc.VProperty.Expose("Camera", "3D");
				if (desc.Name == "CameraCameraB")
					desc.VProperty.Expose("CameraB", "3D");
				if (desc.Name == "CameraAmount")
					desc.VProperty.Expose("Amount", "3D");
			}

			// Dependent layers are invalidated without their camera, then the editors are
			// refreshed so the grid shows the new preset's properties.
			InvalidateSlaveNodes(false);
			Global.GLOBALBRIDGE?.RefreshEditors(this, false);
		}

		/// <summary>
		/// Only a Layer3D parent is notified. Without a parent, or with a parent of any other type,
		/// this does nothing.
		/// </summary>
		private void InvalidateSlaveNodes(bool withAbsCamera)
		{
			if (Parent is Layer3D l)
				l.InvalidateSlaveNodes(withAbsCamera);
		}


		[VCategory("3D")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue(DefaultCameraSettings.ProjectionPerspective | DefaultCameraSettings.RelationNone | DefaultCameraSettings.RelationAreaScreen)]
		[Sort(20, 0)]
		public DefaultCameraSettings DefaultCamera
		{
			// The stored integer is cast to DefaultCameraSettings unchecked. Rendering does not
			// read this property directly: ValidateComponent2 copies it into defaultCameraSetting
			// on a BGroup.A validation.
			get { return (DefaultCameraSettings)_DefaultCamera.Value; }
			set { _DefaultCamera.SetValue((int)value); }

		}


		/// <summary>
		/// This copy is refreshed in ValidateComponent2 and read by GetCameraInfo. A new
		/// DefaultCamera value therefore has no effect until the next validation.
		/// </summary>
		private DefaultCameraSettings defaultCameraSetting;

		public enum DefaultLights
		{
			None = -1,
			Inclined = 0,
			Straight = 1,
		}
		/// <summary>
		/// This copy of DefaultLight is refreshed on a BGroup.A validation and passed to
		/// Lights.Reset in ABS.Setup.
		/// </summary>
		private DefaultLights defaultLight;


		[VCategory("3D")]
		[DefaultValue(DefaultLights.Inclined)]
		[Sort(25, 0)]
		public DefaultLights DefaultLight
		{
			get { return (DefaultLights)_DefaultLight.Value; }
			set { _DefaultLight.SetValue((int)value); }

		}


		[VBindable(VBindableSupport.None)]
		[PropertyGroupOption(typeof(PgAdvanced3D), typeof(PgEngineHDR), null, typeof(PgLegacy3D))]
		[Sort(30, 0)]
		public Pg3DEngine Engine {
			get { return _Engine.Value; }
			// SetValue reports whether the engine actually changed, and the toolbar refresh is
			// skipped when it did not.
			set { 
				var changed = _Engine.SetValue(value);
				if (changed)
					Global.GLOBALBRIDGE?.RefreshEditors(SETUP_DEPRECATED_TOOLBAR, false);
			}
		}

		public VGroupProperty<Pg3DEngine> EngineProperty { get { return _Engine; } }

		public bool IsHdrRendering { get => Engine is PgEngineHDR; }

		public bool IsLegacyRendering { get => Engine is PgLegacy3D; }

		/// <summary>
		/// True for the legacy engine, and also for the advanced engine when LegacyFallOff is set.
		/// It is false for HDR, PBR and any other engine.
		/// </summary>
		public bool IsLegacyOrLightRendering => IsLegacyRendering || Engine is PgAdvanced3D advanced && advanced.LegacyFallOff;

		/// <summary>
		/// Maps the engine object to the enum that ABS.Setup switches on. An advanced engine splits
		/// into two values by its LegacyFallOff flag, and an unrecognized or null engine falls back
		/// to AdvancedLinearFalloff.
		/// </summary>
		public EngineType GetEngineType()
		{
			if (Engine is PgLegacy3D)
				return EngineType.Legacy;
			else if (Engine is PgAdvanced3D)
				return (Engine as PgAdvanced3D).LegacyFallOff ? EngineType.AdvancedLegacyFalloff : EngineType.AdvancedLinearFalloff;
			else if (Engine is PgEngineHDR)
				return EngineType.Hdr;
			else if (Engine is PgEnginePBR)
				return EngineType.Pbr;

			return EngineType.AdvancedLinearFalloff;
		}


		[Sort(33, 0)]
		[VBindable(VBindableSupport.None)]
		[PropertyGroupOption("None", typeof(PgSsaoSimple))]
		public PgAo AmbientOcclusion {
			get { return _AmbientOcclusion.Value; }
			set { _AmbientOcclusion.SetValue(value); }
		}

		[VBindable(VBindableSupport.None)]
		[PropertyGroupOption("None", typeof(PgSimpleDof))]
		[Sort(50, 0)]
		public PgDepthOfField DepthOfField
		{
			get { return _DepthOfField.Value; }
			set { _DepthOfField.SetValue(value); }
		}

		[VBindable(VBindableSupport.None)]
		[PropertyGroupOption("None", typeof(PgBloomSimple))]
		[Sort(50, 0)]
		public PgBloom Bloom
		{
			get { return _Bloom.Value; }
			set { _Bloom.SetValue(value); }
		}

		[VBindable(VBindableSupport.None)]
		[PropertyGroupOption("None", typeof(PgIblfSimple))]
		[Sort(55, 0)]
		public PgIblf ImageBasedLensFlare
		{
			get { return _ImageBasedLensFlare.Value; }
			set { _ImageBasedLensFlare.SetValue(value); }
		}

		[VBindable(VBindableSupport.None)]
		[PropertyGroupOption("AVConfig", null, typeof(PgNoaa), typeof(PgMsaa), typeof(PgFxaa))]
		[Sort(60, 0)]
		public PgAntiAliasing AntiAliasing
		{
			get { return _AntiAliasing.Value; }
			set { _AntiAliasing.SetValue(value); }
		}

		#endregion

		//--------------------------------------------------------------------------------

		#region FreeFlightCamera

		public bool? IsFreeFlightMaster 
		{ 
			// Returns true when this root itself has free flight on. It returns false when the
			// effective camera root reached through the camera definition has it on, and null
			// otherwise. It reads the field directly, so the machine mode does not matter here.
			get
			{
				if (_useFreeFlight)
					return true;

				if (Camera.GetEffectiveCameraRoot()._useFreeFlight)
					return false;

				return null;
			}
		}

		public bool UseFreeFlight
		{
			get 
			{
				// Outside the DesktopVirtual machine mode the getter always returns false,
				// whatever value the field holds.
				if (MachineManager.Local.Mode != Remoting4.MachineMode.DesktopVirtual)
					return false;

				return _useFreeFlight; 
			}

			set 
			{
				// Editors are refreshed only on a real change, but BGroup.A is invalidated on
				// every assignment so the camera is re-validated.
				if (_useFreeFlight != value)
				{
					_useFreeFlight = value;
					Global.GLOBALBRIDGE?.RefreshEditors(this, false);
				}
				Invalidate(BGroup.A); 
			}
		}


		/// <summary>
		/// Becomes true once FreeFlightAction has copied the real camera into the free-flight
		/// camera. It is cleared by a reset and by ABS.Setup outside edit mode.
		/// </summary>
		public bool FreeFlightValid { get; private set; }

		#endregion

		#region Serialization

		/// <summary>
		/// The field order written here must match the read order in Deserialize exactly. The zero
		/// Vector3, the three zero floats and the empty Matrix are still written so that older and
		/// newer streams keep the same layout, and Deserialize reads and discards them.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(9);//--------------------------------------

			serializer.Write(_Camera);
			serializer.WriteStruct(new Vector3());
			serializer.Write(0f);
			serializer.Write(0f);
			serializer.Write(0f);
			serializer.WriteStruct(new Matrix());
			serializer.Write(_DefaultCamera);
			serializer.Write(_Engine);
			serializer.Write(_Bloom);
			serializer.Write(_AntiAliasing);
			serializer.Write(_DefaultLight);
			serializer.Write(_DepthOfField);
			serializer.Write(_ImageBasedLensFlare);
			serializer.Write(_AmbientOcclusion);

			//--------------------------------------
			// EVERY time you change this, increment the version. 
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			int version = deserializer.ReadVersion(9);//--------------------------------------

			// The values read here are new property instances that replace the ones built in the
			// constructor. OnDeserialization attaches the event handlers to them.
			_Camera = ((VGroupProperty<LayerCameraDefinition>)deserializer.ReadObject());
			deserializer.ReadStruct<Vector3>();
			deserializer.ReadSingle();
			deserializer.ReadSingle();
			deserializer.ReadSingle();
			deserializer.ReadStruct<Matrix>();
			_DefaultCamera = (VInt32)deserializer.ReadObject();
			_Engine = (VGroupProperty<Pg3DEngine>)deserializer.ReadObject();
			// Streams before version 9 contain a tone-mapping property right after the engine. It
			// is handed to the HDR engine once links are resolved, and it is disposed if the
			// engine is not HDR or does not accept it.
			if (version < 9)
            {
				var need = (VGroupProperty<PgToneMapping>)deserializer.ReadObject();
				deserializer.AddDeserializationCallback(DeserializationCallbackRank.OnResolvingLinksAndBindings, (o) =>
                {
					if ((Engine as PgEngineHDR)?.ImportToneMapping(o as VGroupProperty<PgToneMapping>) != true)
						(o as IDisposable)?.Dispose();
				}, need);
			}
			// Every property added in a later version is read only when the stream is at least
			// that version. Otherwise a fresh default is created, so the read position stays
			// aligned with what was written.
			if (version >= 2)
				_Bloom = (VGroupProperty<PgBloom>)deserializer.ReadObject();
			else
				_Bloom = new VGroupProperty<PgBloom>(this, BGroup.A) { Favored = true };

			if (version >= 3)
				_AntiAliasing = (VGroupProperty<PgAntiAliasing>)deserializer.ReadObject();
			else
				_AntiAliasing = new VGroupProperty<PgAntiAliasing>(this, BGroup.A) { Favored = true };

			if (version >= 4)
				_DefaultLight = (VInt32)deserializer.ReadObject();
			else
				_DefaultLight = new VInt32(BGroup.A, this, (int)DefaultLights.Inclined) { Favored = true };


			if (version >= 5)
				_DepthOfField = (VGroupProperty<PgDepthOfField>)deserializer.ReadObject();
			else
				_DepthOfField = new VGroupProperty<PgDepthOfField>(this, BGroup.A) { Favored = true };

			if (version >= 6)
				_ImageBasedLensFlare = (VGroupProperty<PgIblf>)deserializer.ReadObject();
			else
				_ImageBasedLensFlare = new VGroupProperty<PgIblf>(this, BGroup.A) { Favored = true };

			// The callback runs when links and bindings are resolved, after _DefaultCamera has
			// been read. For version 6 and below, a stored value of 1 becomes perspective, screen
			// area, centered alignment and RelationProject; any other value gets RelationNone.
			if (version < 7)
			{
				deserializer.AddDeserializationCallback(DeserializationCallbackRank.OnResolvingLinksAndBindings, (o) =>
				{
					// Upgrade for default camera setting
					var camera = DefaultCameraSettings.ProjectionPerspective | DefaultCameraSettings.RelationAreaScreen |
								 DefaultCameraSettings.AlignmentHCenter | DefaultCameraSettings.AlignmentVCenter;
					camera |= (_DefaultCamera.Value == 1) ? DefaultCameraSettings.RelationProject : DefaultCameraSettings.RelationNone;
					_DefaultCamera.Value = (int)camera;
				}, null);
			}
			else if (version <= 8)
			{
				deserializer.AddDeserializationCallback(DeserializationCallbackRank.OnResolvingLinksAndBindings, (o) =>
				{
					// Upgrading for default camera setting that didn't have a relation area
					if ((_DefaultCamera.Value & (int)(DefaultCameraSettings.RelationAreaMask)) == 0)
						_DefaultCamera.Value |= (int)(DefaultCameraSettings.RelationAreaScreen);
				}, null);
			}

			if (version >= 8)
				_AmbientOcclusion = (VGroupProperty<PgAo>)deserializer.ReadObject();
			else
				_AmbientOcclusion = new VGroupProperty<PgAo>(this, BGroup.A) { Favored = true };
		}

		protected override void OnDeserialization(Object sender)
		{
			base.OnDeserialization(sender);

			// The teleport tracker is created again here, because the constructor is the only
			// other place that creates one.
			TeleportTracker = new TrackerRef<Tuple<Matrix44A, Matrix44A>>(this);

			_Camera.PresetChanged += OnCameraPresetChanged;
			_Engine.PresetChanged += _Engine_PresetChanged;
			_Inactive.Hidden = true;
			_Blocked.Hidden = true;
		}

		#endregion

		#region Component

		/// <summary>
		/// The base class validates first, and the camera inside it is validated before this code
		/// runs. The result of the base call is returned unchanged.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			BGroup result = base.ValidateComponent2(renderer, device, groups);

			// On a BGroup.Z validation, dependent layers are invalidated together with their
			// camera when the camera moves by itself. The view, projection and camera groups of
			// this root's render nodes are always invalidated.
			if (groups.HasFlag(BGroup.Z))//Camera is validated first.
			{
				if (IsSelfMoving)
					InvalidateSlaveNodes(true);
				if (absNodes != null)
					absNodes.Invalidate(AbsGroup.View | AbsGroup.Projection | AbsGroup.Camera);
			}

			if (groups.HasFlag(BGroup.A))//Camera props do not fall under any component groups.
			{
				// Takes the snapshots that rendering reads. Dependent layers are invalidated as
				// well, because their camera setup depends on these values.
				defaultCameraSetting = DefaultCamera;
				defaultLight = DefaultLight;
				InvalidateSlaveNodes(true);
			}

			return result;
		}
		#endregion

		#region FreeVirtualCamera

		/// <summary>
		/// Follows the camera definition to the root whose camera is actually used. That root is
		/// returned when its first render node integrates itself. Otherwise the search moves to the
		/// layer that owns the node blocking that integration root and repeats there. This root is
		/// returned when no such root or layer exists.
		/// </summary>
		public Layer3DRoot GetEffectiveCameraRoot()
		{
			Layer3DRoot camRoot = Camera.GetEffectiveCameraRoot();
			if (camRoot == null || camRoot.AbsNodeCount == 0)
				return this;

			var cam = camRoot.AbsNodes.Nodes[0] as ABS;

			if (cam.IntegrationRoot.Blocking == cam)
				return camRoot;

			var n = cam.IntegrationRoot.Blocking as AbsNodeBase;
			var l = LayerManager.GetLayerForComponent(n.Linkable.Parent as VComponent) as Layer3D;

			if (l != null)
				return l.RootNode.GetEffectiveCameraRoot();

			return this;

		}



		/// <summary>
		/// Only marks the flag while free flight is active. PrepareFreeFlight then re-syncs on its
		/// next call.
		/// </summary>
		public void OnLayoutChanged()
		{
			if (UseFreeFlight)
				layoutChanged = true;
		}

		/// <summary>
		/// Runs from ABS.Validate2 before the camera is read. It does work only once per layout
		/// change, and only while free flight is active and valid.
		/// </summary>
		public void PrepareFreeFlight(VRenderer renderer)
		{
			if (UseFreeFlight &&  FreeFlightValid)
			{
				if (layoutChanged)
				{ 
					// Temporarily update camera position to the backed up position when the layout has changed
					// only do this when the layout has changed, since that will give the best possible highest device resolution
					// i.e. pixel space might be unnecessarily low if camera is far away from screen
					var cam = renderer.FreeFlightCamera;
					// dontUseFreeFlight is true so the real camera is read, not the cached
					// free-flight matrices.
					var info = GetCameraInfo(null, true);
					// A zero determinant means the projection cannot be inverted. The free-flight
					// camera then keeps its current state, but the flag is still cleared and the
					// projection is re-cached.
					if (info.GetProjection(0).Determinant() != 0)	// "bad" camera info resulting in non-invertible projection matrix will also return a determinant of 0
						cam.FromCamera(info, true);

					layoutChanged = false;
					FreeFlightProjection = cam.ProjectionMatrix;
				}
			}
		}


		/// <summary>
		/// ActivateCamera toggles free flight. ResetToCamera turns it on and forces a fresh copy of
		/// the real camera. Any other action turns it on and returns true only if it was off
		/// before. None of these state changes happen while a render point is active.
		/// </summary>
		public bool FreeFlightAction(VRenderer renderer, FreeFlightCamActions action)
		{
            var rv = false;
			switch (action)
			{
				case FreeFlightCamActions.ActivateCamera:
					if (!renderer.RenderPointActive)
                    {
                        UseFreeFlight = !UseFreeFlight;
                        Invalidate(BGroup.A);
						rv = true;
					}
					break;

				case FreeFlightCamActions.ResetToCamera:
					if(!renderer.RenderPointActive)
					{ 
						UseFreeFlight = true;
					}
					// The valid flag is cleared even while a render point is active, so the copy
					// below runs whenever free flight is in use.
					FreeFlightValid = false;
					rv = true;
					break;

				default:
					rv = !UseFreeFlight;
					if (!renderer.RenderPointActive)
					{
						UseFreeFlight = true;
					}
					break;
			}

			var cam = renderer.FreeFlightCamera;
			// The first use after activation or a reset copies the real camera into the
			// free-flight camera. Without this, free flight would start from whatever pose the
			// free-flight camera last held.
			if (!FreeFlightValid && UseFreeFlight)
			{
				cam.FromCamera(GetCameraInfo(null, true), false);
				FreeFlightValid = true;
			}

			// The matrices and eyepoint are cached after every action, because GetCameraInfo reads
			// these fields and not the renderer's camera.
			FreeFlightProjection = cam.ProjectionMatrix;
			FreeFlightView = cam.ViewMatrix;
			FreeFlightDesignEyepoint = cam.DesignEyepoint;
			return rv;
		}

		#endregion

		#region Static Setup methods used from several other Engine classes

		/// <summary>
		/// Builds the G-buffer format from the render requirements in three independent parts:
		/// color precision, depth storage and depth multisampling. customResolve is true only when
		/// supersampling is not off and CustomResolve is requested.
		/// </summary>
		public static IppGBufferSpec SpecFromReq(RenderRequirements renderRequirements, VRenderContext context, out bool customResolve)
		{
			IppGBufferSpec spec = 0;
			// An HDR buffer request always gives Fp32 color. Otherwise the machine's highest RGB
			// format chooses, and any format not listed falls back to Fp16.
			if ((renderRequirements & RenderRequirements.HdrBuffer) != 0)
			{
				spec |= IppGBufferSpec.Fp32;
			}
			else
			{
				switch (MachineManager.LocalInternal.HighestRgbFormat)
				{
					case PixelFormat.Bpp1010102:
						spec |= IppGBufferSpec.A2B10G10R10;
						break;
					case PixelFormat.Bpp64:
						spec |= IppGBufferSpec.Fp32;
						break;
					case PixelFormat.Bpp161616:
						spec |= IppGBufferSpec.R11G11B10F;
						break;
					default:
						spec |= IppGBufferSpec.Fp16;
						break;
				}
			}

			// The depth view implies Z. A high deferred depth buffer gives Z alone. Any other case
			// uses D32.
			if ((renderRequirements & RenderRequirements.HighDeferredDepthComponentView) != 0)
			{
				spec |= IppGBufferSpec.DepthView;
				spec |= IppGBufferSpec.Z;
			}
			else if ((renderRequirements & RenderRequirements.HighDeferredDepthBuffer) != 0)
			{
				spec |= IppGBufferSpec.Z;
			}
			else
			{
				spec |= IppGBufferSpec.D32;
			}

			switch (renderRequirements & RenderRequirements.SupersampleMask)
			{
				case RenderRequirements.SupersampleOff:
					break;
				case RenderRequirements.SupersampleX2:
					spec |= IppGBufferSpec.DepthMS2;
					break;
				case RenderRequirements.SupersampleX4:
					spec |= IppGBufferSpec.DepthMS4;
					break;
				case RenderRequirements.SupersampleX8:
					spec |= IppGBufferSpec.DepthMS8;
					break;
				// A supersample value other than the four listed takes its multisampling from the
				// video output of the context's pipe. With a null context, or with any other
				// multisampling setting there, no multisample flag is added.
				default:
					if (context != null)
					{
						switch (MachineManager.LocalInternal[context.PipeIndex].GetVideoOut().Multisampling)
						{
							case Zalrafen.Config.AVConfigFile.CMultisampling.X2:
								spec |= IppGBufferSpec.DepthMS2;
								break;
							case Zalrafen.Config.AVConfigFile.CMultisampling.X4:
								spec |= IppGBufferSpec.DepthMS4;
								break;
							case Zalrafen.Config.AVConfigFile.CMultisampling.X8:
								spec |= IppGBufferSpec.DepthMS8;
								break;
						}
					}
					break;
			}


			customResolve = (((renderRequirements & RenderRequirements.SupersampleMask) != RenderRequirements.SupersampleOff) &&
							((renderRequirements & RenderRequirements.CustomResolve) != 0));

			return spec;
		}

		/// <summary>
		/// The engine's requirements are combined with those of each effect that is present and
		/// enabled. Bloom, the lens flare and lens distortion each add HDR lighting.
		/// </summary>
		public RenderRequirements GetRenderRequirements()
		{
			RenderRequirements requirements = Engine.GetRenderRequirements();

			if (Bloom != null && Bloom.IsEnabled)
				requirements |= RenderRequirements.HdrLighting;

			if (AmbientOcclusion != null && AmbientOcclusion.IsEnabled)
				requirements |= AmbientOcclusion.RenderRequirements;

			if (ImageBasedLensFlare != null && ImageBasedLensFlare.IsEnabled)
				requirements |= RenderRequirements.HdrLighting;

			if (DepthOfField != null && DepthOfField.IsEnabled)
				requirements |= DepthOfField.RenderRequirements;

			if (AntiAliasing != null && AntiAliasing.IsEnabled)
				requirements |= AntiAliasing.RenderRequirements;

			// These flags are set by ABS.Validate2, so the result reflects the last validated
			// camera.
			if (IsDistorting || IsDistortionMap)
				requirements |= RenderRequirements.HdrLighting;

			return requirements;
		}

		/// <summary>
		/// Set by ABS.Validate2 from the last CameraInfo, and forced false when the camera
		/// definition's LensDistortion is off.
		/// </summary>
		public bool IsDistorting
		{
			get;
			private set;
		}

		public bool IsDistortionMap
		{
			get;
			private set;
		}

		/// <summary>
		/// Set from the camera's SelfMoving flag. While it is true, Validate2 invalidates the
		/// camera on every validation, and a BGroup.Z validation also invalidates dependent layers.
		/// </summary>
		public bool IsSelfMoving
		{
			get;
			private set;
		}
		#endregion

		#region AbsNode

		protected override bool AbsScanDown(AbsTree tree, AbsScanContext context, int depth)
		{
			// The nested nodes are rebuilt only when a different tree arrives or the tree's
			// generation changes. Otherwise the base scan runs as usual.
			if (_lastAbsTree != tree || tree.Generation != this.treeGeneration)
			{
				// Named filters are dropped here. Recording nodes register them again as the scan
				// visits them.
				ClearNamesFilters();

				treeGeneration = tree.Generation;
				_lastAbsTree = tree;

                Camera.NotifyAbsTreeChanged();
				Camera.Invalidate(BGroup.All);
				TeleportTracker.NotifyAbsTreeChanged();

                // While this field is set, CreateAbsNode returns an AbsRootEmpty instead of an
                // ABS. The nested scan below therefore builds a second, empty root for this
                // linkable under the blocking ABS, and that root is stored as the ABS's
                // IntegrationRoot.
                _primaryAbsNode = context.PeekBlocking() as ABS;

                //Find branch layers that have overridden view/projections. 
                _primaryAbsNode.IntegrationRoot = this.AbsScan(tree, context, depth + 1) as AbsRootEmpty;
                _primaryAbsNode = null;

                // Returns false because the subtree has already been scanned by the nested call.
                return false;//all abstree scan is already handled here
			}

			return base.AbsScanDown(tree, context, depth);
		}


		/// <summary>
		/// Delegates to the first render node when it is an ABS. With no nodes, or a first node of
		/// another type, it returns an empty filter.
		/// </summary>
		public ReplayFilter GetRankFilter()
		{
			ReplayFilter filter = 0;
			if (AbsNodeCount > 0)
			{
				ABS abs = absNodes.Nodes[0] as ABS;
				if (abs != null)
					return abs.GetRankFilter();
			}

			return filter;
		}

		private ABS _primaryAbsNode;

		/// <summary>
		/// Creates the real ABS on a normal scan, and the empty integration root during the nested
		/// scan that AbsScanDown starts.
		/// </summary>
		protected override AbsNodeBase CreateAbsNode()
		{
			if (_primaryAbsNode == null)
				return new ABS(this);

			//Pretty much what other subscenes do when created..
			return new AbsRootEmpty(true) { Linkable = this };
		}


		/// <summary>
		/// Returns the free-flight camera when it is active and valid, unless the caller opts out.
		/// Otherwise it picks a render node and builds the camera from that node's layout. With
		/// several nodes and a given root node, the node connected to that root is used. When none
		/// matches, the node stays null and the layout becomes null.
		/// </summary>
		internal CameraInfo GetCameraInfo(ABS fromAbsNode, bool dontUseFreeFlight = false, AbsRootNode rootNode = null)
		{
			if (!dontUseFreeFlight && UseFreeFlight && FreeFlightValid)
			{
				var ci = new CameraInfo(FreeFlightView, FreeFlightProjection, false);
				ci.SetDesignEyepoint(FreeFlightDesignEyepoint);
				return ci;
			}
			if(fromAbsNode == null && AbsNodeCount > 0)
			{
				if(rootNode != null && AbsNodeCount > 1)
				{
					foreach(var an in AbsNodes.Nodes)
						if(an.GetConnectedRootNode() == rootNode)
						{
							fromAbsNode = (ABS)an;
							break;
						}
				}
				else
				{ 
					fromAbsNode = (ABS) AbsNodes.Nodes[0];
				}
			}

			CameraInfo result = GetCameraInfo2(this, Camera, defaultCameraSetting, fromAbsNode?.Viewport?.Layoutengine);

			// The teleport origin is applied only after the tracker path has resolved.
			if (TeleportTracker.IsResolved)
				result.ApplyTeleporter(TeleportOrigin);

			return result;
		}

		/// <summary>
		/// Builds the camera in order of priority: the scene port's camera override, then tracking
		/// data, then a default camera built from the settings bits. The result is always passed
		/// through the camera definition. A null layout returns the identity camera at once.
		/// </summary>
		internal static CameraInfo GetCameraInfo2(VLinkable link, LayerCameraDefinition Camera, Layer3DRoot.DefaultCameraSettings defaultCameraSetting, LayoutEngine layout)
		{
			if (layout == null)
				return CameraInfo.Indentity;

			var portCameraInfo = (link.Site as VScene)?.SceneHandle?.Port?.DefaultCameraOverride;
			if (portCameraInfo != null)
			{
				return Camera.GetCameraInfo(portCameraInfo, layout);
			}

			CameraInfo cam = null;
			var isTracking = false;

			// If we are running from designer we cannot divide tracking based on windows so we ignore any tracking config
			// Former behaviour would give an exception related to windows
			if (MachineManager.LocalInternal.IsTracking)
			{
				isTracking = true;
				// Tracking index 0 is the left or only eye. The render nodes are invalidated so
				// that the next validation reads the new tracking pose.
				if (MachineManager.LocalInternal.GetTrackingData(out Matrix44 newExt, out Matrix44 newProj, out CameraInfo.Distortion distortion, out float[] distortionMap, 0))
				{
					// REFRESH THE ABS TO TRIGGER A SETUP WITH THE NEW VIEW AND PROJ
					link.AbsNodes.Invalidate(AbsGroup.View | AbsGroup.Projection);
					var proj = newProj.ToSlim();
					var view = newExt.ToSlim();

					// When the camera definition disables lens distortion, the tracker's
					// distortion and map are replaced with empty values before the CameraInfo is
					// built.
					if (!Camera.LensDistortion)
					{
						distortion = new CameraInfo.Distortion();
						distortionMap = null;
					}
					cam = new CameraInfo(view, proj, true, ref distortion, distortionMap);

					// Also setup right eye, if we had one 
					if (MachineManager.LocalInternal.GetTrackingData(out newExt, out newProj, out distortion, out distortionMap, 1))
					{
						link.AbsNodes.Invalidate(AbsGroup.View | AbsGroup.Projection);
						proj = newProj.ToSlim();
						view = newExt.ToSlim();

						if (!Camera.LensDistortion)
						{
							distortion = new CameraInfo.Distortion();
							distortionMap = null;
						}

						cam.SetStereoRight(view, proj, ref distortion, distortionMap);
					}
				}
			}

			if (cam == null)
			{
				var port = layout;

				var setRelation = defaultCameraSetting & DefaultCameraSettings.RelationMask;
				var setArea = defaultCameraSetting & DefaultCameraSettings.RelationAreaMask;
				var setProjection = defaultCameraSetting & DefaultCameraSettings.ProjectionMask;

				// With no relation, or with an orthogonal projection, the view is moved 30 units
				// along Z. The fitted perspective relations keep the identity view.
				var view = (setRelation == DefaultCameraSettings.RelationNone || setProjection == DefaultCameraSettings.ProjectionOrthogonal)
					? Matrix.Translation(0, 0, 30) : Matrix.Identity;

				Zalrafen.Kernel.Engine.Vector2? resolution = null;
				// RelationNone leaves resolution null, so no pixel-space scaling is applied.
				switch (setRelation)
				{
					case DefaultCameraSettings.RelationDevice:
						resolution = port.deviceResolution;
						break;
					case DefaultCameraSettings.RelationLayer:
						resolution = port.layerResolution;
						break;
					case DefaultCameraSettings.RelationProject:
						resolution = port.projectResolution;
						break;
				}

				Matrix proj =	((defaultCameraSetting & DefaultCameraSettings.ProjectionMask) == DefaultCameraSettings.ProjectionPerspective)
								? CameraProjectionFOV.CreateDefaultProjectionMatrix(1f, port)
								: CameraProjectionOrthogonal.CreateDefaultProjectionMatrix(port);

				// With the layer area, the chosen resolution is scaled to the display rectangle
				// relative to the device resolution. For example, a 960 wide display, a 1920
				// device width and a 3840 project width give 960*3840/1920 = 1920. A zero device
				// size gives 0.
				if (resolution != null)
				{
					if (setArea == DefaultCameraSettings.RelationAreaLayer)
					{
						// Have to use displayRect instead of renderRect here to get the correct size when scaling
						var totalSize = port.displayRect;
						if (setRelation == DefaultCameraSettings.RelationDevice)
						{
							resolution = new Zalrafen.Kernel.Engine.Vector2(totalSize.SizeX, totalSize.SizeY);
						}
						else
						{
							var devX = port.deviceResolution.x;
							var devY = port.deviceResolution.y;

							resolution = new Zalrafen.Kernel.Engine.Vector2(
								devX > 0 ? totalSize.SizeX * resolution.Value.x / devX : 0,
								devY > 0 ? totalSize.SizeY * resolution.Value.y / devY : 0);
						}
					}
					proj = LayerCameraDefault.ApplyPixelSpaceToProjection(proj, resolution.Value);
				}

				cam = new CameraInfo(view, proj, isTracking);
			}

			return Camera.GetCameraInfo(cam, layout);
		}

		/// <summary>
		/// When the tracker is resolved, the result is the tracker's world matrix multiplied by its
		/// post matrix and then by its pre matrix, in that order. Otherwise it is the identity.
		/// </summary>
		public Matrix44A TeleportOrigin 
		{ 
			get
			{ 
				if(TeleportTracker.IsResolved)
				{
					var preInv = TeleportTracker.TrackerValue.Item1;
					var postInv = TeleportTracker.TrackerValue.Item2;
					var trackerWorld = TeleportTracker.TrackerWorld;
					var w = Matrix44A.FromSlim(ref trackerWorld);
					var wPost = Matrix44A.Mul(ref w, ref postInv);
					return Matrix44A.Mul(ref wPost, ref preInv);
				}
				return Matrix44A.Identity;
			}
		}

		#endregion

		/// <summary>
		/// Adds the post-process passes of the root's 3D effects to a layer's image processing:
		/// bloom, then the lens flare, then anti-aliasing.
		/// </summary>
		internal void Add3dEffects(IppBuilder bld, LayoutEngine layout, Action prepare)
		{
			// A null effect is skipped.
			Bloom?.Add3dEffects(bld, layout, prepare);
			ImageBasedLensFlare?.Add3dEffects(bld, layout, prepare);
			AntiAliasing?.Add3dEffects(bld, layout, prepare);
		}

        #region IValueGenerator
        /// <summary>
        /// The icon index follows the engine: 2 for HDR, 1 for legacy, and 0 for every other
        /// engine.
        /// </summary>
        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            if (IsHdrRendering)
                return classIconProvider.GetClassIcon(typeof(Layer3DRoot), 2);
            else if (IsLegacyRendering)
                return classIconProvider.GetClassIcon(typeof(Layer3DRoot), 1);
            return classIconProvider.GetClassIcon(typeof(Layer3DRoot), 0);
        }
        #endregion

        #region Presets

        /// <summary>
        /// An identity key. Engine changes pass it to RefreshEditors in place of this object.
        /// </summary>
        public static readonly object SETUP_DEPRECATED_TOOLBAR = new object();

        internal void ApplyPreset(Layer3D.ContentTypes preset)
        {
            switch (preset)
            {
                // Default and any unlisted content type leave the engine as it is.
                case ContentTypes.Default:
                default:
                    break;
                case ContentTypes.Advanced:
					_Engine.SelectPreset<PgAdvanced3D>(PgAdvanced3D.PRESET_Linear);
					break;
                case ContentTypes.HDR:
                    _Engine.SelectPreset<PgEngineHDR>(null);
                    break;
            }
        }

        #endregion

        #region Named Filters

        /// <summary>
        /// The node is added to the first ABS's partial list. Its linkable is also registered as a
        /// named filter when it implements IRecordingNamedFilter, and is ignored otherwise.
        /// </summary>
        internal void RegisterRecordingAbsNode(IRecordingAbsNode recordingAbsNode)
        {
            if (AbsNodeCount > 0)
                ((ABS)absNodes.Nodes[0]).RegisterRecordingAbsNode(recordingAbsNode);

            RegisterNamedFilter((recordingAbsNode as AbsNodeBase)?.Linkable as IRecordingNamedFilter);
        }

        internal void RegisterRankAbsNode(IRecordingAbsNode recordingAbsNode)
        {
            if (AbsNodeCount > 0)
                ((ABS)absNodes.Nodes[0]).RegisterRankAbsNode(recordingAbsNode);
        }

        private void ClearNamesFilters()
        {
            namedFilters = null;
            filterIndicies = null;
        }

        /// <summary>
        /// Adds the filter to its group's set and then rebuilds that group's indices at once, so
        /// indices always match the current set. Adding the same filter twice has no effect on the
        /// set.
        /// </summary>
        private void RegisterNamedFilter(IRecordingNamedFilter namedFilter)
        {
            if (namedFilter == null)
                return;

            var group = namedFilter.FilterGroup;
            if (namedFilters == null)
                namedFilters = new Dictionary<RecodringNamedFilterGroup, HashSet<IRecordingNamedFilter>>();

            if (!namedFilters.TryGetValue(group, out var filters))
                namedFilters.Add(group, filters = new HashSet<IRecordingNamedFilter>());

            filters.Add(namedFilter);
            CreateFilterIndicies(group);
        }

        /// <summary>
        /// Does nothing until some group has been indexed. Indices are rebuilt first, so filters
        /// can look up the new index while handling the notice. Every filter in the group is told,
        /// including the renamed one.
        /// </summary>
        internal void NotifyFilterNameChanged(IRecordingNamedFilter namedFilter, string oldFilterName)
        {
            if (namedFilter == null || filterIndicies == null)
                return;

            CreateFilterIndicies(namedFilter.FilterGroup);
            string newFilterName = namedFilter.FilterName;
            if (namedFilters.TryGetValue(namedFilter.FilterGroup, out var filters))
            {
                foreach (var filter in filters)
                    filter.NotifyFilterNameChanged(oldFilterName, newFilterName);
            }
        }

        /// <summary>
        /// Indexes one group. Filters with a null or empty name get no index. A name used more than
        /// once is logged and removed, so none of the filters sharing it gets an index. The
        /// remaining names are sorted with the invariant culture, and each one gets the next index.
        /// </summary>
        private void CreateFilterIndicies(RecodringNamedFilterGroup group)
        {
            if (namedFilters == null || !namedFilters.TryGetValue(group, out var filters))
                return;

            var allNames = new HashSet<string>();
            var uniqueNames = new HashSet<string>();
            var named = filters
                .Where(fn => fn.FilterName != null)
                .Select(fn => new KeyValuePair<string, IRecordingNamedFilter>(fn.FilterName, fn))
                .ToArray();

            foreach (var entry in named)
            {
                if (entry.Key == "")
                    continue;

                // For example, the names "b", "a", "a" and "" give "" skipped and "a" logged as a
                // duplicate, so only "b" gets index 0.
                if (allNames.Add(entry.Key))
                {
                    uniqueNames.Add(entry.Key);
                }
                else
                {
                    VLog.Error(entry.Value, string.Format(SR.E21003, entry.Key), VPopup.DesignOnly);
                    uniqueNames.Remove(entry.Key);
                }
            }

            var indices = new Dictionary<IRecordingNamedFilter, KeyValuePair<string, int>>();
            int index = 0;
            foreach (var name in uniqueNames.OrderBy(n => n, StringComparer.InvariantCulture))
            {
                for (int i = 0; i < named.Length; i++)
                {
                    if (name == named[i].Key)
                    {
                        indices.Add(named[i].Value, new KeyValuePair<string, int>(name, index++));
                        break;
                    }
                }
            }

            if (filterIndicies == null)
                filterIndicies = new Dictionary<RecodringNamedFilterGroup, Dictionary<IRecordingNamedFilter, KeyValuePair<string, int>>>();
            filterIndicies[group] = indices;
        }

        /// <summary>
        /// Returns null when no group has been indexed yet. Returns -1 when the filter is null or
        /// has no index in its group.
        /// </summary>
        internal int? GetFilterIndex(IRecordingNamedFilter namedFilter)
        {
            if (filterIndicies == null)
                return null;

            if (namedFilter != null && filterIndicies.TryGetValue(namedFilter.FilterGroup, out var indices) && indices.TryGetValue(namedFilter, out var entry))
                return entry.Value;

            return -1;
        }

        /// <summary>
        /// Looks up the index by name within one group. A blank name, or a name that is missing or
        /// was dropped as a duplicate, gives -1.
        /// </summary>
        internal int? GetFilterIndex(RecodringNamedFilterGroup group, string name)
        {
            if (filterIndicies == null)
                return null;

            if (!string.IsNullOrWhiteSpace(name) && filterIndicies.TryGetValue(group, out var indices))
            {
                foreach (var entry in indices)
                {
                    if (entry.Value.Key == name)
                        return entry.Value.Value;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns null before any indexing, and an empty array for a group that has not been
        /// indexed. Entries are ordered by name, which is also their index order.
        /// </summary>
        public Tuple<string, IRecordingNamedFilter, int>[] GetFilterNames(RecodringNamedFilterGroup group)
        {
            if (filterIndicies == null)
                return null;

            if (filterIndicies.TryGetValue(group, out var indices))
            {
                return indices
                    .OrderBy(n => n.Value.Key, StringComparer.InvariantCulture)
                    .Select(kvp => new Tuple<string, IRecordingNamedFilter, int>(kvp.Value.Key, kvp.Key, kvp.Value.Value))
                    .ToArray();
            }

            return new Tuple<string, IRecordingNamedFilter, int>[0];
        }

        #endregion

        #region IUriLoader

        public Uri[] GetURIs(UriManager uriManager, object context)
        {
            var uris = new List<Uri>();
            GetResourceURIsFromPropertyGroups(uriManager, context, uris);
            return uris.ToArray();
        }

        /// <summary>
        /// Always reports success. In test mode nothing is replaced.
        /// </summary>
        public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
        {
            if (!test)
                ReplaceURIsInPropertyGroups(oldUri, newUri);
            return true;
        }

        /// <summary>
        /// Collects every root that the given layer's camera refers to and refuses the reference
        /// when this root is among them. A camera reference therefore cannot lead back to this
        /// root. A null layer is refused.
        /// </summary>
        public bool CanReferenceLayer(Layer3D layer)
        {
            if (layer == null)
                return false;

            var referenced = new HashSet<Layer3DRoot>();
            layer.RootNode.Camera.CollectReferencedLayers(referenced);
            return !referenced.Contains(this);
        }

        #endregion

        #region ABS

        /// <summary>
        /// The root's render node. It computes view and projection from the root's camera during
        /// validation, sets device state for the layer in Setup, puts it back in Restore, and
        /// merges recording lists along the camera chain.
        /// </summary>
        internal class ABS : AbsNode, IAbsView, IAbsProjection, IAbsViewport, IAbsRenderSetup, IAbsCamera
		{

			#region Fields
			Layer3DRoot _root;
			Matrix _resultProjMatrix;
			/// <summary>
			/// The projection before the pixel-space correction. Viewport-cluster paths use this
			/// one instead of the corrected matrix.
			/// </summary>
			Matrix _resultProjMatrixOriginal;
			Matrix _resultViewMatrix;
			Matrix _resultViewOrigin;
			Vector3 _resultViewDirection;
			Vector3 _resultViewPosition;
			bool _isUnitPixels = false;


			/// <summary>
			/// The right-eye matrices hold the left-eye matrices when stereo is off, so Setup can
			/// always send both eyes to the device.
			/// </summary>
			bool StereoEnable = false;
			Matrix StereoRightProj;
			Matrix StereoRightView;
			IDesignEyepoint DesignEyepoint;

			#endregion

			#region CTOR / Dispose

			public ABS(Layer3DRoot root)
				: base(root)
			{
				_root = root;
			}

			/// <summary>
			/// The empty root built by the root's nested scan. GetEffectiveCameraRoot checks
			/// whether this node blocks it.
			/// </summary>
			internal AbsRootEmpty IntegrationRoot { get; set; }

			#endregion

			#region Validate

			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
				if (!manualBlocked)
				{
					if ((InvalidGroups & AbsGroup.InactiveCamera) != 0)
					{
						// Tracker and camera paths are validated before the camera is read. The
						// camera path is skipped in free flight, because the free-flight matrices
						// are used there instead.
						_root.TeleportTracker.ValidatePathToTracker(renderer, device);
						if (!_root.UseFreeFlight)
							_root.Camera.ValidatePathToCamera(renderer, device, this);

						// A switch between no relation and a fitted relation changes how the
						// camera is set up, so the camera is invalidated.
						if (isUnitPixels != _isUnitPixels)
						{
							_isUnitPixels = isUnitPixels;
							InvalidateCamera();
						}
					}

					CameraInfo cam = null;
					if ((InvalidGroups & (AbsGroup.View | AbsGroup.Projection | AbsGroup.Viewport | AbsGroup.Inactive)) != 0)
					{
						// Free flight is re-synced after a layout change, and the renderer's
						// camera is updated before its cached matrices are read.
						if (_root.UseFreeFlight)
						{
							_root.PrepareFreeFlight(renderer);
							renderer.UpdateFreeFlightCamera();
						}
						cam = _root.GetCameraInfo(this);

						{
							// When the distortion state flips, the parent layer's viewport is
							// invalidated so the layer validates its viewport again.
							if (_root.IsDistorting != cam.UseLensDistortionPolynom
								&& Linkable != null && Linkable.Parent != null)
							{
								// Invalidate viewport..
								var l = Linkable.Parent as Layer3D;
								if (l != null)
									l.AbsNodes.Invalidate(AbsGroup.Viewport);
							}
							_root.IsSelfMoving = cam.SelfMoving;
							_root.IsDistorting = cam.UseLensDistortionPolynom;
							_root.lensDistortion = cam.GetDistortion(0);
							_root.IsDistortionMap = cam.UseLensDistortionMap;
							_root.lensDistortionMap = cam.GetDistortionMap(0);

							DesignEyepoint = cam.GetDesignEyepoint();

							// The camera definition's LensDistortion switch overrides the camera.
							// The flags and the map are cleared, but the polynomial distortion
							// values are kept.
							if (!_root.Camera.LensDistortion)
							{
								_root.IsDistorting = false;
								_root.IsDistortionMap = false;
								_root.lensDistortionMap = null;
							}
						}

						StereoEnable = cam.Stereo;
						if (StereoEnable)
						{
							StereoRightProj = cam.GetProjection(1);
							StereoRightView = cam.GetView(1);
						}
						else
						{
							StereoRightProj = cam.GetProjection(0);
							StereoRightView = cam.GetView(0);
						}
					}

					// The camera position is the translation row of the inverse view. The look
					// direction is +Z transformed by the inverse view and then normalized.
					if ((InvalidGroups & AbsGroup.InactiveView) != 0)
					{
						_resultViewMatrix = cam.GetView(0);
						Matrix m = _resultViewMatrix;
						m.Invert();
						_resultViewPosition.X = m.M41;
						_resultViewPosition.Y = m.M42;
						_resultViewPosition.Z = m.M43;
						_resultViewDirection = Vector3.TransformNormal(new Vector3(0, 0, 1), m);
						_resultViewDirection.Normalize();

						_resultViewOrigin = cam.GetOrigin();

						InvalidateView();
					}

					// A self-moving camera invalidates the whole camera on every validation.
					// Otherwise only an inactive viewport is invalidated.
					if (_root.IsSelfMoving)
					{
						InvalidateCamera();
					}
					else if ((InvalidGroups & AbsGroup.InactiveViewport) != 0)
					{
						InvalidateViewport();
					}

					// The projection is corrected from the render rectangle to the display
					// rectangle. For example, equal rectangles with a pixel aspect of 1 give the
					// identity. A display twice as wide at the same origin gives a scale of 2 and
					// an X offset of 0+2-1 = 1.
					if ((InvalidGroups & (AbsGroup.Projection | AbsGroup.Viewport | AbsGroup.Inactive)) != 0)
					{
						_resultProjMatrix = cam.GetProjection(0);
						_resultProjMatrixOriginal = _resultProjMatrix;
						LayoutEngine le = ((IAbsViewport)this).Layoutengine;
						var matrix = Matrix.Identity;

						// Pixel Space offset correction
						float ScaleX = le.displayRect.SizeX / le.renderRect.SizeX;
						float ScaleY = le.displayRect.SizeY / le.renderRect.SizeY;
						float PosX = le.displayRect.x0 - le.renderRect.x0;
						float PosY = le.displayRect.y0 - le.renderRect.y0;

						matrix.M11 = ScaleX / le.pixelAspect;
						matrix.M22 = ScaleY;
						matrix.M41 = PosX / (le.renderRect.SizeX * 0.5f) + 1 * ScaleX - 1;
						matrix.M42 = -(PosY / (le.renderRect.SizeY * 0.5f) + 1 * ScaleY - 1);

						_resultProjMatrix = Matrix.Multiply(_resultProjMatrix, matrix);
						// The right eye gets the same correction, so both eyes line up on the
						// display.
						StereoRightProj = Matrix.Multiply(StereoRightProj, matrix);

						InvalidateProjection();
						// The corrected projection is copied to the root's cs2ss field.
						_root.cs2ss = Matrix44.FromSlim(ref _resultProjMatrix);
					}

					if ((InvalidGroups & AbsGroup.InactiveRenderSetup) != 0)
					{
						InvalidateRenderSetup();
					}
				}
			}

			#endregion

			#region Setup / Restore

			Zalrafen.Kernel.Engine.ShaderControlMode saveShaderControlMode;
			bool restoreAlphaBlending = false;
			Zalrafen.Kernel.Engine.ReplayFilter oldReplayFilterValue;
			Zalrafen.Kernel.Engine.ReplayFilter oldReplayFilterMask;
			Layer3DRoot prevRoot;

			/// <summary>
			/// These lists are merged by ConnectRecordingLists from the partial lists along the
			/// camera chain, and are rebuilt only when recordingListsValid is false.
			/// </summary>
			List<IRecordingAbsNode> recordingAbsNodes;     // not owned by this class
			public List<IRecordingAbsNode> recordingRank;  // not owned by this class
			List<IRecordingAbsNode> partialRecordingAbsNodes;     // not owned by this class
			public List<IRecordingAbsNode> partialRecordingRank;  // not owned by this class
			bool recordingListsValid;

            private List<GfxState> cameraGridStates = new List<GfxState>();

            /// <summary>
            /// Makes this root the renderer's current 3D root, saving the previous root for
            /// Restore. It then pushes view, projection, engine, G-buffer, light, recording and
            /// replay-filter state. Restore undoes these in reverse order.
            /// </summary>
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				prevRoot = renderer.Layer3DRoot;
				renderer.Layer3DRoot = _root;
				// Free flight is switched off and invalidated whenever this root renders outside
				// edit mode.
				if (renderer.Layer3DRoot.UseFreeFlight && ((renderer.InRendererEditModeFlags & VRendererEditModeFlags.EditModeActive) == 0))
				{
					renderer.Layer3DRoot.UseFreeFlight = false;
					renderer.Layer3DRoot.FreeFlightValid = false;
				}


				device.VRS.View.Setup(this);
				device.VRS.Projection.Setup(this);

				saveShaderControlMode = device.GfxState.ShaderControl;
				device.GfxState.SetDesignEyepoint(DesignEyepoint?.GetDesignEyepoint());

				// Each engine type sets shader control, attenuation, HDR and culling. Every type
				// except Legacy also pushes normal alpha blending and marks it for Restore. An
				// engine type not listed changes no state here.
				switch (_root.GetEngineType())
				{
					case EngineType.Legacy:
						device.GfxState.ShaderControl = 0;
						device.GfxState.Dx9Attenuation = true;
						device.GfxState.HdrEnable = false;
						device.GfxState.FrustumCullEnable = false;
						break;

					case EngineType.AdvancedLegacyFalloff:
						device.GfxState.ShaderControl = ShaderControlMode.Lighting;
						device.GfxState.Dx9Attenuation = true;
						device.GfxState.HdrEnable = false;
						device.VRS.AlphaBlending.Setup(VRSAlphaBlending.Preset.Normal);
						device.GfxState.FrustumCullEnable = true;
						restoreAlphaBlending = true;
						break;

					case EngineType.AdvancedLinearFalloff:
						device.GfxState.ShaderControl = ShaderControlMode.Lighting;
						device.GfxState.Dx9Attenuation = false;
						device.GfxState.HdrEnable = false;
						device.VRS.AlphaBlending.Setup(VRSAlphaBlending.Preset.Normal);
						device.GfxState.FrustumCullEnable = true;
						restoreAlphaBlending = true;
						break;

					case EngineType.Pbr:
					case EngineType.Hdr:
						device.GfxState.ShaderControl = ShaderControlMode.Lighting;
						device.GfxState.Dx9Attenuation = false;
						device.GfxState.HdrEnable = true;
						device.VRS.AlphaBlending.Setup(VRSAlphaBlending.Preset.Normal);
						device.GfxState.FrustumCullEnable = true;
						restoreAlphaBlending = true;
						break;
				}

				// G-Buffer Spec
				switch (SpecFromReq(_root.GetRenderRequirements(), context, out bool _) & 
					(IppGBufferSpec.DepthSRGB | IppGBufferSpec.DepthFloat))
				{
					case IppGBufferSpec.DepthSRGB:
						device.GfxState.GBufferRender = 1;
						break;
					case IppGBufferSpec.DepthFloat:
						device.GfxState.GBufferRender = 2;
						break;
					case IppGBufferSpec.DepthSRGB | IppGBufferSpec.DepthFloat:
						device.GfxState.GBufferRender = 3;
						break;
					default:
						device.GfxState.GBufferRender = 0;
						break;
				}


				device.GfxState.Margin = Layoutengine.margin;

				// Lights are reset to the snapshot taken in ValidateComponent2, not to the live
				// DefaultLight property.
				device.VRS.Lights.Reset(_root.defaultLight);
				device.GfxState.ClipPlaneCount = 0;


				
				device.GfxStateTracker.Reset();

                // Merged recording lists are rebuilt if any registration or connection change has
                // made them stale since the last pass.
                ConnectRecordingLists();
				if (recordingAbsNodes != null)
					foreach (var rec in recordingAbsNodes)
						rec.Setup(renderer, context);

				oldReplayFilterMask = device.GfxState.ReplayFilterMask;
				oldReplayFilterValue = device.GfxState.ReplayFilterValue;
				// The rank bits are added to the mask, and the value is chosen by the parent
				// layer's rank. A parent that is not a Layer3D counts as Default rank, and a rank
				// not listed leaves the value unchanged.
				device.GfxState.ReplayFilterMask |= ReplayFilter.TagsAbsRankFilter;
				switch ((_root.Parent is Layer3D) ? (_root.Parent as Layer3D).Rank : LayerRank.Default)
				{
					case LayerRank.Default:
						device.GfxState.ReplayFilterValue = ReplayFilter.TagRankDefault;
						break;
					case LayerRank.Foreground:
						device.GfxState.ReplayFilterValue = ReplayFilter.TagRankForeground;
						break;
					case LayerRank.GabageMatte:
						device.GfxState.ReplayFilterValue = ReplayFilter.TagRankGarbageMatte;
						break;
				}

				//Always supress regular if hq-image
				if (renderer.RenderPointActive)
				{
					if (Layoutengine.layoutIsOffscreen
						|| ((_root.Parent as BaseLayer)?.IsLockedVisibility == true)
						)
					{
						if ((renderer.CurrentRenderPointLayer != this.Blocking)
							|| (renderer.CurrentRenderPointLayer == renderer.CurrentRenderPoint))
							device.GfxState.ChangeReplayFilter(ReplayFilter.Not0, ReplayFilterChange.DoNotSend);
					}
				}

				// Slot 1 receives the right eye, which holds the left eye when stereo is off.
				device.GfxState.MtxWs2Cs1 = Matrix44.FromSlim(ref StereoRightView);
				device.GfxState.MtxCs2Ss1 = Matrix44.FromSlim(ref StereoRightProj);
				device.VRS.Apply();

				// Opened here and closed at the start of Restore.
				device.gizmoRenderer.BeginTarget();
				return true;
			}

			/// <summary>
			/// Unwinds Setup: the gizmo target is closed first, then G-buffer, replay filter and
			/// recording state are reset. Edit-mode overlays are drawn, and alpha blending, shader
			/// control, projection, view and the renderer's root are restored. The mask slots are
			/// cleared last.
			/// </summary>
			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				device.gizmoRenderer.EndTarget(device.GfxState);

				device.GfxState.GBufferRender = 0;
				device.GfxState.ReplayFilterMask = oldReplayFilterMask;
				device.GfxState.ReplayFilterValue = oldReplayFilterValue;

				if (recordingAbsNodes != null)
					foreach (var rec in recordingAbsNodes)
						rec.Restore(renderer, context);

				if ((renderer.RenderFlags & VRenderFlags.ShowBoundingBoxes) != 0)
				{
					device.RenderAbsBoundingBoxes(device, this);
				}

				if ((renderer.InRendererEditModeFlags & VRendererEditModeFlags.EditModeActive) != 0)
				{
					device.RenderSceneEditingOverlay(this);

					if (Global.GLOBALBRIDGE != null)
					{
						var camRoot = (Linkable as Layer3DRoot);
						// The horizon grid and help text are drawn only on the root that is both
						// the free-flight master and the layer root the bridge reports for free
						// flight.
						if (camRoot != null && camRoot.IsFreeFlightMaster == true)
						{
							var freeFlightRoot = Global.GLOBALBRIDGE.FindFreeFlightLayerRoot();
							if (freeFlightRoot == camRoot)
							{
								if (renderer.ShowHorizonGrid)
									device.RenderCameraGrid(renderer, this, cameraGridStates);

								var helpText = renderer.FreeFlightCamera.HelpText;
								if (!string.IsNullOrEmpty(helpText))
								{
									Viewport viewport = device.RenderSetupBaseViewport;
									// The text is placed so its last line ends 10 pixels above the
									// viewport bottom at 14 pixels per line. For example, 3 lines
									// in a viewport at Y 0 and height 600 start at 600-10-42 =
									// 548. It is drawn in black at 1 pixel offset, then in orange
									// on top.
									int cnt = 1;
									for (int i = 0; i < helpText.Length; ++i)
									{
										if (helpText[i] == '\n')
											cnt++;
									}
									int x, y;

									x = viewport.X + 10;
									y = viewport.Y + viewport.Height - 10 - cnt * 14;

									device.DrawText(helpText, x + 1, y + 1, Color.Black.ToArgb());
									device.DrawText(helpText, x + 0, y + 0, Color.Orange.ToArgb());
								}
							}
						}
					}
				}

				if (restoreAlphaBlending)
				{
					restoreAlphaBlending = false;
					device.VRS.AlphaBlending.Restore();
				}

				device.GfxState.ShaderControl = saveShaderControlMode;

				device.VRS.Projection.Restore();
				device.VRS.View.Restore();

				// The previous root from Setup is restored, so nested 3D roots unwind correctly.
				renderer.Layer3DRoot = prevRoot;
				prevRoot = null;
				// Clear _mask3d
				_root.DisableAllMasks3D();
			}

			#endregion

            #region View / Projection

            public Matrix ViewMatrix { get { return _resultViewMatrix; } }
			public Vector3 ViewDirection { get { return _resultViewDirection; } }
			public Vector3 ViewPosition { get { return _resultViewPosition; } }
			public Matrix ViewOrigin { get { return _resultViewOrigin; } }
			public void ApplyView(VDevice device, RenderSetupManipulator allowedSetup)
			{
				Matrix m = _resultViewMatrix;
				if (allowedSetup.HasFlag(RenderSetupManipulator.Managed))
					device.SetTransformRef(TransformState.View, this.RenderSetupFlags(), ref m);
				else
					device.SetTransformRef(TransformState.View, allowedSetup, ref m);
			}


			/// <summary>
			/// A null device returns the corrected projection as it is. Inside a viewport cluster,
			/// the uncorrected projection is used and the flag is passed on to the flag
			/// computation.
			/// </summary>
			public Matrix GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Viewport? viewport)
			{
				if (device == null) return _resultProjMatrix;

				Matrix m = _resultProjMatrix;
				RenderSetupManipulator prev = 0;

				if (allowedSetup.HasFlag(RenderSetupManipulator.InViewportCluster))
				{
					m = _resultProjMatrixOriginal;
					prev = RenderSetupManipulator.InViewportCluster;
				}

				if (allowedSetup.HasFlag(RenderSetupManipulator.Managed))
					return device.GetTransform(m, TransformState.Projection, this.RenderSetupFlags(prev), viewport);
				else
					return device.GetTransform(m, TransformState.Projection, allowedSetup, viewport);
			}

			public void ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup)
			{
				Matrix m = _resultProjMatrix;
				RenderSetupManipulator prev = 0;

				if (allowedSetup.HasFlag(RenderSetupManipulator.InViewportCluster))
				{
					m = _resultProjMatrixOriginal;
					prev = RenderSetupManipulator.InViewportCluster;
				}

				if (allowedSetup.HasFlag(RenderSetupManipulator.Managed))
					device.SetTransformRef(TransformState.Projection, this.RenderSetupFlags(prev), ref m);
				else
					device.SetTransformRef(TransformState.Projection, allowedSetup, ref m);
			}
			#endregion

			#region IAbsStateSetup Members

			/// <summary>
			/// With InViewportCluster, the flags from the render setup are extended with
			/// ApplyVirtualColor and InViewportCluster. Otherwise the render setup is asked with no
			/// flags.
			/// </summary>
			public RenderSetupManipulator RenderSetupFlags(RenderSetupManipulator currentFlags = RenderSetupManipulator.None)
			{
				if (currentFlags.HasFlag(RenderSetupManipulator.InViewportCluster))
					return this.RenderSetup.RenderSetupFlags(currentFlags) | RenderSetupManipulator.ApplyVirtualColor | RenderSetupManipulator.InViewportCluster;

				return this.RenderSetup.RenderSetupFlags(RenderSetupManipulator.None);
			}
			#endregion

			#region IViewport

			public Viewport RootViewport { get { return Viewport.RootViewport; } }
			public Viewport ViewportD3D { get { return Viewport.ViewportD3D; } }

			Viewport IAbsViewport.GetViewport(VDevice device, bool inClusterSpace)
			{
				return Viewport.GetViewport(device, inClusterSpace);
			}

			public void ApplyViewport(VDevice device)
			{
				Viewport.ApplyViewport(device);
			}

			public bool Cleared
			{
				get { return Viewport.Cleared; }
				set { Viewport.Cleared = value; }
			}

			public LayoutEngine Layoutengine { get { return Viewport.Layoutengine; } }

			#endregion

			#region AbsCamera

			/// <summary>
			/// True for every relation other than RelationNone. A change in this value makes
			/// Validate2 invalidate the camera.
			/// </summary>
			public bool isUnitPixels { get { return (_root.DefaultCamera & (DefaultCameraSettings.RelationMask)) != DefaultCameraSettings.RelationNone; } }

            #endregion

            #region   Named Components

            /// <summary>
            /// Partial lists hold only what was registered on this node. Any new entry marks the
            /// merged lists stale. Null is ignored.
            /// </summary>
            public void RegisterRecordingAbsNode(IRecordingAbsNode recordingAbsNode)
            {
                if (recordingAbsNode == null)
                    return;

                if (partialRecordingAbsNodes == null)
                    partialRecordingAbsNodes = new List<IRecordingAbsNode>();

                this.partialRecordingAbsNodes.Add(recordingAbsNode);
                recordingListsValid = false;
            }

            public void RegisterRankAbsNode(IRecordingAbsNode recordingAbsNode)
            {
                if (recordingAbsNode == null)
                    return;

                if (partialRecordingRank == null)
                    partialRecordingRank = new List<IRecordingAbsNode>();

                partialRecordingRank.Add(recordingAbsNode);
                recordingListsValid = false;
            }
            #endregion

            #region FilterNames

            /// <summary>
            /// Combines the rank filters of every node in the merged rank list, after rebuilding
            /// that list if it is stale.
            /// </summary>
            public ReplayFilter GetRankFilter()
            {
                ConnectRecordingLists();

                ReplayFilter filter = 0;
                if (recordingRank != null)
                    foreach (var recordingAbsNode in recordingRank)
                        filter |= recordingAbsNode.RankFilter;
                return filter;
            }
            #endregion

            #region Recording Lists

            /// <summary>
            /// Marks this node and every ABS reached through the Camera links as stale. Their
            /// merged lists then include or drop the changed nodes on the next rebuild.
            /// </summary>
            public void WasConnectedOrDisconnected()
            {
                AbsNode r = this;
                while (r != null)
                {
                    var ar = r as ABS;
                    if (ar != null)
                        ar.recordingListsValid = false;
                    r = r.Camera as AbsNode;
                }
            }

			/// <summary>
			/// The merged lists are cleared, not replaced, so callers holding the public rank list
			/// keep seeing the same list object.
			/// </summary>
			public void ConnectRecordingLists()
			{
				if (!recordingListsValid)
				{
					if (recordingAbsNodes != null)
						recordingAbsNodes.Clear();
					if (recordingRank != null)
						recordingRank.Clear();

					// recursively along the camera chain
					ConnectRecordingListsR(this, this);
					recordingListsValid = true;
				}
			}

			/// <summary>
			/// Adds the partial lists of each ABS on the dependency chain to realroot. An
			/// AbsRootEmpty stands for the first ABS of its linkable. A dependent node with the
			/// same linkable is only walked and not added, so the same linkable's ABS lists are not
			/// counted twice.
			/// </summary>
			private static void ConnectRecordingListsR(ABS realroot, AbsNode abs, bool scanOnly = false)
			{
				if (!scanOnly)
				{
					ABS a = abs as ABS;
					if (a == null && abs is AbsRootEmpty)
					{
						VLinkable link = abs.Linkable;
						foreach (var absnode in link.AbsNodes.Nodes)
						{
							a = absnode as ABS;
							if (a != null)
								break;
						}
					}
					if (a != null)
					{
						if (a.partialRecordingAbsNodes != null)
						{
							if (realroot.recordingAbsNodes == null)
								realroot.recordingAbsNodes = new List<IRecordingAbsNode>();
							realroot.recordingAbsNodes.AddRange(a.partialRecordingAbsNodes);
						}
						if (a.partialRecordingRank != null)
						{
							if (realroot.recordingRank == null)
								realroot.recordingRank = new List<IRecordingAbsNode>();
							realroot.recordingRank.AddRange(a.partialRecordingRank);
						}
					}
				}

				// The recursion follows the dependency nodes, and only AbsNode dependents are
				// visited.
				foreach (var deprel in abs.DepCamera.Nodes)
				{
					AbsNode na = deprel as AbsNode;
					if (na != null)
						ConnectRecordingListsR(realroot, na, abs.Linkable == deprel.Linkable);
				}
			}
            #endregion
        }
        #endregion
    }
}
