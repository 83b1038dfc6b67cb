/*
 * Exposes one 2D text style as editable component properties: a plain text layer plus three effect
 * layers, each with its own style, color, alpha, offsets and texture mode. When group A inputs are
 * dirty, ValidateComponent2 builds a four-entry layer list from those values and moves the plain
 * layer to its chosen draw slot. It then stores the list in a shared V2DFontStyle and publishes
 * that through the read-only Style output held in _Style. Serialize and Deserialize write and read
 * the same fields in one fixed order, and OnDeserialization relinks the shared style object
 * afterwards. UpdatePropertyVisibility hides the effect properties that the current effect style
 * does not use, and FillPropertiesFromPreset loads all values from an existing V2DFontStyle.
 */
using System;
using SlimDX.Direct3D9;

using System.Collections.Generic;

using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Runtime.Serialization;
using SlimDX;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Fonts {

	#region TextStyle2D Component
	/// <summary>
	/// Component whose inputs all live in BGroup.A and whose only output, _Style, lives in
	/// BGroup.a, so editing any effect or plain-layer value leads to a rebuilt style object on the
	/// next validation pass.
	/// </summary>
	[MetaData]
	public class TextStyle2D : VComponent, IManagedCategories {

		/// <summary>
		/// Output slot created in BGroup.a, unlike every other field here; it holds the
		/// VFontPropertiesRef returned by Style and is overwritten with vfPropRef on each
		/// validation of group A.
		/// </summary>
		private VValueType _Style;
		/// <summary>
		/// Plain-layer inputs: draw slot (0 to 3 after clamping), texture mode, X/Y offset and an
		/// on/off switch.
		/// </summary>
		protected VInt32 _PlainLayerDrawIndex;
		protected VInt32 _PlainLayerTextureMode;
		protected VSingle _PlainLayerXOffset;
		protected VSingle _PlainLayerYOffset;
		protected VBoolean _PlainLayerEnabled;
		/// <summary>
		/// Each effect block has the same ten values; Alpha is kept as a percentage and converted
		/// to 0..1 only when the layer is built.
		/// </summary>
		protected VInt32 _Effect1Style;
		protected VInt32 _Effect1TextureMode;
		private VColor _Effect1Color;
		protected VSingle _Effect1Alpha;
		protected VSingle _Effect1StartOffset;
		protected VSingle _Effect1Strength;
		protected VSingle _Effect1Blur;
		protected VSingle _Effect1X;
		protected VSingle _Effect1Y;
		protected VSingle _Effect1Z;
		protected VInt32 _Effect2Style;
		protected VInt32 _Effect2TextureMode;
		private VColor _Effect2Color;
		protected VSingle _Effect2Alpha;
		protected VSingle _Effect2StartOffset;
		protected VSingle _Effect2Strength;
		protected VSingle _Effect2Blur;
		protected VSingle _Effect2X;
		protected VSingle _Effect2Y;
		protected VSingle _Effect2Z;
		protected VInt32 _Effect3Style;
		protected VInt32 _Effect3TextureMode;
		private VColor _Effect3Color;
		protected VSingle _Effect3Alpha;
		protected VSingle _Effect3StartOffset;
		protected VSingle _Effect3Strength;
		protected VSingle _Effect3Blur;
		protected VSingle _Effect3X;
		protected VSingle _Effect3Y;
		protected VSingle _Effect3Z;

		/// <summary>
		/// Declares BGroup.A as the input group, so ValidateComponent2 rebuilds the layers only
		/// when that bit is passed in.
		/// </summary>
		protected override BGroup InputGroups { get { return BGroup.A; } }

		/// <summary>
		/// Passes a default-constructed reference; the full constructor applies a preset only when
		/// that reference reports it is not empty.
		/// </summary>
		public TextStyle2D (VSite site, String name)
			: this (site, name, new VFontPropertiesRef ()) {
		}

		/// <summary>
		/// Pre-filled with four default entries so indices 0 to 3 can be assigned directly; the
		/// reordering in ValidateComponent2 removes and reinserts one item, so the count stays at
		/// four.
		/// </summary>
		private List<VAdv2DTextureFont.DFLayer> dfLayers = new List<VAdv2DTextureFont.DFLayer> (new VAdv2DTextureFont.DFLayer[4]);
		/// <summary>
		/// Style object whose StyleLayers array is replaced on every validation and then pushed
		/// into _Style; after loading it is replaced by the deserialized style value.
		/// </summary>
		private VFontPropertiesRef vfPropRef = new VFontPropertiesRef ("Custom", new V2DFontStyle (false));
		/// <summary>
		/// Starts at -1, which no clamped index can equal, so the first validation always reports a
		/// draw-order change.
		/// </summary>
		private int lastPlainIndex = -1;

		public TextStyle2D (VSite site, String name, VFontPropertiesRef fontProperties)
			: base (site, name) {
			// This reference is a separate object from vfPropRef; Style returns it only until the
			// first validation replaces it with vfPropRef.
			this._Style = new VValueType (BGroup.a, this, new VFontPropertiesRef ("Custom", new V2DFontStyle (false)));
			this._PlainLayerDrawIndex = new VInt32 (BGroup.A, this, 0);
			this._PlainLayerTextureMode = new VInt32 (BGroup.A, this, 1);
			this._PlainLayerXOffset = new VSingle (BGroup.A, this, 0f);
			this._PlainLayerYOffset = new VSingle (BGroup.A, this, 0f);
			this._PlainLayerEnabled = new VBoolean (BGroup.A, this, true);
			this._Effect1Style = new VInt32 (BGroup.A, this, 0);
			this._Effect1TextureMode = new VInt32 (BGroup.A, this, 0);
			this._Effect1Color = new VColor (BGroup.A, this, Color.Blue);
			this._Effect1Alpha = new VSingle (BGroup.A, this, 100f);
			this._Effect1StartOffset = new VSingle (BGroup.A, this, 3f);
			this._Effect1Strength = new VSingle (BGroup.A, this, 2f);
			this._Effect1Blur = new VSingle (BGroup.A, this, 0f);
			this._Effect1X = new VSingle (BGroup.A, this, 0f);
			this._Effect1Y = new VSingle (BGroup.A, this, 0f);
			this._Effect1Z = new VSingle (BGroup.A, this, 0f);
			this._Effect2Style = new VInt32 (BGroup.A, this, 0);
			this._Effect2TextureMode = new VInt32 (BGroup.A, this, 0);
			this._Effect2Color = new VColor (BGroup.A, this, Color.LimeGreen);
			this._Effect2Alpha = new VSingle (BGroup.A, this, 100f);
			this._Effect2StartOffset = new VSingle (BGroup.A, this, 3f);
			this._Effect2Strength = new VSingle (BGroup.A, this, 2f);
			this._Effect2Blur = new VSingle (BGroup.A, this, 0f);
			this._Effect2X = new VSingle (BGroup.A, this, 0f);
			this._Effect2Y = new VSingle (BGroup.A, this, 0f);
			this._Effect2Z = new VSingle (BGroup.A, this, 0f);
			this._Effect3Style = new VInt32 (BGroup.A, this, 0);
			this._Effect3TextureMode = new VInt32 (BGroup.A, this, 0);
			this._Effect3Color = new VColor (BGroup.A, this, Color.Yellow);
			this._Effect3Alpha = new VSingle (BGroup.A, this, 100f);
			this._Effect3StartOffset = new VSingle (BGroup.A, this, 3f);
			this._Effect3Strength = new VSingle (BGroup.A, this, 2f);
			this._Effect3Blur = new VSingle (BGroup.A, this, 0f);
			this._Effect3X = new VSingle (BGroup.A, this, 0f);
			this._Effect3Y = new VSingle (BGroup.A, this, 0f);
			this._Effect3Z = new VSingle (BGroup.A, this, 0f);
			// Preset values overwrite the defaults above; visibility is computed afterwards so it
			// reflects the preset's effect styles.
			if (!fontProperties.IsEmpty) {
				this.FillPropertiesFromPreset (fontProperties.Properties);
			}
			this.UpdatePropertyVisibility ();
		}

		/// <summary>
		/// The write order here is the read contract for Deserialize: _Style first, then the plain
		/// layer, then each effect block, and the four texture modes last. Any field added or moved
		/// must change both methods the same way, together with the version number.
		/// </summary>
		protected override void Serialize (ISerializer serializer, StreamingContext context) {
			base.Serialize (serializer, context);
			// Paired with ReadVersion(2) in Deserialize.
			serializer.WriteVersion (2);
			serializer.Write (this._Style);
			serializer.Write (this._PlainLayerDrawIndex);
			serializer.Write (this._PlainLayerXOffset);
			serializer.Write (this._PlainLayerYOffset);
			serializer.Write (this._PlainLayerEnabled);
			serializer.Write (this._Effect1Style);
			serializer.Write (this._Effect1Color);
			serializer.Write (this._Effect1Alpha);
			serializer.Write (this._Effect1StartOffset);
			serializer.Write (this._Effect1Strength);
			serializer.Write (this._Effect1Blur);
			serializer.Write (this._Effect1X);
			serializer.Write (this._Effect1Y);
			serializer.Write (this._Effect1Z);
			serializer.Write (this._Effect2Style);
			serializer.Write (this._Effect2Color);
			serializer.Write (this._Effect2Alpha);
			serializer.Write (this._Effect2StartOffset);
			serializer.Write (this._Effect2Strength);
			serializer.Write (this._Effect2Blur);
			serializer.Write (this._Effect2X);
			serializer.Write (this._Effect2Y);
			serializer.Write (this._Effect2Z);
			serializer.Write (this._Effect3Style);
			serializer.Write (this._Effect3Color);
			serializer.Write (this._Effect3Alpha);
			serializer.Write (this._Effect3StartOffset);
			serializer.Write (this._Effect3Strength);
			serializer.Write (this._Effect3Blur);
			serializer.Write (this._Effect3X);
			serializer.Write (this._Effect3Y);
			serializer.Write (this._Effect3Z);
			// The texture modes trail all effect blocks instead of sitting inside them;
			// Deserialize reads them in this same trailing position.
			serializer.Write (this._PlainLayerTextureMode);
			serializer.Write (this._Effect1TextureMode);
			serializer.Write (this._Effect2TextureMode);
			serializer.Write (this._Effect3TextureMode);
		}

		/// <summary>
		/// Reads fields in exactly the order Serialize wrote them; a mismatch surfaces as an
		/// invalid cast on the first misplaced object.
		/// </summary>
		protected override void Deserialize (IDeserializer deserializer, StreamingContext context) {
			base.Deserialize (deserializer, context);
			deserializer.ReadVersion (2);
			this._Style = (VValueType)deserializer.ReadObject ();
			this._PlainLayerDrawIndex = (VInt32)deserializer.ReadObject ();
			this._PlainLayerXOffset = (VSingle)deserializer.ReadObject ();
			this._PlainLayerYOffset = (VSingle)deserializer.ReadObject ();
			this._PlainLayerEnabled = (VBoolean)deserializer.ReadObject ();
			this._Effect1Style = (VInt32)deserializer.ReadObject ();
			this._Effect1Color = (VColor)deserializer.ReadObject ();
			this._Effect1Alpha = (VSingle)deserializer.ReadObject ();
			this._Effect1StartOffset = (VSingle)deserializer.ReadObject ();
			this._Effect1Strength = (VSingle)deserializer.ReadObject ();
			this._Effect1Blur = (VSingle)deserializer.ReadObject ();
			this._Effect1X = (VSingle)deserializer.ReadObject ();
			this._Effect1Y = (VSingle)deserializer.ReadObject ();
			this._Effect1Z = (VSingle)deserializer.ReadObject ();
			this._Effect2Style = (VInt32)deserializer.ReadObject ();
			this._Effect2Color = (VColor)deserializer.ReadObject ();
			this._Effect2Alpha = (VSingle)deserializer.ReadObject ();
			this._Effect2StartOffset = (VSingle)deserializer.ReadObject ();
			this._Effect2Strength = (VSingle)deserializer.ReadObject ();
			this._Effect2Blur = (VSingle)deserializer.ReadObject ();
			this._Effect2X = (VSingle)deserializer.ReadObject ();
			this._Effect2Y = (VSingle)deserializer.ReadObject ();
			this._Effect2Z = (VSingle)deserializer.ReadObject ();
			this._Effect3Style = (VInt32)deserializer.ReadObject ();
			this._Effect3Color = (VColor)deserializer.ReadObject ();
			this._Effect3Alpha = (VSingle)deserializer.ReadObject ();
			this._Effect3StartOffset = (VSingle)deserializer.ReadObject ();
			this._Effect3Strength = (VSingle)deserializer.ReadObject ();
			this._Effect3Blur = (VSingle)deserializer.ReadObject ();
			this._Effect3X = (VSingle)deserializer.ReadObject ();
			this._Effect3Y = (VSingle)deserializer.ReadObject ();
			this._Effect3Z = (VSingle)deserializer.ReadObject ();
			this._PlainLayerTextureMode = (VInt32)deserializer.ReadObject ();
			this._Effect1TextureMode = (VInt32)deserializer.ReadObject ();
			this._Effect2TextureMode = (VInt32)deserializer.ReadObject ();
			this._Effect3TextureMode = (VInt32)deserializer.ReadObject ();

			// Resets the list to four default entries, so the first validation after loading
			// starts from the unordered layout with the plain layer at index 0.
			dfLayers = new List<VAdv2DTextureFont.DFLayer> (new VAdv2DTextureFont.DFLayer[4]);
		}

		/// <summary>
		/// Points vfPropRef at the deserialized style object so later validations write their
		/// layers into the same instance that _Style holds, then hides unused effect properties
		/// before the base handler runs.
		/// </summary>
		protected override void OnDeserialization (object sender) {
			this.vfPropRef = (VFontPropertiesRef)this._Style.Value;
			this.UpdatePropertyVisibility ();
			base.OnDeserialization (sender);
		}

		/// <summary>
		/// Read-only output exposed as a binding source; its value is replaced only inside
		/// ValidateComponent2.
		/// </summary>
		[VCategory ("Style")]
		[VBindable (VBindableSupport.Source)]
		[VFontPresetType (VFontPresetType.Font2DStyle)]
		public VFontPropertiesRef Style {
			get {
				return (VFontPropertiesRef)this._Style.Value;
			}
		}

		/// <summary>
		/// Slot in the four-layer draw list where the plain layer is placed; the values 0 to 3
		/// match the range ValidateComponent2 clamps to.
		/// </summary>
		public enum LayerDrawIndex {
			First,
			Second,
			Third,
			Fourth
		}

		[VCategory ("PlainLayer")]
		[DefaultValue (LayerDrawIndex.First)]
		[Sort (1)]
		public LayerDrawIndex PlainLayerDrawIndex {
			// Stored as int, so a bound or loaded value outside 0..3 casts to an undefined enum
			// member here; ValidateComponent2 clamps the raw int instead of relying on this cast.
			get { return (LayerDrawIndex)this._PlainLayerDrawIndex.Value; }
			set { this._PlainLayerDrawIndex.SetValue ((int)value); }
		}

		[VCategory ("PlainLayer")]
		[DefaultValue (VAdv2DTextureFont.Texturing.Textured)]
		[Sort (2)]
		public VAdv2DTextureFont.Texturing PlainLayerTextureMode {
			get { return (VAdv2DTextureFont.Texturing)this._PlainLayerTextureMode.Value; }
			set { this._PlainLayerTextureMode.SetValue ((int)value); }
		}

		[VCategory ("PlainLayer")]
		[DefaultValue (0f)]
		[MinMax (Single.MinValue, Single.MaxValue, 0.01f)]
		[Sort (3)]
		public float PlainLayerXOffset {
			get { return this._PlainLayerXOffset.Value; }
			set { this._PlainLayerXOffset.SetValue (value); }
		}

		[VCategory ("PlainLayer")]
		[DefaultValue (0f)]
		[MinMax (Single.MinValue, Single.MaxValue, 0.01f)]
		[Sort (4)]
		public float PlainLayerYOffset {
			get { return this._PlainLayerYOffset.Value; }
			set { this._PlainLayerYOffset.SetValue (value); }
		}

		[VCategory ("PlainLayer")]
		[DefaultValue (true)]
		[Sort (5)]
		public bool PlainLayerEnabled {
			get { return this._PlainLayerEnabled.Value; }
			set { this._PlainLayerEnabled.SetValue (value); }
		}

		/// <summary>
		/// Not bindable; a change here is also what triggers the visibility refresh in
		/// ValidateComponent2.
		/// </summary>
		[VCategory ("Effect1")]
		[DefaultValue (VAdv2DTextureFont.DFLayerStyle.None)]
		[VBindable (VBindableSupport.None)]
		[Sort (1)]
		public VAdv2DTextureFont.DFLayerStyle Effect1Style {
			get { return (VAdv2DTextureFont.DFLayerStyle)this._Effect1Style.Value; }
			set { this._Effect1Style.SetValue ((int)value); }
		}

		[VCategory ("Effect1")]
		[DefaultValue (VAdv2DTextureFont.Texturing.None)]
		[Sort (2)]
		public VAdv2DTextureFont.Texturing Effect1TextureMode {
			get { return (VAdv2DTextureFont.Texturing)this._Effect1TextureMode.Value; }
			set { this._Effect1TextureMode.SetValue ((int)value); }
		}
		
		/// <summary>
		/// Edited without alpha; transparency comes only from Effect1Alpha.
		/// </summary>
		[VCategory ("Effect1")]
		[WithAlpha (false)]
		[DefaultValue (typeof(Color), "Blue")]
		[Sort (3)]
		public Color Effect1Color {
			get { return this._Effect1Color.Value; }
			set { this._Effect1Color.SetValue (value); }
		}

		/// <summary>
		/// Percentage from 0 to 100, divided by 100 and clamped when the layer is built.
		/// </summary>
		[VCategory ("Effect1")]
		[DefaultValue (100f)]
		[MinMax (0f, 100f, 1f)]
		[Sort (4)]
		public float Effect1Alpha {
			get { return this._Effect1Alpha.Value; }
			set { this._Effect1Alpha.SetValue (value); }
		}

		/// <summary>
		/// The same range of -100 to 100 is used for each effect's start offset.
		/// </summary>
		[VCategory ("Effect1")]
		[DefaultValue (3f)]
		[MinMax (-100f, 100f, 0.05f)]
		[Sort (5)]
		public float Effect1StartOffset {
			get { return this._Effect1StartOffset.Value; }
			set { this._Effect1StartOffset.SetValue (value); }
		}

		[VCategory ("Effect1")]
		[DefaultValue (2f)]
		[MinMax (0f, Single.MaxValue, 0.05f)]
		[Sort (6)]
		public float Effect1Strength {
			get { return this._Effect1Strength.Value; }
			set { this._Effect1Strength.SetValue (value); }
		}

		[VCategory ("Effect1")]
		[DefaultValue (0f)]
		[MinMax (0f, Single.MaxValue, 0.05f)]
		[Sort (7)]
		public float Effect1Blur {
			get { return this._Effect1Blur.Value; }
			set { this._Effect1Blur.SetValue (value); }
		}

		[VCategory ("Effect1")]
		[DefaultValue (0f)]
		[MinMax (Single.MinValue, Single.MaxValue, 0.01f)]
		[Sort (8)]
		public float Effect1X {
			get { return this._Effect1X.Value; }
			set { this._Effect1X.SetValue (value); }
		}

		[VCategory ("Effect1")]
		[DefaultValue (0f)]
		[MinMax (Single.MinValue, Single.MaxValue, 0.01f)]
		[Sort (9)]
		public float Effect1Y {
			get { return this._Effect1Y.Value; }
			set { this._Effect1Y.SetValue (value); }
		}

		[VCategory ("Effect1")]
		[DefaultValue (0f)]
		[MinMax (Single.MinValue, Single.MaxValue, 0.01f)]
		[Sort (10)]
		public float Effect1Z {
			get { return this._Effect1Z.Value; }
			set { this._Effect1Z.SetValue (value); }
		}

		[VCategory ("Effect2")]
		[DefaultValue (VAdv2DTextureFont.DFLayerStyle.None)]
		[VBindable (VBindableSupport.None)]
		[Sort (1)]
		public VAdv2DTextureFont.DFLayerStyle Effect2Style {
			get { return (VAdv2DTextureFont.DFLayerStyle)this._Effect2Style.Value; }
			set { this._Effect2Style.SetValue ((int)value); }
		}

		[VCategory ("Effect2")]
		[DefaultValue (VAdv2DTextureFont.Texturing.None)]
		[Sort (2)]
		public VAdv2DTextureFont.Texturing Effect2TextureMode {
			get { return (VAdv2DTextureFont.Texturing)this._Effect2TextureMode.Value; }
			set { this._Effect2TextureMode.SetValue ((int)value); }
		}

		[VCategory ("Effect2")]
		[WithAlpha (false)]
		[DefaultValue (typeof(Color), "LimeGreen")]
		[Sort (32)]
		public Color Effect2Color {
			get { return this._Effect2Color.Value; }
			set { this._Effect2Color.SetValue (value); }
		}

		[VCategory ("Effect2")]
		[DefaultValue (100f)]
		[MinMax (0f, 100f, 1f)]
		[Sort (4)]
		public float Effect2Alpha {
			get { return this._Effect2Alpha.Value; }
			set { this._Effect2Alpha.SetValue (value); }
		}

		[VCategory ("Effect2")]
		[DefaultValue (3f)]
		[MinMax (-100f, 100f, 0.05f)]
		[Sort (5)]
		public float Effect2StartOffset {
			get { return this._Effect2StartOffset.Value; }
			set { this._Effect2StartOffset.SetValue (value); }
		}

		[VCategory ("Effect2")]
		[DefaultValue (2f)]
		[MinMax (0f, Single.MaxValue, 0.05f)]
		[Sort (6)]
		public float Effect2Strength {
			get { return this._Effect2Strength.Value; }
			set { this._Effect2Strength.SetValue (value); }
		}

		[VCategory ("Effect2")]
		[DefaultValue (0f)]
		[MinMax (0f, Single.MaxValue, 0.05f)]
		[Sort (7)]
		public float Effect2Blur {
			get { return this._Effect2Blur.Value; }
			set { this._Effect2Blur.SetValue (value); }
		}

		[VCategory ("Effect2")]
		[DefaultValue (0f)]
		[MinMax (Single.MinValue, Single.MaxValue, 0.01f)]
		[Sort (8)]
		public float Effect2X {
			get { return this._Effect2X.Value; }
			set { this._Effect2X.SetValue (value); }
		}

		[VCategory ("Effect2")]
		[DefaultValue (0f)]
		[MinMax (Single.MinValue, Single.MaxValue, 0.01f)]
		[Sort (9)]
		public float Effect2Y {
			get { return this._Effect2Y.Value; }
			set { this._Effect2Y.SetValue (value); }
		}

		[VCategory ("Effect2")]
		[DefaultValue (0f)]
		[MinMax (Single.MinValue, Single.MaxValue, 0.01f)]
		[Sort (10)]
		public float Effect2Z {
			get { return this._Effect2Z.Value; }
			set { this._Effect2Z.SetValue (value); }
		}

		[VCategory ("Effect3")]
		[DefaultValue (VAdv2DTextureFont.DFLayerStyle.None)]
		[VBindable (VBindableSupport.None)]
		[Sort (1)]
		public VAdv2DTextureFont.DFLayerStyle Effect3Style {
			get { return (VAdv2DTextureFont.DFLayerStyle)this._Effect3Style.Value; }
			set { this._Effect3Style.SetValue ((int)value); }
		}

		[VCategory ("Effect3")]
		[DefaultValue (VAdv2DTextureFont.Texturing.None)]
		[Sort (2)]
		public VAdv2DTextureFont.Texturing Effect3TextureMode {
			get { return (VAdv2DTextureFont.Texturing)this._Effect3TextureMode.Value; }
			set { this._Effect3TextureMode.SetValue ((int)value); }
		}

		[VCategory ("Effect3")]
		[WithAlpha (false)]
		[DefaultValue (typeof(Color), "Yellow")]
		[Sort (3)]
		public Color Effect3Color {
			get { return this._Effect3Color.Value; }
			set { this._Effect3Color.SetValue (value); }
		}

		[VCategory ("Effect3")]
		[DefaultValue (100f)]
		[MinMax (0f, 100f, 1f)]
		[Sort (4)]
		public float Effect3Alpha {
			get { return this._Effect3Alpha.Value; }
			set { this._Effect3Alpha.SetValue (value); }
		}

		[VCategory ("Effect3")]
		[DefaultValue (3f)]
		[MinMax (-100f, 100f, 0.05f)]
		[Sort (5)]
		public float Effect3StartOffset {
			get { return this._Effect3StartOffset.Value; }
			set { this._Effect3StartOffset.SetValue (value); }
		}

		[VCategory ("Effect3")]
		[DefaultValue (2f)]
		[MinMax (0f, Single.MaxValue, 0.05f)]
		[Sort (6)]
		public float Effect3Strength {
			get { return this._Effect3Strength.Value; }
			set { this._Effect3Strength.SetValue (value); }
		}

		[VCategory ("Effect3")]
		[DefaultValue (0f)]
		[MinMax (0f, Single.MaxValue, 0.05f)]
		[Sort (7)]
		public float Effect3Blur {
			get { return this._Effect3Blur.Value; }
			set { this._Effect3Blur.SetValue (value); }
		}

		[VCategory ("Effect3")]
		[DefaultValue (0f)]
		[MinMax (Single.MinValue, Single.MaxValue, 0.01f)]
		[Sort (8)]
		public float Effect3X {
			get { return this._Effect3X.Value; }
			set { this._Effect3X.SetValue (value); }
		}

		[VCategory ("Effect3")]
		[DefaultValue (0f)]
		[MinMax (Single.MinValue, Single.MaxValue, 0.01f)]
		[Sort (9)]
		public float Effect3Y {
			get { return this._Effect3Y.Value; }
			set { this._Effect3Y.SetValue (value); }
		}

		[VCategory ("Effect3")]
		[DefaultValue (0f)]
		[MinMax (Single.MinValue, Single.MaxValue, 0.01f)]
		[Sort (10)]
		public float Effect3Z {
			get { return this._Effect3Z.Value; }
			set { this._Effect3Z.SetValue (value); }
		}

		/// <summary>
		/// Snapshots from the previous validation, used only to decide whether the output group or
		/// the property visibility must be refreshed.
		/// </summary>
		private VAdv2DTextureFont.DFLayerStyle lastFX1Style;
		private VAdv2DTextureFont.DFLayerStyle lastFX2Style;
		private VAdv2DTextureFont.DFLayerStyle lastFX3Style;

		/// <summary>
		/// Starts false, so an enabled plain layer counts as a change on the first validation.
		/// </summary>
		private bool lastPlainEnabled;
		private float lastPlainX;
		private float lastPlainY;
		private VAdv2DTextureFont.Texturing lastPlainTextureMode;
		/// <summary>
		/// Work is done only when group A is dirty. It fills index 0 with the plain layer (or
		/// Empty) and indices 1 to 3 with the effect layers, moves the plain entry to its draw
		/// slot, and writes a copy of the list into the shared style object. It returns groups with
		/// BGroup.a added when something counted as a change. An effect whose style is not None
		/// always counts as a change, while the plain layer is compared field by field against the
		/// snapshots.
		/// </summary>
		protected override BGroup ValidateComponent2 (VRenderer renderer, VDevice device, BGroup groups) {
			if ((groups & BGroup.A) != 0) {

				bool changed = false;
				bool changedVis = false;

				VAdv2DTextureFont.DFLayer layer;

				// An enabled plain layer starts from the MasterPlain template, and only its X/Y
				// position and texture mode are overridden from the inputs.
				if(this._PlainLayerEnabled.Value) {
					layer = VAdv2DTextureFont.DFLayer.MasterPlain;
					layer.Position.X = this._PlainLayerXOffset.Value;
					layer.Position.Y = this._PlainLayerYOffset.Value;
					layer.TextureMode = (VAdv2DTextureFont.Texturing)this._PlainLayerTextureMode.Value;
					
					this.dfLayers[0] = layer;

					// Only position, texture mode and the enabled switch are compared; any
					// difference from the last pass flags a change.
					if (!this.lastPlainEnabled || lastPlainX != layer.Position.X || lastPlainY != layer.Position.Y || lastPlainTextureMode != layer.TextureMode) changed = true;
					this.lastPlainEnabled = true;
					this.lastPlainX = layer.Position.X;
					this.lastPlainY = layer.Position.Y;
					this.lastPlainTextureMode = layer.TextureMode;
				} else {
					// A disabled plain layer still occupies slot 0 as Empty, and a change is
					// flagged only on the transition from enabled to disabled.
					this.dfLayers[0] = VAdv2DTextureFont.DFLayer.Empty;
					if (this.lastPlainEnabled) {
						changed = true;
						this.lastPlainEnabled = false;
					}
				}

				// Starts from the entry currently at index 1 and always overwrites its style; the
				// other fields are replaced only when the style is not None, so a None entry keeps
				// its earlier values.
				layer = this.dfLayers[1];
				layer.Style = (VAdv2DTextureFont.DFLayerStyle)this._Effect1Style.Value;
				if (layer.Style != VAdv2DTextureFont.DFLayerStyle.None) {
					// Percent to 0..1 with clamping: 50 gives 0.5, 150 gives 1 and -20 gives 0.
					float alpha = this._Effect1Alpha.Value / 100;
					if (alpha < 0) alpha = 0; else if (alpha > 1) alpha = 1;
					// The color is converted first and its alpha is then overwritten, so only the
					// separate Alpha value controls transparency.
					layer.Color = new Color4 (this._Effect1Color.Value);
					layer.Color.Alpha = alpha;
					layer.StartOffset = this._Effect1StartOffset.Value;
					layer.Strength = this._Effect1Strength.Value;
					layer.Blur = this._Effect1Blur.Value;
					layer.Position = new Vector3 (this._Effect1X.Value, this._Effect1Y.Value, this._Effect1Z.Value);
					layer.TextureMode = (VAdv2DTextureFont.Texturing)this._Effect1TextureMode.Value;
					// A visibility refresh is needed only when the style differs from the last
					// pass, because the style alone decides which properties are shown.
					if (lastFX1Style != layer.Style) changedVis = true;
					this.lastFX1Style = layer.Style;
					changed = true;
				} else if (lastFX1Style != VAdv2DTextureFont.DFLayerStyle.None) {
					changed = true;
					changedVis = true;
					this.lastFX1Style = VAdv2DTextureFont.DFLayerStyle.None;
				}
				this.dfLayers[1] = layer;

				// Same steps as effect 1, applied to slot 2.
				layer = this.dfLayers[2];
				layer.Style = (VAdv2DTextureFont.DFLayerStyle)this._Effect2Style.Value;
				if (layer.Style != VAdv2DTextureFont.DFLayerStyle.None) {
					float alpha = this._Effect2Alpha.Value / 100;
					if (alpha < 0) alpha = 0; else if (alpha > 1) alpha = 1;
					layer.Color = new Color4 (this._Effect2Color.Value);
					layer.Color.Alpha = alpha;
					layer.StartOffset = this._Effect2StartOffset.Value;
					layer.Strength = this._Effect2Strength.Value;
					layer.Blur = this._Effect2Blur.Value;
					layer.Position = new Vector3 (this._Effect2X.Value, this._Effect2Y.Value, this._Effect2Z.Value);
					layer.TextureMode = (VAdv2DTextureFont.Texturing)this._Effect2TextureMode.Value;
					if (lastFX2Style != layer.Style) changedVis = true;
					this.lastFX2Style = layer.Style;
					changed = true;
				} else if (lastFX2Style != VAdv2DTextureFont.DFLayerStyle.None) {
					changed = true;
					changedVis = true;
					this.lastFX2Style = VAdv2DTextureFont.DFLayerStyle.None;
				}
				this.dfLayers[2] = layer;

				// Same steps as effect 1, applied to slot 3.
				layer = this.dfLayers[3];
				layer.Style = (VAdv2DTextureFont.DFLayerStyle)this._Effect3Style.Value;
				if (layer.Style != VAdv2DTextureFont.DFLayerStyle.None) {
					float alpha = this._Effect3Alpha.Value / 100;
					if (alpha < 0)
						alpha = 0;
					else if (alpha > 1)
						alpha = 1;
					layer.Color = new Color4(this._Effect3Color.Value);
					layer.Color.Alpha = alpha;
					layer.StartOffset = this._Effect3StartOffset.Value;
					layer.Strength = this._Effect3Strength.Value;
					layer.Blur = this._Effect3Blur.Value;
					layer.Position = new Vector3(this._Effect3X.Value, this._Effect3Y.Value, this._Effect3Z.Value);
					layer.TextureMode = (VAdv2DTextureFont.Texturing)this._Effect3TextureMode.Value;
					if (lastFX3Style != layer.Style) changedVis = true;
					this.lastFX3Style = layer.Style;
					changed = true;
				} else if (lastFX3Style != VAdv2DTextureFont.DFLayerStyle.None) {
					changed = true;
					changedVis = true;
					this.lastFX3Style = VAdv2DTextureFont.DFLayerStyle.None;
				}
				this.dfLayers[3] = layer;

				// Clamped to 0..3, so a raw value of 7 becomes 3 and -1 becomes 0.
				int plainIndex = this._PlainLayerDrawIndex.Value;
				if (plainIndex < 0) plainIndex = 0; else if (plainIndex > 3) plainIndex = 3;
				// Moves the plain entry by removing it and inserting it again. With index 2,
				// [P,E1,E2,E3] becomes [E1,E2,E3] and then [E1,E2,P,E3].
				if (plainIndex != 0) {
					var plain = this.dfLayers[0];
					this.dfLayers.RemoveAt(0);
					this.dfLayers.Insert(plainIndex, plain);
				}
				// A new draw slot for the plain layer counts as a change even when no layer values
				// differ.
				if (this.lastPlainIndex != plainIndex) {
					this.lastPlainIndex = plainIndex;
					changed = true;
				}

				((V2DFontStyle)this.vfPropRef.Properties).StyleLayers = this.dfLayers.ToArray ();
				// The layer array copied into vfPropRef just above is published by storing the
				// same vfPropRef instance in _Style again on every pass.
				this._Style.SetValue(this.vfPropRef);

				// Adding BGroup.a, the group that _Style was created in, marks the output as
				// changed for the caller.
				if (changed) groups |= BGroup.a;
				// Refreshed only when an effect style changed, not on every value edit.
				if (changedVis) this.UpdatePropertyVisibility ();
			}
			// Returned unchanged when group A was not included.
			return groups;
		}

		/// <summary>
		/// Called from the constructor, from OnDeserialization and from ValidateComponent2. For
		/// each effect, None hides all nine of its value properties, Plain hides start offset,
		/// strength and blur, Ballon hides only strength, and any other style shows all nine. The
		/// Style selectors themselves are never hidden.
		/// </summary>
		private void UpdatePropertyVisibility () {
			// ---------- EFFECT 1 ------------
			if (this.Effect1Style == VAdv2DTextureFont.DFLayerStyle.None) {
				this._Effect1TextureMode.Hidden = true;
				this._Effect1StartOffset.Hidden = true;
				this._Effect1Strength.Hidden = true;
				this._Effect1X.Hidden = true;
				this._Effect1Y.Hidden = true;
				this._Effect1Z.Hidden = true;
				this._Effect1Color.Hidden = true;
				this._Effect1Alpha.Hidden = true;
				this._Effect1Blur.Hidden = true;
			} else {

				this._Effect1TextureMode.Hidden = false;
				this._Effect1StartOffset.Hidden = false;
				this._Effect1Strength.Hidden = false;
				this._Effect1X.Hidden = false;
				this._Effect1Y.Hidden = false;
				this._Effect1Z.Hidden = false;
				this._Effect1Color.Hidden = false;
				this._Effect1Alpha.Hidden = false;
				this._Effect1Blur.Hidden = false;

				if (this.Effect1Style == VAdv2DTextureFont.DFLayerStyle.Plain) {
					this._Effect1StartOffset.Hidden = true;
					this._Effect1Strength.Hidden = true;
					this._Effect1Blur.Hidden = true;
				} else if (this.Effect1Style == VAdv2DTextureFont.DFLayerStyle.Ballon) {
					this._Effect1Strength.Hidden = true;
				}
			}

			// ---------- EFFECT 2 ------------
			if (this.Effect2Style == VAdv2DTextureFont.DFLayerStyle.None) {
				this._Effect2TextureMode.Hidden = true;
				this._Effect2StartOffset.Hidden = true;
				this._Effect2Strength.Hidden = true;
				this._Effect2X.Hidden = true;
				this._Effect2Y.Hidden = true;
				this._Effect2Z.Hidden = true;
				this._Effect2Color.Hidden = true;
				this._Effect2Alpha.Hidden = true;
				this._Effect2Blur.Hidden = true;
			} else {

				this._Effect2TextureMode.Hidden = false;
				this._Effect2StartOffset.Hidden = false;
				this._Effect2Strength.Hidden = false;
				this._Effect2X.Hidden = false;
				this._Effect2Y.Hidden = false;
				this._Effect2Z.Hidden = false;
				this._Effect2Color.Hidden = false;
				this._Effect2Alpha.Hidden = false;
				this._Effect2Blur.Hidden = false;

				if (this.Effect2Style == VAdv2DTextureFont.DFLayerStyle.Plain) {
					this._Effect2StartOffset.Hidden = true;
					this._Effect2Strength.Hidden = true;
					this._Effect2Blur.Hidden = true;
				} else if (this.Effect2Style == VAdv2DTextureFont.DFLayerStyle.Ballon) {
					this._Effect2Strength.Hidden = true;
				}
			}

			// ---------- EFFECT 3 ------------
			if (this.Effect3Style == VAdv2DTextureFont.DFLayerStyle.None) {
				this._Effect3TextureMode.Hidden = true;
				this._Effect3StartOffset.Hidden = true;
				this._Effect3Strength.Hidden = true;
				this._Effect3X.Hidden = true;
				this._Effect3Y.Hidden = true;
				this._Effect3Z.Hidden = true;
				this._Effect3Color.Hidden = true;
				this._Effect3Alpha.Hidden = true;
				this._Effect3Blur.Hidden = true;
			} else {

				this._Effect3TextureMode.Hidden = false;
				this._Effect3StartOffset.Hidden = false;
				this._Effect3Strength.Hidden = false;
				this._Effect3X.Hidden = false;
				this._Effect3Y.Hidden = false;
				this._Effect3Z.Hidden = false;
				this._Effect3Color.Hidden = false;
				this._Effect3Alpha.Hidden = false;
				this._Effect3Blur.Hidden = false;

				if (this.Effect3Style == VAdv2DTextureFont.DFLayerStyle.Plain) {
					this._Effect3StartOffset.Hidden = true;
					this._Effect3Strength.Hidden = true;
					this._Effect3Blur.Hidden = true;
				} else if (this.Effect3Style == VAdv2DTextureFont.DFLayerStyle.Ballon) {
					this._Effect3Strength.Hidden = true;
				}
			}

			// The editor refresh runs only in design mode, and the null-conditional call skips it
			// when no bridge is set.
			if (VRenderer.DesignMode) Global.GLOBALBRIDGE?.RefreshEditors (this, false);
		}


		/// <summary>
		/// Copies an existing V2DFontStyle into the input fields. Unsorted layer 0 supplies the
		/// plain layer and layers 1 to 3 supply the effects, and any effect slot the preset lacks
		/// has its style set to None. Alpha is stored back as a percentage, so 0.25 becomes 25.
		/// </summary>
		private void FillPropertiesFromPreset (VFontProperties fontProperties) {
			// The type test is also false for null, so a null preset leaves every field at its
			// current value.
			if (!(fontProperties is V2DFontStyle)) return;
			try {
				var props = fontProperties as V2DFontStyle;
				var layers = props.GetStyleLayersUnsorted ();
				// A missing or empty layer list leaves every field unchanged, including the
				// plain-layer values.
				if (layers == null || layers.Length == 0) return;
				// The draw slot comes from the preset's own plain-layer index rather than from the
				// order of the unsorted array.
				this._PlainLayerDrawIndex.Value = props.GetPlainLayerIndex ();
				// The plain layer counts as enabled only when slot 0 has the FirstPlain style.
				this._PlainLayerEnabled.Value = layers[0].Style == VAdv2DTextureFont.DFLayerStyle.FirstPlain;
				this._PlainLayerTextureMode.Value = (int)layers[0].TextureMode;
				this._PlainLayerXOffset.Value = layers[0].Position.X;
				this._PlainLayerYOffset.Value = layers[0].Position.Y;

				if (layers.Length > 1) {
					this._Effect1Color.Value = layers[1].Color.ToColor ();
					this._Effect1Alpha.Value = layers[1].Color.Alpha * 100;
					this._Effect1Blur.Value = layers[1].Blur;
					this._Effect1StartOffset.Value = layers[1].StartOffset;
					this._Effect1Strength.Value = layers[1].Strength;
					this._Effect1Style.Value = (int)layers[1].Style;
					this._Effect1TextureMode.Value = (int)layers[1].TextureMode;
					this._Effect1X.Value = layers[1].Position.X;
					this._Effect1Y.Value = layers[1].Position.Y;
					this._Effect1Z.Value = layers[1].Position.Z;
				} else {
					this._Effect1Style.Value = (int)VAdv2DTextureFont.DFLayerStyle.None;
				}

				if (layers.Length > 2) {
					this._Effect2Color.Value = layers[2].Color.ToColor ();
					this._Effect2Alpha.Value = layers[2].Color.Alpha * 100;
					this._Effect2Blur.Value = layers[2].Blur;
					this._Effect2StartOffset.Value = layers[2].StartOffset;
					this._Effect2Strength.Value = layers[2].Strength;
					this._Effect2Style.Value = (int)layers[2].Style;
					this._Effect2TextureMode.Value = (int)layers[2].TextureMode;
					this._Effect2X.Value = layers[2].Position.X;
					this._Effect2Y.Value = layers[2].Position.Y;
					this._Effect2Z.Value = layers[2].Position.Z;
				} else {
					this._Effect2Style.Value = (int)VAdv2DTextureFont.DFLayerStyle.None;
				}

				if (layers.Length > 3) {
					this._Effect3Color.Value = layers[3].Color.ToColor();
					this._Effect3Alpha.Value = layers[3].Color.Alpha * 100;
					this._Effect3Blur.Value = layers[3].Blur;
					this._Effect3StartOffset.Value = layers[3].StartOffset;
					this._Effect3Strength.Value = layers[3].Strength;
					this._Effect3Style.Value = (int)layers[3].Style;
					this._Effect3TextureMode.Value = (int)layers[3].TextureMode;
					this._Effect3X.Value = layers[3].Position.X;
					this._Effect3Y.Value = layers[3].Position.Y;
					this._Effect3Z.Value = layers[3].Position.Z;
				} else {
					this._Effect3Style.Value = (int)VAdv2DTextureFont.DFLayerStyle.None;
				}
			} catch (Exception ex) {
				// Errors are logged without a popup and not rethrown; fields assigned before the
				// failure keep their new values.
				VLog.Error (this, SR.E21512, ex, VPopup.Never);
			}
		}

		#region IManagedCategories
		///<summary>
		/// 	Gets a value indicating whether this instance can sort.
		/// </summary>
		///<value>
		/// 	<c>true</c> if this instance can sort; otherwise, <c>false</c>.
		/// </value>
		public bool CanSort {
			get { return true; }
		}

		/// <summary>
		/// Gets the default collapsed category names.
		/// </summary>
		/// <returns>
		/// An array of strings specifying the category names.
		/// </returns>
		public String[] GetDefaultCollapsed () {
			// Returns null rather than an empty array.
			return null;
		}

		/// <summary>
		/// Gets the sorted categorie names.
		/// </summary>
		/// <returns>
		/// An array of strings specifying the cateogry names.
		/// </returns>
		public String[] GetSortedCats () {
			// Returns the shared static array itself, so a caller that modifies it changes the
			// order for every instance.
			return TextStyle2D.SORTED;
		}

		/// <summary>
		/// Category order for the property editor: the plain layer first, then the three effects in
		/// sequence.
		/// </summary>
		[Localizable (false)]
		private static String[] SORTED = new String[] {	"PlainLayer",
														"Effect1",
														"Effect2",
														"Effect3"
													  };
		#endregion
	}
	#endregion
}
