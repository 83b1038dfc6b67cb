/*
 * Runs a horizontally scrolling ticker text. ValidateComponent2 reacts to the group flags it is
 * given: it refreshes the emoji font, font metrics and shaped text resources, caches the layout
 * settings, and then calls GenerateValue3 at most once per renderer round trip. GenerateValue3
 * splits the shaped characters between visibleQ, which holds positioned characters inside the
 * width envelope, and invisibleQ, which holds the characters waiting to enter. Each pass it shifts
 * the visible ones, moves characters across the envelope edges and publishes the visible set into
 * a cloned VText exposed through TextSource. startTx and endTx are signed sequence positions of
 * the text's first and last characters; they steer text edits, direction flips and the four edge
 * events. Play, Pause, Continue and Reset only change the play factor or null the queues, so the
 * next pass rebuilds them.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Drawing;
using System.Drawing.Text;
using System.Collections.Generic;
using IGlobalComponent = Zalrafen.Kernel.CModel.IGlobalComponent;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Designer.Shared;
using Float = System.Single;


namespace Zalrafen.Fonts
{
	[Zalrafen.Kernel.MetaData()]
	public class ScrollText : Zalrafen.Fonts.VTextProvider, IValueGenerator, IDynamicIcon, IGlobalComponent, IUriLoader, IEditableText, Zalrafen.Kernel.CModel.IManagedCategories {

		#region Properties

		/// <summary>
		/// Lists every upper-case group whose bit ValidateComponent2 tests, so changes in any of
		/// them reach validation.
		/// </summary>
		protected override BGroup InputGroups {
			get { return BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.E | BGroup.Z; }
		}

		/// <summary>
		/// When true, Activate calls Play and Deactivate calls Pause then Reset; when false the
		/// global activation hooks leave the ticker as it is.
		/// </summary>
		[VBindable()]
		[VCategory("Text")]
		[DefaultValue(true)]
		public bool AutoActivate
		{
			get { return _AutoActivate.Value; }
			set { _AutoActivate.SetValue(value); }
		}

		/// <summary>
		/// Read-only output holding the VResText that GenerateValue3 creates from a clone of the
		/// shaped text; ValidateComponent2 sets it to null to force a fresh clone on the next pass.
		/// </summary>
		[VBindable(Kernel.CModel.VBindableSupport.Source)]
		[VCategory("Text")]
		public VResText TextSource
		{
			get { return (VResText)_TextSource.Value; }
		}

		/// <summary>
		/// Besides being shaped through TextPS, the value is copied into newText, which
		/// GenerateValue3 compares against lastQueueText to decide whether to append, truncate or
		/// rebuild the running queues.
		/// </summary>
		[VCategory("Text")]
		[DefaultValue("Text")]
		[System.ComponentModel.Editor(
			 "Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer",
			 typeof(System.Drawing.Design.UITypeEditor)
			), TextEditor(VTextType.PlainMultiLine, false)]
		public string Text
		{
			get { return _Text.Value; }
			set { _Text.SetValue(value); }
		}

		/// <summary>
		/// Hands the base text provider the same VString that backs Text.
		/// </summary>
		internal override VString GetTextInputProperty() {
			return _Text;
		}

		[VBindable()]
		[VCategory("Font")]
		[Zalrafen.Kernel.IO.VFontPresetType(VFontPresetType.Typeface)]
		[System.ComponentModel.Editor(
			 "Zalrafen.Designer.FontPresetTypeUITypeEditor, Zalrafen.Designer",
			 typeof(System.Drawing.Design.UITypeEditor)
			)]
		public VFontPropertiesRef Font
		{
			get { return (VFontPropertiesRef)_Font.Value; }
			set { _Font.SetValue(value); }
		}

		/// <summary>
		/// Follows the ResetPropertyName convention System.ComponentModel uses for restoring
		/// defaults, putting back the typeface the constructor assigns.
		/// </summary>
		private void ResetFont() {
			_Font.SetValue(VTextProvider.DEFAULT_TYPEFACE);
		}

		/// <summary>
		/// Reports No when the wrapper is absent, Yes when it is unbound and so editable, and
		/// ReadOnly when a binding drives it; the other Has members below follow the same three
		/// cases.
		/// </summary>
		HasProperty IEditableText.HasFont {
			get {
				if (object.ReferenceEquals(this._Font, null)) return HasProperty.No;
				if (this._Font.Binding == null) return HasProperty.Yes;
				return HasProperty.ReadOnly;
			}
		}

		[VCategory("Layout")]
		[DefaultValue(false)]
		[Sort(0, 0)]
		[Visual(VisualFlag.Refresh)]
		public bool RightToLeft
		{
			get { return _RightToLeft.Value; }
			set { _RightToLeft.SetValue(value); }
		}

		HasProperty IEditableText.HasRightToLeft {
			get {
				if (object.ReferenceEquals(this._RightToLeft, null)) return HasProperty.No;
				if (this._RightToLeft.Binding == null) return HasProperty.Yes;
				return HasProperty.ReadOnly;
			}
		}

		/// <summary>
		/// Passed into TextPS, so a change reshapes the text rather than only moving it.
		/// </summary>
		[VCategory("Layout")]
		[DefaultValue(0f)]
		[MinMax(Float.MinValue, Float.MaxValue, 0.01f)]
		[Sort(1, 0)]
		public Float CharSpacing
		{
			get { return _CharSpacing.Value; }
			set { _CharSpacing.SetValue(value); }
		}

		HasProperty IEditableText.HasCharSpacing {
			get {
				if (object.ReferenceEquals(this._CharSpacing, null)) return HasProperty.No;
				if (this._CharSpacing.Binding == null) return HasProperty.Yes;
				return HasProperty.ReadOnly;
			}
		}

		[VCategory("Layout")]
		[DefaultValue(false)]
		[Sort(0, 0)]
		public bool Kerning
		{
			get { return _Kerning.Value; }
			set { _Kerning.SetValue(value); }
		}

		HasProperty IEditableText.HasKerning {
			get {
				if (object.ReferenceEquals(this._Kerning, null)) return HasProperty.No;
				if (this._Kerning.Binding == null) return HasProperty.Yes;
				return HasProperty.ReadOnly;
			}
		}

		/// <summary>
		/// Immediate patches the running queues as soon as the text changes; NextLoop stores a
		/// snapshot and swaps it in only when the last old character has entered the view.
		/// </summary>
		[VCategory("Layout")]
		[DefaultValue(RefreshMode.Immediate)]
                [Sort(2, 0)]
		public RefreshMode Refresh
		{
			get { return (RefreshMode)_Refresh.Value; }
			set { _Refresh.SetValue((int)value); }
		}

		/// <summary>
		/// Width of the scrolling window: GenerateValue3 divides it by VFONT_CHAR_SIZE_REF to get
		/// the envelope in character position units, and a negative value is clamped to zero during
		/// validation.
		/// </summary>
		[VCategory("Layout")]
		[DefaultValue(10f)]
		[MinMax(0f)]
		[Sort(5, 0)]
		public Float Size
		{
			get { return _Size.Value; }
			set { _Size.SetValue(value); }
		}

		HasProperty IEditableText.HasWidth {
			get {
				if (object.ReferenceEquals(this._Size, null)) return HasProperty.No;
				if (this._Size.Binding == null) return HasProperty.Yes;
				return HasProperty.ReadOnly;
			}
		}

		/// <summary>
		/// The text editor's generic Width maps onto Size, and WidthCustomLabel makes the editor
		/// show it as "Size".
		/// </summary>
		Float IEditableText.Width {
			get { return Size; }
			set { Size = value; }
		}

		string IEditableText.WidthCustomLabel
		{
			get { return "Size"; }
		}

		/// <summary>
		/// Each pass shifts by -speed*20*play, so the default 5 moves -100 per frame while playing;
		/// a negative value is clamped to zero, and the sign is flipped for right-to-left.
		/// </summary>
		[VCategory("Layout")]
		[DefaultValue(5f)]
		[MinMax(0f)]
		[Sort(4, 0)]
		public Float Speed
		{
			get { return _Speed.Value; }
			set { _Speed.SetValue(value); }
		}

		/// <summary>
		/// FrameBased moves a fixed step per pass; TimeBased multiplies the step by the elapsed
		/// renderer uptime times 60, so an elapsed 0.5 scales it by 30.
		/// </summary>
		[VCategory("Layout")]
		[DefaultValue(ProgressMode.FrameBased)]
 		[Sort(3,0)]
		public ProgressMode Progress
		{
			get { return (ProgressMode)_Progress.Value; }
			set { _Progress.SetValue((int)value); }
		}

		/// <summary>
		/// Enabling this loads the shared emoji font during validation and discards the queues so
		/// the text is reshaped with emojis.
		/// </summary>
		[VCategory("Emojis")]
		[DefaultValue(false)]
		[Sort(1,0)]
		public bool HandleEmojis
		{
			get { return _HandleEmojis.Value; }
			set { _HandleEmojis.SetValue(value); }
		}

		/// <summary>
		/// Entered as a percentage and divided by 100 before it reaches TextPS, so 150 becomes 1.5;
		/// EmojisSideBearing is scaled the same way, while EmojisYOffset is passed unchanged.
		/// </summary>
		[VCategory("Emojis")]
		[Sort(2,0)]
		[Zalrafen.Kernel.CModel.Percentage()]
		[DefaultValue(100f)]		
		[MinMax(0f, Float.MaxValue)]
		public Float EmojisSize
		{
			get { return _EmojisSize.Value; }
			set { _EmojisSize.SetValue(value); }
		}

		[VCategory("Emojis")]
		[Sort(3,0)]
		[DefaultValue(0f)]
		public Float EmojisYOffset
		{
			get { return _EmojisYOffset.Value; }
			set { _EmojisYOffset.SetValue(value); }
		}

		[VCategory("Emojis")]
		[Sort(4,0)]
		[DefaultValue(0f)]
		[Percentage()]
		public Float EmojisSideBearing
		{
			get { return _EmojisSideBearing.Value; }
			set { _EmojisSideBearing.SetValue(value); }
		}

		/// <summary>
		/// Read-only outputs written by GenerateValue3 only when the size changed, converted back
		/// from envelope units by multiplying with VFONT_CHAR_SIZE_REF.
		/// </summary>
		[VBindable(Kernel.CModel.VBindableSupport.Source)]
		[VCategory("BoundingBox")]
		[Sort(1,0)]
		public Float BoundingBoxX
		{
			get { return _BoundingBoxX.Value; }
		}

		[VBindable(Kernel.CModel.VBindableSupport.Source)]
		[VCategory("BoundingBox")]
		[Sort(2,0)]
		public Float BoundingBoxY
		{
			get { return _BoundingBoxY.Value; }
		}

		[VBindable(Kernel.CModel.VBindableSupport.Source)]
		[VCategory("BoundingBox")]
		[Sort(3,0)]
		public Float BoundingBoxWidth
		{
			get { return _BoundingBoxWidth.Value; }
		}

		[VBindable(Kernel.CModel.VBindableSupport.Source)]
		[VCategory("BoundingBox")]
		[Sort(4,0)]
		public Float BoundingBoxHeight
		{
			get { return _BoundingBoxHeight.Value; }
		}

		#endregion


		#region Member

		// Events and Methods
		private VStaticEvent _OnFirstAtZero;
		/// <summary>
		/// Edge events raised at the end of GenerateValue3 through EnqueueFire, each paired with a
		/// *_Fired flag so it fires once per crossing.
		/// </summary>
		private VStaticEvent _OnFirstIn;
		private VStaticEvent _OnLastOut;
		private VStaticEvent _OnLastIn;
		/// <summary>
		/// Method slots built with the names Play, Pause, Continue and Reset, matching the private
		/// handlers in the InputEvents region.
		/// </summary>
		private VStaticMethod _Play;
		private VStaticMethod _Pause;
		private VStaticMethod _Continue;
		private VStaticMethod _Reset;

		// Properties
		private VBoolean _AutoActivate;
		/// <summary>
		/// Holds the VResText produced by GenerateValue3; null means the next pass clones the
		/// source text again.
		/// </summary>
		private VResourceProperty _TextSource;
		protected VString _Text;
		private VValueType _Font;
		protected VBoolean _RightToLeft;
		protected VSingle _CharSpacing;
		protected VBoolean _Kerning;
		/// <summary>
		/// Stored as int and cast to RefreshMode; _Progress is handled the same way with
		/// ProgressMode.
		/// </summary>
		protected VInt32 _Refresh;
		protected VSingle _Size;
		protected VSingle _Speed;
		protected VInt32 _Progress;
		protected VBoolean _HandleEmojis;
		protected VSingle _EmojisSize;
		protected VSingle _EmojisYOffset;
		protected VSingle _EmojisSideBearing;
		protected VSingle _BoundingBoxX;
		protected VSingle _BoundingBoxY;
		protected VSingle _BoundingBoxWidth;
		protected VSingle _BoundingBoxHeight;

		// Font
		private VResFontMetrics resFontMetrics;
		/// <summary>
		/// Passed back to GetResource as the reuse slot; resFontMetrics is set to null when the
		/// Windows font is not valid, and TXRG only shapes text when the metrics it receives are
		/// non-null and valid.
		/// </summary>
		private VResWindowsFont resWinFont;

		// Text
		private RefreshMode _refresh;
		private VResText vResSrcText;
		private VText lastSrcText;
		private Float _size;
		private Float _speed;
		private ProgressMode _progress;
		private bool _rtl;
		/// <summary>
		/// Text captured in the shaping step; GenerateValue3 normalises its line breaks and
		/// compares it to lastQueueText.
		/// </summary>
		private string newText;

		// Generation
		private VChar[] textCache;
		/// <summary>
		/// True after a NextLoop swap; while set, characters leaving the view are dropped instead
		/// of being recycled into invisibleQ, until startTx returns to zero.
		/// </summary>
		private bool oldText;
		/// <summary>
		/// Sequence positions of the text's first and last character in visibleQ followed by
		/// invisibleQ. Left to right they count up from visibleQ[0] and wrap to lastQTxLen - 1;
		/// right to left they are zero or negative, counted leftwards from the last visibleQ entry.
		/// With "Hello" freshly queued they are 0 and 4, or 0 and -4.
		/// </summary>
		private int startTx, endTx;
		/// <summary>
		/// Text currently loaded into the queues, rebuilt from the characters; lastQTxLen is its
		/// code point count and sets the wrap points of startTx and endTx.
		/// </summary>
		private string lastQueueText;
		private int lastQTxLen;
		private string lastCacheText;
		/// <summary>
		/// Index of the last visible entry from the previous pass, so 12 visible characters give 11
		/// and none gives -1; the NextLoop swap and the In events compare positions against it.
		/// </summary>
		private int visibleChrCount;
		/// <summary>
		/// Renderer uptime of the previous pass, the base for the TimeBased step.
		/// </summary>
		private double lastTime;
		/// <summary>
		/// Setting it to zero forces the bounding box to be recomputed on the next pass.
		/// </summary>
		private float lastSize;
		/// <summary>
		/// Step of the previous pass; a sign change against the current step means the direction
		/// flipped and the queues must be reversed.
		/// </summary>
		private float lastSpeed;
		/// <summary>
		/// Output buffer handed to the destination text; it only grows, and the local vChars in
		/// GenerateValue3 shadows it, hence this.vChars there.
		/// </summary>
		private VChar[] vChars;
		/// <summary>
		/// Starts at uint.MaxValue so the first round-trip comparison in ValidateComponent2
		/// differs.
		/// </summary>
		private uint lastRoundTrip = uint.MaxValue;

		// Events
		private float play;
		private bool FirstAtZero_Fired;
		private bool FirstIn_Fired;
		private bool LastOut_Fired;
		private bool LastIn_Fired;

		#endregion

		#region Object's lists

		/// <summary>
		/// Visible characters ordered by increasing X; left to right they enter at the end and
		/// leave at index 0, right to left they enter at index 0 and leave at the end.
		/// </summary>
		private List<VChar> visibleQ;
		/// <summary>
		/// Characters waiting to enter, in the order they will appear; characters that leave the
		/// view are recycled to its tail.
		/// </summary>
		private Queue<VChar> invisibleQ;

		#endregion

		/// <summary>
		/// Creates every property wrapper with the defaults the attributes declare, plus the method
		/// and event slots, and starts with play at 1 so a new ticker moves immediately.
		/// </summary>
		public ScrollText(Zalrafen.Kernel.CModel.VSite site, string name) : base(site, name) {

			// Properties
			_Font = new VValueType(BGroup.A | BGroup.C | BGroup.Z, this, VTextProvider.DEFAULT_TYPEFACE);
			_Text = new VString(BGroup.B | BGroup.Z, this, "ScrollText " + Zalrafen.License.LicInfo.GetProductString(this));
			_CharSpacing = new VSingle(BGroup.B | BGroup.C | BGroup.Z, this, 0f);
			_Kerning = new VBoolean(BGroup.B | BGroup.C | BGroup.Z, this, false);
			_RightToLeft = new VBoolean(BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, false);
			_Refresh = new VInt32(BGroup.D | BGroup.Z, this, 0);
			_Size = new VSingle(BGroup.D | BGroup.Z, this, 10f);
			_Speed = new VSingle(BGroup.D | BGroup.Z, this, 5f);
			_Progress = new VInt32(BGroup.D | BGroup.Z, this, 0);
			_AutoActivate = new VBoolean(BGroup.D, this, true);
			_HandleEmojis = new VBoolean(BGroup.E, this, false);
			_EmojisSize = new VSingle(BGroup.B|BGroup.C, this, 100);
			_EmojisYOffset = new VSingle(BGroup.B|BGroup.C, this, 0);
			_EmojisSideBearing = new VSingle(BGroup.B|BGroup.C, this, 0);

			// Resource
			_TextSource = new VResourceProperty(BGroup.a | BGroup.b | BGroup.c | BGroup.d | BGroup.z, this, typeof(VResText));
			
			_Play = new VStaticMethod(BGroup.Z, this, "Play", "Play");
			_Pause = new VStaticMethod(BGroup.Z, this, "Pause", "Pause");
			_Continue = new VStaticMethod(BGroup.Z, this, "Continue", "Continue");
			_Reset = new VStaticMethod(BGroup.Z, this, "Reset", "Reset");

			// Events
			_OnFirstAtZero = new VStaticEvent(BGroup.d, this, "OnFirstAtZero", "Events", Zalrafen.Kernel.MetaData.Nodes.ScrollText_Event_OnFirstArZero, "*");
			_OnFirstIn = new VStaticEvent(BGroup.d, this, "OnFirstIn", "Events", Zalrafen.Kernel.MetaData.Nodes.ScrollText_Event_OnFirstIn, "*");
			_OnLastOut = new VStaticEvent(BGroup.d, this, "OnLastOut", "Events", Zalrafen.Kernel.MetaData.Nodes.ScrollText_Event_OnLastOut, "*");
			_OnLastIn = new VStaticEvent(BGroup.d, this, "OnLastIn", "Events", Zalrafen.Kernel.MetaData.Nodes.ScrollText_Event_OnLastIn, "*");

			// BoundingBox
			_BoundingBoxX = new VSingle(BGroup.a | BGroup.d, this, 0);
			_BoundingBoxY = new VSingle(BGroup.a | BGroup.d, this, 0);
			_BoundingBoxWidth = new VSingle(BGroup.a | BGroup.d, this, 0);
			_BoundingBoxHeight = new VSingle(BGroup.a | BGroup.d, this, 0);
			
			// Several member fields are marked Favored: Font, Text and all four methods.
			_Font.Favored = true;
			_Text.Favored = true;
			_Play.Favored = true;
			_Pause.Favored = true;
			_Continue.Favored = true;
			_Reset.Favored = true;

			play = 1f;
		}

		#region Serialization + Deserialization

		/// <summary>
		/// Writes version 6 and the members in a fixed order; Deserialize must read them back in
		/// exactly this order, with the emoji members last.
		/// </summary>
		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context) {
			base.Serialize(serializer, context);

			serializer.WriteVersion(6);

			serializer.Write(_Text);
			serializer.Write(_TextSource);
			serializer.Write(_CharSpacing);
			serializer.Write(_Kerning);
			serializer.Write(_Size);
			serializer.Write(_Speed);
			serializer.Write(_Refresh);
			serializer.Write(_Progress);
			serializer.Write(_Play);
			serializer.Write(_Pause);
			serializer.Write(_Continue);
			serializer.Write(_Reset);
			serializer.Write(_OnFirstAtZero);
			serializer.Write(_OnFirstIn);
			serializer.Write(_OnLastOut);
			serializer.Write(_OnLastIn);
			serializer.Write(_AutoActivate);
			serializer.Write(_RightToLeft);
			serializer.Write(_BoundingBoxX);
			serializer.Write(_BoundingBoxY);
			serializer.Write(_BoundingBoxWidth);
			serializer.Write(_BoundingBoxHeight);
			serializer.Write(_Font);
			serializer.Write(_HandleEmojis);
			serializer.Write(_EmojisSize);
			serializer.Write(_EmojisYOffset);
			serializer.Write(_EmojisSideBearing);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context) {
			base.Deserialize(deserializer, context);

			// Returns the version found in the stream, which decides whether the emoji members are
			// present.
			byte version = deserializer.ReadVersion(6);

			_Text = (VString)deserializer.ReadObject();
			_TextSource = (VResourceProperty)deserializer.ReadObject();
			_CharSpacing = (VSingle)deserializer.ReadObject();
			_Kerning = (VBoolean)deserializer.ReadObject();
			_Size = (VSingle)deserializer.ReadObject();
			_Speed = (VSingle)deserializer.ReadObject();
			_Refresh = (VInt32)deserializer.ReadObject();
			_Progress = (VInt32)deserializer.ReadObject();
			_Play = (VStaticMethod)deserializer.ReadObject();
			_Pause = (VStaticMethod)deserializer.ReadObject();
			_Continue = (VStaticMethod)deserializer.ReadObject();
			_Reset = (VStaticMethod)deserializer.ReadObject();
			_OnFirstAtZero = (VStaticEvent)deserializer.ReadObject();
			_OnFirstIn = (VStaticEvent)deserializer.ReadObject();
			_OnLastOut = (VStaticEvent)deserializer.ReadObject();
			_OnLastIn = (VStaticEvent)deserializer.ReadObject();
			_AutoActivate = (VBoolean)deserializer.ReadObject();
			_RightToLeft = (VBoolean)deserializer.ReadObject();
			_BoundingBoxX = (VSingle)deserializer.ReadObject();
			_BoundingBoxY = (VSingle)deserializer.ReadObject();
			_BoundingBoxWidth = (VSingle)deserializer.ReadObject();
			_BoundingBoxHeight = (VSingle)deserializer.ReadObject();
			_Font = (VValueType)deserializer.ReadObject();

			if (version >= 6) { // 6 is the first version with emojis!
				_HandleEmojis = (VBoolean)deserializer.ReadObject();
				_EmojisSize = (VSingle)deserializer.ReadObject();
				_EmojisYOffset = (VSingle)deserializer.ReadObject();
				_EmojisSideBearing = (VSingle)deserializer.ReadObject();
			} else {
				// Older streams carry no emoji members, so they get the same defaults the
				// constructor uses.
				_HandleEmojis = new VBoolean(BGroup.E, this, false);
				_EmojisSize = new VSingle(BGroup.B|BGroup.C, this, 100);
				_EmojisYOffset = new VSingle(BGroup.B|BGroup.C, this, 0);
				_EmojisSideBearing = new VSingle(BGroup.B|BGroup.C, this, 0);
			}
			
			// Also resets the static warning flag, so after any load the emoji warning can pop up
			// once more for all instances.
			play = 1f;
			EmojiWarningShown = false;
		}

		/// <summary>
		/// Reassigns the constructor's group sets to the bounding box outputs and TextSource before
		/// the base handler runs.
		/// </summary>
		protected override void OnDeserialization(object sender) {
			_BoundingBoxX.SetBGroup(BGroup.a | BGroup.d);
			_BoundingBoxY.SetBGroup(BGroup.a | BGroup.d);
			_BoundingBoxWidth.SetBGroup(BGroup.a | BGroup.d);
			_BoundingBoxHeight.SetBGroup(BGroup.a | BGroup.d);
			_TextSource.SetBGroup(BGroup.a | BGroup.b | BGroup.c | BGroup.d | BGroup.z);
			base.OnDeserialization(sender);
		}

		#endregion

		#region InputEvents

		/// <summary>
		/// Nulling both queues makes the next GenerateValue3 pass rebuild them from the start of
		/// the text; play is restored so it moves again.
		/// </summary>
		[VCategory("Ticker Control")]
		[ManagedIcon("AppIcons.Misc.Control_Next")]
		private void Play (object sender, EventArgs e)
		{
			invisibleQ = null;
			visibleQ = null;
			play = 1f;
		}

		[VCategory("Ticker Control")]
		[ManagedIcon("AppIcons.Misc.Control_Pause")]
		private void Pause (object sender, EventArgs e)
		{
			// Zero play makes the step zero, so the next passes skip all movement and do not add
			// the b group.
			play = 0f;
		}

		[VCategory("Ticker Control")]
		[ManagedIcon("AppIcons.Misc.Control_NextSlide")]
		private void Continue (object sender, EventArgs e)
		{
			// Unlike Play, keeps the queues, so scrolling resumes where it stopped.
			play = 1f;
		}

		[VCategory("Ticker Control")]
		[ManagedIcon("AppIcons.Misc.Reset")]
		private void Reset (object sender, EventArgs e)
		{
			// Leaves play untouched, so a paused ticker restarts from the beginning but stays
			// still until Play or Continue.
			invisibleQ = null;
			visibleQ = null;
		}

		#endregion

		#region ValidateComponent

		/// <summary>
		/// Steps run in a fixed order: the emoji font before the metrics, the metrics before
		/// shaping (shaping uses resFontMetrics), then the resets and cached settings, and
		/// generation last. The returned groups may gain b when the text changed or characters
		/// moved.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {
		
			// EmojiTexture-Resource
			if ((groups & BGroup.E) != 0) {
				if (_HandleEmojis.Value) {
					var cfg = UriManagerEx.GetProjectFile(renderer.UriManager).Config.Emojis;
					string emojiMapFilename = cfg.Filename;
					EmojiFlags flags = cfg.Flags;
					var emojiTtexParams = new EmojiTexPS(emojiMapFilename, flags);
					// EMOJI_FONT is static, so every instance shares the font loaded here.
					VTextProvider.EMOJI_FONT = (VResFont)renderer.ResourceManager.GetResource(this, VTextProvider.EMOJI_FONT, EmojiTexRG.SINGLETON, emojiTtexParams, device);
					
					// emojis have changed! => rebuild our text
					invisibleQ = null;
					_TextSource.Value = null;
					lastSize = 0;
					
					// EmojiWarning
					if (VRenderer.DesignMode && !UnicodeEmojiCollection.HasEmojisDefined) {
						// The static flag lets only the first warning in the process pop up in
						// design mode; later ones are logged with VPopup.Never.
						VPopup popup = VPopup.Never;
						if (!EmojiWarningShown) {
							popup = VPopup.DesignOnly;
							EmojiWarningShown = true;
						}
						VLog.Warning(this, "ScrollText node has Emoji handling enabled but no Emoji set is defined in the Project Settings!", popup);
					}
				}
			}

			// FontMetrics-Resource
			if ((groups & BGroup.A) != 0) {
				VResourceManager rm = renderer.ResourceManager;
				VTypeface2 typeface = UriManagerEx.GetProjectFile(renderer.UriManager).Config.Fonts.FontPresets[VFontPresetType.Typeface].Lookup(Font) as VTypeface2;
				VResWindowsFontPS ps = new VResWindowsFontPS(typeface);
				resWinFont = (VResWindowsFont)rm.GetResource(this, resWinFont, VResWindowsFontRG.SINGLETON, ps);

				if (resWinFont.IsValid) {
					// A help typeface uses the __HELP__ character set; any other uses the local
					// machine culture's character sets.
					FontMetricsPS ps3 = new FontMetricsPS(resWinFont, typeface.IsHelp ? CharacterSets.__HELP__ : MachineManager.Local.MachineConfig.Culture.CharSets);
					resFontMetrics = (VResFontMetrics)rm.GetResource(this, resFontMetrics, FontMetricsRG.SINGLETON, ps3);
				}
				else {
					resFontMetrics = null;
				}
			}

			// VResText-Resource
			if ((groups & (BGroup.A | BGroup.B | BGroup.E)) != 0) {
				// newText and _rtl are captured together with the shaping request, so later passes
				// compare against the same text that was shaped.
				newText = _Text.Value;
				_rtl = _RightToLeft.Value;
				TextPS ps4 = new TextPS(_Text.Value, resFontMetrics, _CharSpacing.Value, _Kerning.Value, _rtl, 
				                         _HandleEmojis.Value, _EmojisSize.Value/100f, _EmojisYOffset.Value, _EmojisSideBearing.Value/100f);

				vResSrcText = (VResText)renderer.ResourceManager.GetResource(this, vResSrcText, TXRG.SINGLETON, ps4);
				groups |= BGroup.b;	//	InputSchedule invalid when Text changes
			}

			// Time Reset
			if ((groups & BGroup.C) != 0) {
				// Same restart as the emoji step: the queues, the cloned output and the bounding
				// box are all rebuilt on the next pass.
				invisibleQ = null;
				_TextSource.Value = null;
				lastSize = 0;
			}

			// Props
			if ((groups & BGroup.D) != 0) {
				// Right to left, a Speed of 5 is stored as -5 here, and the sign carries through
				// to the step and the FirstAtZero thresholds.
				_refresh = (RefreshMode)_Refresh.Value;
				_size = _Size.Value;
				if (_size < 0) {
					_size = 0;
				}
				_speed = _Speed.Value;
				if (_speed < 0) {
					_speed = 0;
				}
				_rtl = _RightToLeft.Value;
				if (_rtl) {
					_speed = -_speed;
				}
				_progress = (ProgressMode)_Progress.Value;
			}

			// Runs generation at most once per renderer round trip even if validation is entered
			// several times.
			if ((groups & BGroup.Z) != 0 && lastRoundTrip != renderer.RoundTrip) {
				GenerateValue3(renderer, device, ref groups);
				lastRoundTrip = renderer.RoundTrip;
			}

			return groups;
		}

		#endregion

		#region VResText-ValueGenerator (Not Thread-SAFE!)

		/// <summary>
		/// Advances the ticker by one pass: it creates or reuses the cloned output text, builds or
		/// patches the queues, shifts characters and moves them across the envelope edges, then
		/// publishes the visible characters, bounding box and events. It keeps all its state in
		/// fields and is not thread safe.
		/// </summary>
		[System.ComponentModel.Localizable(false)]
		public void GenerateValue3(VRenderer renderer, VDevice device, ref BGroup groups) {
			// Without a shaped text, for example when the font metrics are invalid, the pass
			// leaves the existing output and queues untouched.
			if (vResSrcText != null && vResSrcText.Text != null) {

				VText vSrcText = vResSrcText.Text;	// Resource from Resource-Generator

				VText vDstText = null;
				// The first pass after a reset clones the source so its character array can be
				// replaced each frame without touching the shaped resource.
				if (_TextSource.Value == null) {
					vDstText = vSrcText.Clone();
					_TextSource.Value = new VResText(renderer.ResourceManager, vDstText, "ScrollText");
				}
				else {
					vDstText = ((VResText)_TextSource.Value).Text;
				}

				if (lastSrcText == null || lastSrcText != vSrcText) {
					lastSrcText = vSrcText;
				}

				// Local copy of the source characters; it shadows the output buffer field of the
				// same name.
				var vChars = lastSrcText.VChars;
				// With an empty source, the output is cleared and the queue dropped unless
				// characters are still visible in NextLoop mode (_refresh zero is Immediate), so a
				// later non-empty text starts fresh.
				if ((vChars == null || vChars.Length == 0) && (visibleQ == null || visibleQ.Count == 0 || _refresh == 0)) {

					invisibleQ = null;

					vDstText.VChars = null;

					return;
				}

				int visibleCharCount = 0;
				// Characters count as visible only while their X position and width stay within 0
				// and this envelope.
				float envelope = _size / VFont.VFONT_CHAR_SIZE_REF;
				float movX = -_speed * 20 * play;

				vDstText.Dynamic = true;

				// Fresh start: all characters queue as invisible, in text order left to right and
				// reversed right to left, with the positions set as for "Hello": 0 and 4, or 0 and
				// -4.
				if (invisibleQ == null) {
					invisibleQ = new Queue<VChar>();
					visibleQ = new List<VChar>();
					lastQueueText = "";

					int countL = lastSrcText.VCharCount;
					if (_speed >= 0) {
						for (int i = 0; i < countL; i++) {
							VChar m = vChars[i];
							invisibleQ.Enqueue(m);
							lastQueueText += m.Character;
						}
						startTx = 0;
						endTx = countL - 1;
					}
					else {
						for (int i = countL - 1; i >= 0; i--) {
							VChar m = vChars[i];
							invisibleQ.Enqueue(m);
							lastQueueText = m.Character + lastQueueText;
						}
						startTx = 0;
						endTx = -(countL - 1);
					}
					lastTime = VRenderer.RendererUpTime;
					lastSpeed = movX;

				}
				else {

					// Line breaks are normalised so the comparison with lastQueueText sees single
					// newlines.
					newText = newText.Replace("\r\n", "\n");
					// Lengths are counted in code points and used as character counts for the
					// queues.
					int oldlen = GetUTF32StringLength(lastQueueText);
					int newlen = GetUTF32StringLength(newText);

					// Immediate mode picks one of three edits: appended text, truncated text, or a
					// full rebuild for any other change and for bidirectional text.
					if (!lastQueueText.Equals(newText)) {
						if (_refresh == RefreshMode.Immediate) {



							//New Text is Ahead
							if (newText.StartsWith(lastQueueText) && newlen != oldlen && !vSrcText.IsBidi) {

								// Left to right the new characters are the tail of the source, so
								// "Hello" to "Hello!!" gives oldlen 5, newlen 7 and two new
								// characters copied from index 5.
								if (!_rtl) {

									//Add additional Chars
									VChar[] newly = new VChar[newlen - oldlen];
									Array.Copy(vChars, oldlen, newly, 0, newly.Length);

									//Newly Added Chars lenght
									float newWidth = 0;
									for (int i = 0; i < newly.Length; i++) {
										newWidth += newly[i].Width + newly[i].KernToLast;
									}

									// Taken when the text has wrapped (startTx beyond endTx) and
									// the last character sits in visibleQ before its final slot,
									// so the new characters must be spliced into the visible run
									// right after it.
									if (startTx > endTx && endTx < visibleQ.Count - 1) {
										//After EndPoint Insert Char
										visibleQ.InsertRange(endTx + 1, newly);

										//Shift Chars After
										VChar q = visibleQ[endTx];
										// The inserted run is laid out starting at the right edge
										// of the old last character; the characters after it are
										// then laid out again, starting from the old X of the
										// first of them plus newWidth.
										float revPos = q.Transformation.M41 + q.WidthBC;
										int offset = endTx + 1 + newly.Length;
										for (int i = endTx + 1; i < offset; i++) {
											q = visibleQ[i];
											revPos += q.WidthA + q.KernToLast;
											q.SetPositionX(revPos);
											revPos += q.WidthBC;
											visibleQ[i] = q;
										}
										q = visibleQ[offset];
										revPos = q.Transformation.M41 + newWidth;
										visibleCharCount = visibleQ.Count;
										for (int i = offset; i < visibleCharCount; i++) {
											q = visibleQ[i];
											revPos += q.WidthA + q.KernToLast;
											q.SetPositionX(revPos);
											revPos += q.WidthBC;
											visibleQ[i] = q;
										}

										// Visible Chars
										// last char + Kerning
										int ansk = 0;
										// ansk ends as the index of the first character whose
										// right edge passes the envelope; it and everything after
										// it go back to the front of invisibleQ, ahead of the
										// older invisible characters.
										while (ansk < visibleCharCount) {
											q = visibleQ[ansk];
											if (q.Transformation.M41 + q.WidthBC > envelope) {
												break;
											}
											ansk++;
										}

										// Move invisible Chars
										Queue<VChar> newInvisibleQ = new Queue<VChar>();
										while (visibleQ.Count > ansk) {
											newInvisibleQ.Enqueue(visibleQ[ansk]);
											visibleQ.RemoveAt(ansk);
										}
										while (invisibleQ.Count > 0) {
											newInvisibleQ.Enqueue(invisibleQ.Dequeue());
										}
										invisibleQ = newInvisibleQ;
									}
									//New Text is not Visible
									else if (startTx <= endTx) {
										//Preview Char
										for (int i = 0; i < newly.Length; i++) {
											// Unwrapped text ends at the tail of invisibleQ, so
											// appending there keeps the order.
											invisibleQ.Enqueue(newly[i]);
										}
									}
									else {
										// Wrapped with the last character still invisible: the new
										// characters go just before the first character, which in
										// the rotated sequence directly follows the last one.
										Queue<VChar> newInvisibleQ = new Queue<VChar>();
										//Invisible+Visible Chars
										for (int i = 0; i < startTx - visibleQ.Count; i++) {
											newInvisibleQ.Enqueue(invisibleQ.Dequeue());
										}
										//Preview Char
										for (int i = 0; i < newly.Length; i++) {
											newInvisibleQ.Enqueue(newly[i]);
										}
										//Final Invisible Chars
										while (invisibleQ.Count > 0) {
											newInvisibleQ.Enqueue(invisibleQ.Dequeue());
										}
										invisibleQ = newInvisibleQ;
									}
									// An insertion before the first character moves startTx only
									// in the wrapped case, while endTx always moves by the number
									// of added characters.
									if (startTx > endTx) {
										startTx += newly.Length;
									}
									endTx += newly.Length;
									lastQueueText = newText;
									lastQTxLen = GetUTF32StringLength(lastQueueText);
								}
								else {
									//Add additional Chars
									VChar[] newly = new VChar[newlen - oldlen];
									// Right to left the new characters are taken from the start of
									// the source array.
									Array.Copy(vChars, 0, newly, 0, newly.Length);

									int move = 0;

									// When the last character is visible, endpo is its visibleQ
									// index (count + endTx - 1), and the new characters are
									// inserted at that slot and laid out until they reach the
									// envelope.
									if (startTx < endTx && -endTx < visibleQ.Count - 1) {
										//Before/Right EndPoint Insert Char
										int endpo = visibleQ.Count + endTx - 1;
										VChar c = visibleQ[endpo];
										float revPos = c.Transformation.M41 - (c.WidthA + c.KernToLast);
										visibleQ.InsertRange(endpo, newly);

										//Shift Chars After
										c = visibleQ[endpo];
										while (endpo < visibleQ.Count && revPos + c.Width + c.KernToLast < envelope) {
											revPos += c.WidthA + c.KernToLast;
											c.SetPositionX(revPos);
											revPos += c.WidthBC;
											visibleQ[endpo++] = c;
											if (endpo < visibleQ.Count) {
												c = visibleQ[endpo];
											}
										}

										//Current Invisible Char on Left Side
										int endom = visibleQ.Count - 1;
										// Characters that no longer fit are pushed from the right
										// end of visibleQ into invisibleQ, and move counts them so
										// the position update can subtract them.
										while (endom >= endpo) {
											invisibleQ.Enqueue(visibleQ[endom]);
											visibleQ.RemoveAt(endom--);
											move++;
										}
									}
									//New Text is not Visible
									else if (startTx >= endTx) {
										//Preview Char
										for (int i = newly.Length - 1; i >= 0; i--) {
											invisibleQ.Enqueue(newly[i]);
										}
									}
									else {
										// endbe is the number of invisible characters that stay in
										// front of the inserted run.
										int endbe = -endTx - visibleQ.Count + 1;
										Queue<VChar> newInvisibleQ = new Queue<VChar>();
										//Invisible+Visible Chars
										for (int i = 0; i < endbe; i++) {
											newInvisibleQ.Enqueue(invisibleQ.Dequeue());
										}
										//Preview Char
										for (int i = newly.Length - 1; i >= 0; i--) {
											newInvisibleQ.Enqueue(newly[i]);
										}
										//Final Invisible Chars
										while (invisibleQ.Count > 0) {
											newInvisibleQ.Enqueue(invisibleQ.Dequeue());
										}
										invisibleQ = newInvisibleQ;
									}
									// Positions are negative here, so they decrease by the added
									// count minus those already pushed out.
									if (startTx < endTx) {
										startTx -= newly.Length - move;
									}
									endTx -= newly.Length - move;
									lastQueueText = newText;
									lastQTxLen = GetUTF32StringLength(lastQueueText);
								}
							}
							// Old Textline Contains new one
							else if (lastQueueText.StartsWith(newText) && newlen != oldlen && !vSrcText.IsBidi) {
								if (!_rtl) {
									//newly Amount Char
									int quot = oldlen - newlen;
									Queue<VChar> newInvisibleQ = new Queue<VChar>();

									// remove Chars that are Visible
									if (endTx < visibleQ.Count) {
										// Removes the run that ends at the last character; with
										// endTx 1 and quot 3 the start is -1, so indices 0 and 1
										// go and one character is left for invisibleQ.
										int deleteindex = endTx - quot + 1;
										int tillEnd = quot;
										if (deleteindex < 0) {
											tillEnd += deleteindex;
											deleteindex = 0;
										}
										visibleQ.RemoveRange(deleteindex, tillEnd);
										quot -= tillEnd;

										// remove Chars that are Invisible
										if (quot > 0 && invisibleQ.Count > 0) {
											// The remainder is cut from the tail of invisibleQ by
											// keeping only its first count - quot entries; if more
											// remain than are queued, the queue is emptied and the
											// rest comes off the end of visibleQ.
											if (quot > invisibleQ.Count) {
												quot -= invisibleQ.Count;
											}
											else {
												int stepB = invisibleQ.Count - quot;
												for (int i = 0; i < stepB; i++) {
													newInvisibleQ.Enqueue(invisibleQ.Dequeue());
												}
												quot = 0;
											}
											invisibleQ = newInvisibleQ;
										}
										// full remove
										if (quot > 0 && visibleQ.Count > 0) {
											visibleQ.RemoveRange(visibleQ.Count - quot, quot);
										}
									}
									// Newtxt fully in invisible count
									else {
										//stor visible count
										int visibleCount = visibleQ.Count;
										// The last character is invisible; effectIndex is the
										// sequence position of the first removed character and
										// decides whether the cut starts in visibleQ or wraps
										// before it.
										int effectIndex = endTx - quot + 1;
										//remove visible char
										if (effectIndex < visibleCount && effectIndex >= 0) {
											visibleQ.RemoveRange(effectIndex, visibleCount - effectIndex);
											quot -= visibleCount - visibleQ.Count;
										}
										else if (effectIndex < 0) {
											visibleQ.Clear();
										}

										//rem invis Chars
										if (effectIndex >= 0) {
											// Keeps the invisible entries in front of the cut,
											// drops those up to endTx, and appends the rest; when
											// nothing was kept in front, the dequeues alone have
											// already removed the run.
											int stepB = endTx - (quot + visibleCount) + 1;
											int stepC = endTx - visibleCount + 1;
											for (int i = 0; i < stepB; i++) {
												newInvisibleQ.Enqueue(invisibleQ.Dequeue());
											}
											for (int i = stepB; i < stepC; i++) {
												invisibleQ.Dequeue();
											}
											if (newInvisibleQ.Count > 0) {
												while (invisibleQ.Count > 0) {
													newInvisibleQ.Enqueue(invisibleQ.Dequeue());
												}
												invisibleQ = newInvisibleQ;
											}
										}
										// char deleted spanning visible and invisible chars
										else {
											// The cut wraps past the front: entries up to endTx
											// are dropped and only stepB of the remaining
											// invisible entries are kept.
											int stepC = endTx - visibleCount + 1;
											int stepB = invisibleQ.Count - (stepC - effectIndex);
											for (int i = 0; i < stepC; i++) {
												invisibleQ.Dequeue();
											}
											for (int i = 0; i < stepB; i++) {
												newInvisibleQ.Enqueue(invisibleQ.Dequeue());
											}
											invisibleQ = newInvisibleQ;
										}
									}
									// If the last position falls below zero, the positions restart
									// as for a fresh text of the new length.
									endTx -= (oldlen - newlen);

									if (endTx < 0) {
										endTx = newlen - 1;
										startTx = 0;
									}
									if (startTx > endTx) {
										startTx -= (oldlen - newlen);
									}
									lastQueueText = newText;
									lastQTxLen = GetUTF32StringLength(lastQueueText);
								}
								else {
									//newly Amount Char
									int quot = oldlen - newlen;
									Queue<VChar> newInvisibleQ = new Queue<VChar>();

									if (-endTx < visibleQ.Count) {
										int deleteindex = visibleQ.Count + endTx - 1;
										int tillEnd = quot;
										// Clamps the removal so it cannot run past the end of
										// visibleQ; the rest comes from the tail of invisibleQ and
										// then the front of visibleQ.
										if (deleteindex + tillEnd > visibleQ.Count) {
											tillEnd = visibleQ.Count - deleteindex;
										}
										visibleQ.RemoveRange(deleteindex, tillEnd);
										quot -= tillEnd;
										if (quot > 0 && invisibleQ.Count > 0) {
											if (quot > invisibleQ.Count) {
												quot -= invisibleQ.Count;
											}
											else {
												int stepB = invisibleQ.Count - quot;
												for (int i = 0; i < stepB; i++) {
													newInvisibleQ.Enqueue(invisibleQ.Dequeue());
												}
												quot = 0;
											}
											invisibleQ = newInvisibleQ;
										}
										if (quot > 0 && visibleQ.Count > 0) {
											visibleQ.RemoveRange(0, quot);
										}
									}
									else {
										int visibleCount = visibleQ.Count;
										// Drops the first stepC invisible entries, then takes
										// stepS from the front of visibleQ, or clears visibleQ and
										// trims the rest from the tail of invisibleQ when more
										// would be needed.
										int stepC = -endTx - visibleCount + 1;
										int stepS = quot - stepC;
										for (int i = 0; i < stepC; i++) {
											invisibleQ.Dequeue();
										}
										quot -= stepC;
										if (stepS <= visibleCount) {
											visibleQ.RemoveRange(0, stepS);
										}
										else {
											visibleQ.Clear();
											quot -= visibleCount;
											int stepB = invisibleQ.Count - quot;
											for (int i = 0; i < stepB; i++) {
												newInvisibleQ.Enqueue(invisibleQ.Dequeue());
											}
											invisibleQ = newInvisibleQ;
										}
									}
									endTx += (oldlen - newlen);

									// A positive last position restarts the positions as for a
									// fresh right-to-left text.
									if (endTx > 0) {
										endTx = -(newlen - 1);
										startTx = 0;
									}
									if (startTx < endTx) {
										startTx += (oldlen - newlen);
									}
									lastQueueText = newText;
									lastQTxLen = GetUTF32StringLength(lastQueueText);
								}
							}
							//Old and new words differ
							else {
								// Any other change discards both queues and requeues the whole
								// text as on a fresh start, with the time base reset too.
								invisibleQ.Clear();
								visibleQ.Clear();
								int countT = lastSrcText.VCharCount;

								if (!_rtl) {
									for (int i = 0; i < countT; i++) {
										invisibleQ.Enqueue(vChars[i]);
									}
									startTx = 0;
									endTx = countT - 1;
								}
								else {
									for (int i = countT - 1; i >= 0; i--) {
										invisibleQ.Enqueue(vChars[i]);
									}
									startTx = 0;
									endTx = -(countT - 1);
								}
								lastQueueText = newText;
								lastQTxLen = GetUTF32StringLength(lastQueueText);
								lastTime = VRenderer.RendererUpTime;
							}
						}
						else {	// RefreshMode.NextLoop

							// A new snapshot is taken only when newText differs from the cached
							// one, so an unchanged text is not cloned every pass.
							if (lastCacheText == null || !lastCacheText.Equals(newText)) {
								lastCacheText = newText;
								if (vChars == null || vChars.Length == 0) {
									textCache = new VChar[0];
								}
								else {
									textCache = (VChar[])vChars.Clone();
								}
							}

							// Left to right, the swap happens when the old last character is the
							// last visible one, as left by the previous pass; with 11 and 8 new
							// characters, startTx becomes 12 and endTx 19.
							if (movX < 0 && endTx == visibleChrCount) {
								invisibleQ.Clear();
								int countT = textCache.Length;
								for (int i = 0; i < countT; i++) {
									invisibleQ.Enqueue(textCache[i]);
								}
								startTx = endTx + 1;
								endTx = endTx + countT;

								oldText = true;
								textCache = null;
								lastCacheText = null;
								lastQueueText = newText;
								lastQTxLen = GetUTF32StringLength(lastQueueText);
							}
							else if (movX > 0 && -endTx == visibleChrCount) {
								invisibleQ.Clear();
								int countT = textCache.Length;
								for (int i = countT - 1; i >= 0; i--) {
									invisibleQ.Enqueue(textCache[i]);
								}
								startTx = endTx - 1;
								endTx = endTx - countT;

								oldText = true;
								textCache = null;
								lastCacheText = null;
								lastQueueText = newText;
								lastQTxLen = GetUTF32StringLength(lastQueueText);
							}
						}
					}

					// TimeBased scales the step by elapsed uptime; FrameBased still updates
					// lastTime, so switching modes does not produce one large jump.
					if (_progress == ProgressMode.TimeBased) {
						double now = VRenderer.RendererUpTime;
						double diff = now - lastTime;
						lastTime = now;
						movX *= (float)(diff * 60);
					}
					else {
						lastTime = VRenderer.RendererUpTime;
					}

					// A zero step from Pause or Speed 0 skips movement, edge handling and the b
					// group.
					if (movX != 0) {

						// move visible Chars
						VChar vChar = new VChar();
						int visCount = visibleQ.Count;
						// Each entry is read, moved and written back, which keeps the change when
						// VChar is a value type.
						for (int i = 0; i < visCount; i++) {
							vChar = visibleQ[i];
							vChar.MovePositionX(movX);
							visibleQ[i] = vChar;
						}

						// Direction changed? => Flip Queues
						if (movX < 0) {
							// A positive previous step means the direction just flipped to
							// leftward: invisibleQ is reversed and the negative positions
							// converted, swapping their roles. With 10 visible and startTx -3,
							// endTx becomes 10 - 3 - 1 = 6.
							if (lastSpeed > 0) {
								Queue<VChar> newInvisibleQ = new Queue<VChar>(invisibleQ.Count);
								VChar[] invisibleChars = new VChar[invisibleQ.Count];
								invisibleQ.CopyTo(invisibleChars, 0);
								for (int i = invisibleChars.Length - 1; i >= 0; i--) {
									newInvisibleQ.Enqueue(invisibleChars[i]);
								}
								invisibleQ = newInvisibleQ;
								int tempI = endTx;
								if (Math.Abs(startTx) < visibleQ.Count) {
									endTx = visibleQ.Count + startTx - 1;
								}
								else {
									endTx = visibleQ.Count + lastQTxLen + startTx + 1;
								}
								if (Math.Abs(tempI) < visibleQ.Count) {
									startTx = visibleQ.Count + tempI - 1;
								}
								else {
									startTx = visibleQ.Count + lastQTxLen + tempI + 1;
								}
							}

							// Characters whose X drops below zero leave at the left and are
							// recycled to invisibleQ unless old NextLoop text is draining.
							// Positions wrap to lastQTxLen - 1, and oldText clears once startTx
							// reaches zero.
							while (visibleQ.Count > 0 && visibleQ[0].Transformation.M41 < 0) {
								if (!oldText) {
									invisibleQ.Enqueue(visibleQ[0]);
								}
								visibleQ.RemoveAt(0);
								startTx--;
								if (startTx < 0) {
									startTx = lastQTxLen - 1;
								}
								endTx--;
								if (endTx < 0) {
									endTx = lastQTxLen - 1;
								}
								if (oldText && startTx == 0) {
									oldText = false;
								}
							}

							// pos first Char + Kerning
							float pos;
							// Placement continues from the right edge of the last visible
							// character; with nothing visible, the next character is placed so its
							// right edge meets the envelope.
							if (visibleQ.Count > 0) {
								vChar = visibleQ[visibleQ.Count - 1];
								pos = vChar.Transformation.M41 + vChar.WidthBC;
							}
							else if (invisibleQ.Count > 0) {
								vChar = invisibleQ.Peek();
								pos = envelope - (vChar.Width + vChar.KernToLast);
							}
							else { // safety
								pos = envelope;
							}

							// (Diamond-Issue) if last Char has no Kerning
							if (invisibleQ.Count > 0) {
								vChar = invisibleQ.Peek();
								if (startTx == visibleQ.Count && invisibleQ.Count == 1 && pos + vChar.Width + vChar.KernToLast < envelope) {
									pos = envelope - (vChar.Width + vChar.KernToLast);
								}
							}

							// Adds characters at the right while each fits entirely inside the
							// envelope, advancing pos by the leading part plus kerning, then by
							// the trailing part.
							while (invisibleQ.Count > 0 && pos + vChar.Width + vChar.KernToLast <= envelope) {
								pos += vChar.WidthA + vChar.KernToLast;
								vChar.SetPositionX(pos);
								pos += vChar.WidthBC;
								visibleQ.Add(vChar);
								invisibleQ.Dequeue();
								if (invisibleQ.Count > 0)
									vChar = invisibleQ.Peek();
							}

							lastSpeed = movX;

						}
						else {

							// Mirror of the leftward flip: a negative previous step means the
							// direction just turned rightward, so positive positions become
							// negative. With 10 visible and startTx 3, endTx becomes -(10 - 3 - 1)
							// = -6.
							if (lastSpeed < 0) {
								Queue<VChar> newInvisibleQ = new Queue<VChar>(invisibleQ.Count);
								VChar[] invisibleChars = new VChar[invisibleQ.Count];
								invisibleQ.CopyTo(invisibleChars, 0);
								for (int i = invisibleChars.Length - 1; i >= 0; i--) {
									newInvisibleQ.Enqueue(invisibleChars[i]);
								}
								invisibleQ = newInvisibleQ;
								int tempI = endTx;
								if (startTx < visibleQ.Count) {
									endTx = -(visibleQ.Count - startTx - 1);
								}
								else {
									endTx = -(visibleQ.Count + lastQTxLen - startTx - 1);
								}
								if (tempI < visibleQ.Count) {
									startTx = -(visibleQ.Count - tempI - 1);
								}
								else {
									startTx = -(visibleQ.Count + lastQTxLen - tempI - 1);
								}
							}

							int last = visibleQ.Count - 1;
							// Characters whose right edge passes the envelope leave at the right,
							// with the positions wrapping to -(lastQTxLen - 1).
							while (visibleQ.Count > 0 && visibleQ[last].Transformation.M41 + visibleQ[last].WidthBC > envelope) {
								if (!oldText) {
									invisibleQ.Enqueue(visibleQ[last]);
								}
								visibleQ.RemoveAt(last);
								startTx++;
								if (startTx > 0) {
									startTx = -(lastQTxLen - 1);
								}
								endTx++;
								if (endTx > 0) {
									endTx = -(lastQTxLen - 1);
								}
								if (oldText && startTx == 0) {
									oldText = false;
								}
								last--;
							}

							// pos first Char + Kerning
							float pos;
							// Placement continues leftwards from the left edge of the first
							// visible character, or from the trailing width of the next one when
							// nothing is visible.
							if (visibleQ.Count > 0) {
								vChar = visibleQ[0];
								pos = vChar.Transformation.M41 - (vChar.WidthA + vChar.KernToLast);
							}
							else if (invisibleQ.Count > 0) {
								vChar = invisibleQ.Peek();
								pos = vChar.WidthBC;
							}
							else { // safety
								pos = 0;
							}

							// (Diamond-Issue) if last Char has no Kerning
							if (invisibleQ.Count > 0) {
								vChar = invisibleQ.Peek();
								if (-startTx == visibleQ.Count && invisibleQ.Count == 1 && pos - vChar.WidthBC > 0) {
									pos = vChar.WidthBC;
								}
							}

							// Inserts characters at the left while each still starts at or after
							// zero, placing them from right to left.
							while (invisibleQ.Count > 0 && pos - vChar.WidthBC >= 0) {
								pos -= vChar.WidthBC;
								vChar.SetPositionX(pos);
								pos -= vChar.WidthA + vChar.KernToLast;
								visibleQ.Insert(0, vChar);
								invisibleQ.Dequeue();
								if (invisibleQ.Count > 0)
									vChar = invisibleQ.Peek();
							}
							lastSpeed = movX;
						}

						groups |= BGroup.b;
					}

				}
				// Characters with code 3 stay in the queues but are left out of the output buffer;
				// VCharCount is set to the number actually copied.
				visibleCharCount = visibleQ.Count;

				if (this.vChars == null || this.vChars.Length < visibleCharCount) {
					this.vChars = new VChar[visibleCharCount];
				}
				
				int usedChars = 0;
				VChar visChar;
				int i_;
				for(i_=0; i_ < visibleCharCount; i_++) {
					visChar = visibleQ[i_];
					if (visChar.Character != 3) {
						this.vChars[usedChars] = visChar;
						usedChars++;
					}
				}
				// The loop ends with i_ equal to the visible count, so this stores the last
				// visible index, including skipped entries.
				visibleChrCount = i_ - 1;

				vDstText.VChars = this.vChars;
				vDstText.VCharCount = usedChars;

				// Width, Height (Bounding-Box)
				
				if (lastSize != _size) {
					// The right bound is set to the envelope width while the height is kept, then
					// all four outputs are scaled back into Size units.
					vDstText.SetUpRightRear(_size / VFont.VFONT_CHAR_SIZE_REF, vDstText.UpRightRear.Y, 0);
					_BoundingBoxX.Value = vDstText.LowLeftFront.X * VFont.VFONT_CHAR_SIZE_REF;
					_BoundingBoxY.Value = vDstText.UpRightRear.Y * VFont.VFONT_CHAR_SIZE_REF;
					_BoundingBoxWidth.Value = (vDstText.UpRightRear.X - vDstText.LowLeftFront.X) * VFont.VFONT_CHAR_SIZE_REF;
					_BoundingBoxHeight.Value = (vDstText.UpRightRear.Y - vDstText.LowLeftFront.Y) * VFont.VFONT_CHAR_SIZE_REF;
					lastSize = _size;
				}

				// Events
				if (usedChars > 0) {
					// Each event fires once when its condition first holds and is re-armed only
					// after the tracked position moves away. Left to right, FirstAtZero needs the
					// first output character within one step of zero (100 at Speed 5), the In
					// events compare against the last visible index, and LastOut waits for endTx
					// to wrap to lastQTxLen - 1.
					if (!_rtl) {
						// First Letter At 0 
						if (FirstAtZero_Fired && startTx != 0) {
							FirstAtZero_Fired = false;
						}
						if (startTx == 0 && !FirstAtZero_Fired && this.vChars[0].Transformation.M41 <= _speed * 20) {
							_OnFirstAtZero.EnqueueFire(EventArgs.Empty);
							FirstAtZero_Fired = true;
						}
						// First Letter In
						if (FirstIn_Fired && startTx != visibleChrCount) {
							FirstIn_Fired = false;
						}
						if (startTx == visibleChrCount && !FirstIn_Fired) {
							_OnFirstIn.EnqueueFire(EventArgs.Empty);
							FirstIn_Fired = true;
						}
						// Last Letter Out
						if (LastOut_Fired && endTx != lastQTxLen - 1) {
							LastOut_Fired = false;
						}
						if (!LastOut_Fired && endTx == lastQTxLen - 1) {
							_OnLastOut.EnqueueFire(EventArgs.Empty);
							LastOut_Fired = true;
						}
						// Last Letter In
						if (LastIn_Fired && endTx != visibleChrCount) {
							LastIn_Fired = false;
						}
						if (!LastIn_Fired && endTx == visibleChrCount) {
							_OnLastIn.EnqueueFire(EventArgs.Empty);
							LastIn_Fired = true;
						}
					}
					else {
						// First Letter At 0 
						if (FirstAtZero_Fired && startTx != 0) {
							FirstAtZero_Fired = false;
						}
						if (startTx == 0 && !FirstAtZero_Fired && this.vChars[usedChars - 1].Transformation.M41 + this.vChars[usedChars - 1].WidthBC >= envelope + _speed * 20) {
							_OnFirstAtZero.EnqueueFire(EventArgs.Empty);
							FirstAtZero_Fired = true;
						}
						// First Letter In
						if (FirstIn_Fired && startTx != -visibleChrCount) {
							FirstIn_Fired = false;
						}
						if (!FirstIn_Fired && startTx == -visibleChrCount) {
							_OnFirstIn.EnqueueFire(EventArgs.Empty);
							FirstIn_Fired = true;
						}
						// Last Letter Out
						if (LastOut_Fired && endTx != -lastQTxLen + 1) {
							LastOut_Fired = false;
						}
						if (!LastOut_Fired && endTx == -lastQTxLen + 1) {
							_OnLastOut.EnqueueFire(EventArgs.Empty);
							LastOut_Fired = true;
						}
						// Last Letter In
						if (LastIn_Fired && endTx != -visibleChrCount) {
							LastIn_Fired = false;
						}
						if (!LastIn_Fired && endTx == -visibleChrCount) {
							_OnLastIn.EnqueueFire(EventArgs.Empty);
							LastIn_Fired = true;
						}
					}
				}

				// The output copy searches for emojis only when the source has any, so emoji
				// markers from earlier passes are cleared otherwise.
				if (vSrcText.EmojiCount > 0) {
					vDstText.SearchEmojis();
				} else {
					vDstText.ClearEmojis();
				}
				
				// Set ResText
				((VResText)_TextSource.Value).SetText(vDstText, "ScrollText");
			}
		}

		/// <summary>
		/// Counts code points: any unit in D800–DFFF counts once and skips the unit after it,
		/// without checking that the two form a pair, so a letter followed by a surrogate pair (3
		/// units) gives 2. Null or empty gives 0.
		/// </summary>
		private static int GetUTF32StringLength(string text) {
			if (string.IsNullOrEmpty(text))
				return 0;

			int length = 0;
			for (int i = 0, len = text.Length; i < len; i++) {
				Char ch = text[i];
				if (ch < 0xD800 || ch > 0xDFFF) {
					// single UTF-16 character (UCS-2)
					length++;
				}
				else {
					// surrogate pair (UTF-32)
					length++;
					i++;
				}
			}
			return length;
		}
		#endregion
		
		/// <summary>
		/// Carries every input that affects shaping; ValidateComponent2 builds one whenever A, B or
		/// E is set and passes it with TXRG to GetResource, wrapping the metrics in a resource
		/// reference.
		/// </summary>
		public struct TextPS : IResourcePSName {
			public string Text;
			public VResourceRef<VResFontMetrics> FontMetrics;
			public Float CharSpacing;
			public bool Kerning;
			public bool RightToLeft;
			public bool HandleEmojis;
			public float EmojiSize;
			public float EmojiYOffset;
			public float EmojiSideBearing;

			public TextPS(string Text, VResFontMetrics FontMetrics, Float CharSpacing, bool Kerning, bool RightToLeft, bool handleEmojis, float emojiSize, float emojiYOffset, float emojiBearing) {
				this.Text = Text;
				this.FontMetrics = new VResourceRef<VResFontMetrics>(FontMetrics);
				this.CharSpacing = CharSpacing;
				this.Kerning = Kerning;
				this.RightToLeft = RightToLeft;
				this.HandleEmojis = handleEmojis;
				this.EmojiSize = emojiSize;
				this.EmojiYOffset = emojiYOffset;
				this.EmojiSideBearing = emojiBearing;
			}

			/// <summary>
			/// Names the request for diagnostics, cutting text over 20 characters to its first 20
			/// followed by "...".
			/// </summary>
			public string GetResourcePSName() {
				return string.Format("ScrollText: '{0}'", (Text == null || Text.Length <= 20) ? Text : Text.Substring(0, 20) +  "...");
			}
		}

		public enum ProgressMode {
			FrameBased = 0,
			TimeBased  = 1
		}

		public enum RefreshMode {
			Immediate = 0,
			NextLoop  = 1
		}
		/// <summary>
		/// Stateless singleton generator that shapes a TextPS into a single-line VText, reusing the
		/// passed VResText when there is one.
		/// </summary>
		private class TXRG : IResourceGenerator {
			public static readonly TXRG SINGLETON = new TXRG();

			private TXRG() {
			}

			public VResource GenerateResource(Zalrafen.Kernel.CModel.IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device) {

				VResText vResText = reuse as VResText;
				VText vText = null;

				TextPS TS_Text = (TextPS)parameterSet;

				// FontMetrics
				VResFontMetrics fontMetrics = (VResFontMetrics)TS_Text.FontMetrics;

				string text = TS_Text.Text;
				// Without valid metrics vText stays null, and the resource then carries no text,
				// which GenerateValue3 skips; null input text is shaped as empty.
				if (fontMetrics != null && fontMetrics.IsValid) {
					if (text == null) text = "";
					vText = VTextFormatterDW.GetVTextLineShaped(TS_Text, text);
				}

				if (vResText != null) {
					vResText.SetText(vText, "ScrollText");
					return vResText;
				}
				else {
					return new VResText(manager, vText, "ScrollText");
				}
			}
			public MemoryPools ResourceMemoryPool {
				get { return MemoryPools.System; }
			}
			public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken {
				get { return VResourceManager.VResTextToken; }
			}
		}
		#region IManagedCategories Members

		/// <summary>
		/// Returns the same static arrays on every call: Emojis starts collapsed, and categories
		/// are listed in the SORTED order.
		/// </summary>
		public bool CanSort
		{
			get { return true; }
		}

		public string[] GetDefaultCollapsed() {
			return COLLAPSED;
		}

		[System.ComponentModel.Localizable(false)]
		static readonly string[] COLLAPSED = new string[] { "Emojis" };

		public string[] GetSortedCats() {
			return SORTED;
		}

		[System.ComponentModel.Localizable(false)]
		static readonly string[] SORTED = new string[] { "Font", "Layout", "Emojis", "Text", "Ticker Control" };
		#endregion

		/// <summary>
		/// Shared by all instances, so only the first emoji warning after load pops up.
		/// </summary>
		private static bool EmojiWarningShown = false;

		#region IGlobalComponent
		/// <summary>
		/// Prefers the icon of the loaded font metrics and falls back to the class icon when the
		/// metrics are missing or invalid.
		/// </summary>
		public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer) {
			if (resFontMetrics != null && resFontMetrics.IsValid) {
				Bitmap bmp = resFontMetrics.Icon;
				if (bmp != null)
					return bmp;
			}
			return classIconProvider.GetClassIcon(GetType());
		}

		/// <summary>
		/// With AutoActivate set, activation restarts the text from the beginning through Play.
		/// </summary>
		public void Activate(VRenderer renderer, int delay)
		{
			if (_AutoActivate.Value)
				Play(null, EventArgs.Empty);
		}

		/// <summary>
		/// Pause then Reset leaves the ticker stopped with empty queues, so the next Activate
		/// starts from the beginning.
		/// </summary>
		public void Deactivate()
		{
			if (_AutoActivate.Value) {
				Pause(null, EventArgs.Empty);
				Reset(null, EventArgs.Empty);
			}
		}

		public void DeviceReset(VRenderer renderer) {

		}

		public void DeviceCreated(VRenderer renderer) {

		}

		public void SceneHierarchyModified() {

		}
		#endregion

		#region IUriLoader Members

		/// <summary>
		/// Reports no URIs in the optimization context and null when the typeface lookup or its URI
		/// fails; otherwise only the typeface URI is reported.
		/// </summary>
		Uri[] IUriLoader.GetURIs(UriManager uriManager, object context) {

			if(context == VModule.OptimizationContext) {
				return new Uri[0];
			}

			VTypeface2 typeface = UriManagerEx.GetProjectFile(uriManager).Config.Fonts.FontPresets[VFontPresetType.Typeface].Lookup(Font) as VTypeface2;
			if(typeface == null)
				return null;

			Uri uri = typeface.ToUri();
			if(uri == null)
				return null;

			return new Uri[]{ uri };
		}

		public bool SetNewUri(Uri newUri, Uri oldUri, bool test) {
			throw new NotImplementedException("SetNewUri");
		}

		#endregion

		/// <summary>
		/// Texts under 256 characters are shown whole; longer ones are cut to 256 followed by
		/// "...".
		/// </summary>
		public override string GetToolTip() {
			if(!string.IsNullOrEmpty(_Text.Value)) {
				if(_Text.Value.Length < 256)
					return _Text.Value;
				return string.Format("{0}...", _Text.Value.Substring(0, 256));
			}

			return base.GetToolTip();
		}

		#region Fehlende Interface Elemente (IEditableText)
		/// <summary>
		/// The text editor's wrapping, alignment, line spacing and height options do not apply:
		/// each reports No, returns a fixed value, and its setter ignores the input.
		/// </summary>
		HasProperty IEditableText.HasTextWrapping {
			get { return HasProperty.No; }
		}

		WrapType IEditableText.TextWrapping {
			get { return WrapType.Word; }
			set { }
		}

		HasProperty IEditableText.HasTextAlignment {
			get { return HasProperty.No; }
		}

		VerticalTextAlignment IEditableText.TextAlignment {
			get { return VerticalTextAlignment.Top; }
			set { }
		}

		HasProperty IEditableText.HasLineAlignment {
			get { return HasProperty.No; }
		}

		VStringAlignment IEditableText.LineAlignment {
			get { return VStringAlignment.Near; }
			set { }
		}

		HasProperty IEditableText.HasLineSpacing {
			get { return HasProperty.No; }
		}
		
		Float IEditableText.LineSpacing {
			get { return 0f; }
			set { }
		}

		HasProperty IEditableText.HasHeight {
			get { return HasProperty.No; }
		}
		
		Float IEditableText.Height {
			get { return 0f; }
			set { }
		}
		#endregion
	}
}
