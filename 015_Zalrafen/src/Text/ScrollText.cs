/*
 * Drives a horizontal text ticker that scrolls shaped glyphs across a strip whose right edge is
 * derived from Size. ValidateComponent2 resolves the font, has TXRG shape the current text into a
 * VResText, copies the clamped visual settings and, at most once per renderer round trip, calls
 * GenerateValue3. GenerateValue3 keeps the glyphs in two collections, visibleQ for glyphs placed
 * on the strip and invisibleQ for glyphs waiting to enter or recycled after leaving. Each pass it
 * moves visibleQ, moves glyphs across the edges between the two, and writes the visible non-space
 * glyphs into the dynamic VText published through TextSource. Play, Pause, Continue, Reset and
 * Activate/Deactivate only change the play factor or clear both queues, which makes the next pass
 * rebuild them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Runtime.Serialization;
using RPointF = System.Drawing.PointF;

using Zalrafen.Fonts;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Math;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Util;

namespace Zalrafen.Text
{
	/// <summary>
	/// Scrolling ticker component; its script surface is the four static methods and four static
	/// events created in the constructor.
	/// </summary>
	[VToolBoxItem("Scroll Text", "", "Icons.ScrollText.png", "Zalrafen.Nodes.Design")]
	[ClassIcon("Icons.ScrollText.png", "Zalrafen.Nodes.Design")]
	[Category("Text")]
	[Sort(40)]
	public class ScrollText :
		VComponent,
		IValueGenerator, IDynamicIcon, IGlobalComponent, IRTL, IUriLoader
	{
		/// <summary>
		/// Events queued from GenerateValue3 when the tracked positions of the text's first or last
		/// glyph reach set values.
		/// </summary>
		private VStaticEvent _OnFirstAtZero;
		private VStaticEvent _OnFirstIn;
		private VStaticEvent _OnLastOut;
		private VStaticEvent _OnLastIn;
		/// <summary>
		/// Script-callable entries bound by name to the private Play, Pause, Continue and Reset
		/// handlers below.
		/// </summary>
		private VStaticMethod _Play;
		private VStaticMethod _Pause;
		private VStaticMethod _Continue;
		private VStaticMethod _Reset;
		/// <summary>
		/// When true, Activate starts playback and Deactivate pauses and resets.
		/// </summary>
		private VBoolean _AutoActivate;
		/// <summary>
		/// Holds the dynamic VResText that GenerateValue3 rewrites every pass; setting it to null
		/// makes the next pass clone a fresh one.
		/// </summary>
		private VResourceProperty _TextSource;
		protected VString _Text;
		private VUri _Font;
		protected VBoolean _RightToLeft;
		protected VSingle _CharSpacing;
		protected VBoolean _Kerning;
		/// <summary>
		/// Stores a RefreshMode as its int value.
		/// </summary>
		protected VInt32 _Refresh;
		protected VSingle _Size;
		protected VSingle _Speed;
		/// <summary>
		/// Stores a ProgressMode as its int value.
		/// </summary>
		protected VInt32 _Progress;
		/// <summary>
		/// Read-only outputs written by GenerateValue3 only when the effective size changes.
		/// </summary>
		protected VSingle _BoundingBoxX;
		protected VSingle _BoundingBoxY;
		protected VSingle _BoundingBoxWidth;
		protected VSingle _BoundingBoxHeight;

		/// <summary>
		/// Both resources are passed back to GetResource as the reuse argument on the next font
		/// validation.
		/// </summary>
		private VResFontMetrics resFontMetrics;
		private VResGdiFont resGdiFont;

		/// <summary>
		/// Creates every property with its group tag and default: project font "Default", text
		/// "Text", size 10, speed 5, auto-activate on, left-to-right, frame-based progress,
		/// immediate refresh.
		/// </summary>
		public ScrollText(VSite site, string name) : base(site, name)
		{
			_Font = new VUri(BGroup.Layout, this);
			_Font.Value = ScrollText.DEFAULT_FONT;

			_Text = new VString(BGroup.Script, this, "Text");

			_CharSpacing = new VSingle(BGroup.Animatable, this, 0);

			_Kerning = new VBoolean(BGroup.Animatable, this, false);

			_RightToLeft = new VBoolean(BGroup.Layout2, this, false);

			_Refresh = new VInt32(BGroup.Render | BGroup.Visual, this, 0);
			_Size = new VSingle(BGroup.Render | BGroup.Visual, this, 10f);
			_Speed = new VSingle(BGroup.Render | BGroup.Visual, this, 5f);
			_Progress = new VInt32(BGroup.Render | BGroup.Visual, this, 0);

			_AutoActivate = new VBoolean(BGroup.VisualEvent, this, true);

			_TextSource = new VResourceProperty(BGroup.ReadOnly, this, typeof(VResText));

			_Play = new VStaticMethod(BGroup.Methods, this, "Play", "Play");
			_Pause = new VStaticMethod(BGroup.Methods, this, "Pause", "Pause");
			_Continue = new VStaticMethod(BGroup.Methods, this, "Continue", "Continue");
			_Reset = new VStaticMethod(BGroup.Methods, this, "Reset", "Reset");
			_OnFirstAtZero = new VStaticEvent(BGroup.Event, this, "OnFirstAtZero", "Events", "Occurs if first character reaches position zero");
			_OnFirstIn = new VStaticEvent(BGroup.Event, this, "OnFirstIn", "Events", "Occurs if first character appeares at end of ticker");
			_OnLastOut = new VStaticEvent(BGroup.Event, this, "OnLastOut", "Events", "Occurs if last character disappeares at front of ticker");
			_OnLastIn = new VStaticEvent(BGroup.Event, this, "OnLastIn", "Events", "Occurs if last character appeares at end of ticker");

			_BoundingBoxX = new VSingle(BGroup.ReadOnly, this, 0f);
			_BoundingBoxY = new VSingle(BGroup.ReadOnly, this, 0f);
			_BoundingBoxWidth = new VSingle(BGroup.ReadOnly, this, 0f);
			_BoundingBoxHeight = new VSingle(BGroup.ReadOnly, this, 0f);

			// Flag some impotant properties to be shown in a "Favorites" section
			this._Font.Favored = true;
			this._Text.Favored = true;
		}

		/// <summary>
		/// Writes format version 4 and then every property in a fixed order that Deserialize reads
		/// back exactly; a new property has to be appended at the end and gated behind a higher
		/// version number in both methods.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(4);

			serializer.Write((object)this._Text);
			serializer.Write((object)this._Font);
			serializer.Write((object)this._TextSource);
			serializer.Write((object)this._CharSpacing);
			serializer.Write((object)this._Kerning);
			serializer.Write((object)this._Size);
			serializer.Write((object)this._Speed);
			serializer.Write((object)this._Refresh);
			serializer.Write((object)this._Progress);
			serializer.Write((object)this._Play);
			serializer.Write((object)this._Pause);
			serializer.Write((object)this._Continue);
			serializer.Write((object)this._Reset);
			serializer.Write((object)this._OnFirstAtZero);
			serializer.Write((object)this._OnFirstIn);
			serializer.Write((object)this._OnLastOut);
			serializer.Write((object)this._OnLastIn);
			serializer.Write((object)this._AutoActivate);
			serializer.Write((object)this._RightToLeft);
			serializer.Write((object)this._BoundingBoxX);
			serializer.Write((object)this._BoundingBoxY);
			serializer.Write((object)this._BoundingBoxWidth);
			serializer.Write((object)this._BoundingBoxHeight);
		}

		/// <summary>
		/// Reads the fields in Serialize's order. Anything past the four events is read only if the
		/// stream's version has it, and otherwise is rebuilt with the constructor's defaults:
		/// AutoActivate from version 2, RightToLeft from 3, the bounding box from 4.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			short version = deserializer.ReadVersion(4);
			this._Text = (VString)deserializer.ReadObject();
			this._Font = (VUri)deserializer.ReadObject();
			this._TextSource = (VResourceProperty)deserializer.ReadObject();
			this._CharSpacing = (VSingle)deserializer.ReadObject();
			this._Kerning = (VBoolean)deserializer.ReadObject();
			this._Size = (VSingle)deserializer.ReadObject();
			this._Speed = (VSingle)deserializer.ReadObject();
			this._Refresh = (VInt32)deserializer.ReadObject();
			this._Progress = (VInt32)deserializer.ReadObject();
			this._Play = (VStaticMethod)deserializer.ReadObject();
			this._Pause = (VStaticMethod)deserializer.ReadObject();
			this._Continue = (VStaticMethod)deserializer.ReadObject();
			this._Reset = (VStaticMethod)deserializer.ReadObject();
			this._OnFirstAtZero = (VStaticEvent)deserializer.ReadObject();
			this._OnFirstIn = (VStaticEvent)deserializer.ReadObject();
			this._OnLastOut = (VStaticEvent)deserializer.ReadObject();
			this._OnLastIn = (VStaticEvent)deserializer.ReadObject();

			if (version >= 2)
			{
				this._AutoActivate = (VBoolean)deserializer.ReadObject();
			}
			else
			{
				this._AutoActivate = new VBoolean(BGroup.VisualEvent, this, true);
			}

			if (version >= 3)
			{
				this._RightToLeft = (VBoolean)deserializer.ReadObject();
			}
			else
			{
				this._RightToLeft = new VBoolean(BGroup.Layout2, this, false);
			}

			if (version >= 4)
			{
				this._BoundingBoxX = (VSingle)deserializer.ReadObject();
				this._BoundingBoxY = (VSingle)deserializer.ReadObject();
				this._BoundingBoxWidth = (VSingle)deserializer.ReadObject();
				this._BoundingBoxHeight = (VSingle)deserializer.ReadObject();
			}
			else
			{
				this._BoundingBoxX = new VSingle(BGroup.ReadOnly, this, 0f);
				this._BoundingBoxY = new VSingle(BGroup.ReadOnly, this, 0f);
				this._BoundingBoxWidth = new VSingle(BGroup.ReadOnly, this, 0f);
				this._BoundingBoxHeight = new VSingle(BGroup.ReadOnly, this, 0f);
			}
		}
		
		#region Play/Pause/Continue/Reset
		
		/// <summary>
		/// Starts at uint.MaxValue so the first Render validation runs GenerateValue3, unless the
		/// renderer's RoundTrip equals that value.
		/// </summary>
		private uint lastRoundTrip = uint.MaxValue;
		/// <summary>
		/// Shaped full text returned by TXRG; GenerateValue3 takes its source glyphs from here.
		/// </summary>
		private VResText vResSrcText = null;
		private VText lastSrcText = null;
		/// <summary>
		/// NextLoop mode: copy of the newly shaped glyphs, held until the current pass has fully
		/// entered the strip.
		/// </summary>
		private VChar[] textCache = null;
		/// <summary>
		/// While true, glyphs leaving the strip are dropped instead of being recycled into
		/// invisibleQ, so the old text runs out. It is cleared once the new text's first glyph
		/// reaches position 0.
		/// </summary>
		private bool oldText = false;
		/// <summary>
		/// Position of the text's first glyph in the sequence visibleQ followed by invisibleQ. It
		/// wraps modulo the text length, and in right-to-left mode it is kept as a non-positive
		/// number.
		/// </summary>
		private int startTx = 0;
		/// <summary>
		/// Position of the text's last glyph in the same sequence, with the same wrapping and sign
		/// rule. For example, four glyphs freshly queued give 3 left-to-right and -3 right-to-left.
		/// </summary>
		private int endTx = 0;
		/// <summary>
		/// Text that the queues currently represent; it is compared with newText to pick append,
		/// truncate or full rebuild, and its length is the wrap modulus for startTx/endTx.
		/// </summary>
		private string lastQueueText = null;
		private string lastCacheText = null;
		
		/// <summary>
		/// Cached copies of the properties, refreshed only when the Visual group validates; _speed
		/// is clamped to zero or more and then negated for right-to-left.
		/// </summary>
		private RefreshMode _refresh;
		private float _size;
		private float _speed;
		private ProgressMode _progress;
		private bool _rtl;
		/// <summary>
		/// Equals visibleQ.Count - 1 after each pass (-1 when empty); the event checks compare
		/// startTx/endTx against it.
		/// </summary>
		int visibleChrCount = 0;

		/// <summary>
		/// Uptime of the previous pass, used to scale movement in TimeBased mode.
		/// </summary>
		double lastTime = 0;
		/// <summary>
		/// Last size used for the bounding box; starting at 0 means the first pass with a positive
		/// size computes it.
		/// </summary>
		float lastSize = 0;
		/// <summary>
		/// Movement of the previous pass; a sign change against the current movement triggers
		/// reversing invisibleQ and remapping the indices.
		/// </summary>
		float lastSpeed = 0;

		/// <summary>
		/// Multiplier of the movement: 1 while playing, 0 while paused.
		/// </summary>
		float play = 0;

		/// <summary>
		/// Each flag makes its event fire once when its condition becomes true; it is re-armed as
		/// soon as the condition stops holding.
		/// </summary>
		private bool FirstAtZero_Fired = false;
		private bool FirstIn_Fired = false;
		private bool LastOut_Fired = false;
		private bool LastIn_Fired = false;

		/// <summary>
		/// Placed glyphs ordered left to right, each carrying its X in Transformation.M41; changed
		/// glyphs are written back into the list after modification.
		/// </summary>
		private ArrayList visibleQ = null;
		/// <summary>
		/// Waiting glyphs, with the head always being the next glyph to enter at the leading edge
		/// for the current direction.
		/// </summary>
		private Queue invisibleQ = null;

		#region Property Buffers

		// Property buffers
		struct TextPS
		{
			/// <summary>
			/// Parameter set handed to the resource manager together with TXRG; TXRG casts it back
			/// and shapes the text from these fields.
			/// </summary>
			public string Text;
			public VResFontMetrics FontMetrics;
			public float CharSpacing;
			public bool Kerning;
			public bool RightToLeft;

			public TextPS(string Text, VResFontMetrics FontMetrics, float CharSpacing, bool Kerning, bool RightToLeft)
			{
				this.Text = Text;
				this.FontMetrics = FontMetrics;
				this.CharSpacing = CharSpacing;
				this.Kerning = Kerning;
				this.RightToLeft = RightToLeft;
			}
		}

		#endregion

		/// <summary>
		/// Resource generator that shapes text into a single line of glyphs for a VResText.
		/// </summary>
		private class TXRG : IResourceGenerator
		{
			/// <summary>
			/// Static, yet assigned in the instance constructor; the SINGLETON initializer runs
			/// that constructor once.
			/// </summary>
			private static VTextFormater textFormatter;

			private TXRG()
			{
				textFormatter = new VTextFormater();
			}

			/// <summary>
			/// Returns null when font metrics are missing or invalid, which leaves vResSrcText null
			/// and makes GenerateValue3 do nothing. A null text is shaped as empty, and an existing
			/// VResText passed as reuse is updated in place rather than replaced.
			/// </summary>
			public Zalrafen.Kernel.Gfx.VResource GenerateResource(Zalrafen.Kernel.CModel.IVComponent creator, Zalrafen.Kernel.Gfx.VResourceManager manager, Zalrafen.Kernel.Gfx.VResource reuse, System.ValueType parameterSet, Zalrafen.Kernel.Gfx.VDevice device)
			{
				VResText ret = reuse as VResText;
				ScrollText.TextPS ps = (ScrollText.TextPS)parameterSet;

				if (ps.FontMetrics == null || !ps.FontMetrics.IsValid)
				{
					return null;
				}

				string txt = ps.Text;
				if (txt == null) txt = "";

				VText res = textFormatter.GetVTextLineShaped(
					ps.FontMetrics.FontMetrics,
					txt,
					ps.Kerning,
					ps.CharSpacing,
					ps.RightToLeft);

				if (ret != null)
				{
					ret.SetText(res);
					return ret;
				}

				return new VResText(manager, res);
			}

			public readonly static TXRG SINGLETON = new TXRG();
		};

		/// <summary>
		/// Project-level font alias; ValidateComponent2 and GetURIs resolve it through the
		/// project's font configuration.
		/// </summary>
		private static readonly ZalrafenUri DEFAULT_FONT = ZalrafenUri.MakeProjectFont("Default");

		/// <summary>
		/// Group mask this component returns as its inputs.
		/// </summary>
		protected override Zalrafen.Kernel.CModel.BGroup InputGroups
		{
			get
			{
				return
					BGroup.Font |
					BGroup.TextCommon |
					BGroup.Animatable |
					BGroup.Visual;
			}
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Font group: resolve the font, then fetch the GDI font and, only when that is valid,
			// the font metrics.
			if ((groups & (BGroup.Font)) != 0)
			{
				ZalrafenUri ru = this.Font;
				// A project font entry can itself name another project font, so aliases are
				// followed until a non-alias URI or null is reached.
				while (ru != null && ru.IsProjectFont)
				{
					ru = renderer.ProjectFile.Config.Fonts.GetFont(ru.ProjectFontName);
				}				

				VResGdiFontPS GdiPS = new VResGdiFontPS(ru);
				this.resGdiFont = (VResGdiFont)renderer.ResourceManager.GetResource(
					this,
					this.resGdiFont,
					VResGdiFontRG.SINGLETON,
					GdiPS);

				// An invalid GDI font sets the metrics to null, which makes TXRG return no text.
				if (this.resGdiFont.IsValid)
				{
					FontMetricsPS MetricsPS = new FontMetricsPS(
						this.resGdiFont.FontFamily,
						this.resGdiFont.FontStyle,
						renderer.ProjectFile.Config.Culture.CharacterSets);

					this.resFontMetrics = (VResFontMetrics)renderer.ResourceManager.GetResource(
						this,
						this.resFontMetrics,
						FMRG.SINGLETON,
						MetricsPS);
				}
				else
				{
					this.resFontMetrics = null;
				}
			}

			// A font or text change reshapes the text. The raw text is stored in newText for
			// GenerateValue3's comparison, and the Dynamic group is added so the output is
			// redrawn.
			if ((groups & (BGroup.Font | BGroup.TextCommon)) != 0)
			{
				this.newText = this._Text.Value;
				this._rtl = this._RightToLeft.Value;

				TextPS ps = new TextPS(
					this._Text.Value,
					this.resFontMetrics,
					this._CharSpacing.Value,
					this._Kerning.Value,
					this._rtl);


				this.vResSrcText = (VResText)renderer.ResourceManager.GetResource(
					this,
					this.vResSrcText,
					TXRG.SINGLETON,
					ps);

				groups |= BGroup.Dynamic;
			}

			// Clearing invisibleQ makes the next pass rebuild both queues from scratch, and
			// clearing TextSource makes it clone a fresh dynamic text.
			if ((groups & BGroup.Shape) != 0)
			{
				this.invisibleQ = null;
				_TextSource.Value = null;
			}

			// Negative size and speed are clamped to 0, and right-to-left flips the sign. For
			// example, Speed 5 gives a movement of -100 per pass left-to-right (glyphs run left)
			// and +100 right-to-left.
			if ((groups & BGroup.Visual) != 0)
			{
				_refresh = (RefreshMode)_Refresh.Value;
				_size = _Size.Value;
				if (_size < 0) _size = 0;
				_speed = _Speed.Value;
				if (_speed < 0) _speed = 0;
				if (this._rtl) _speed = -_speed;
				_progress = (ProgressMode)_Progress.Value;
			}

			// The RoundTrip check keeps the scroll from advancing twice when the component is
			// validated more than once in one round trip.
			if ((groups & BGroup.Render) != 0 && this.lastRoundTrip != renderer.RoundTrip)
			{
				this.GenerateValue3(renderer, device, ref groups);
				this.lastRoundTrip = renderer.RoundTrip;
			}

			return groups;
		}

		/// <summary>
		/// Reused output array; it only grows, and VCharCount tells the dynamic text how many
		/// entries are valid.
		/// </summary>
		VChar[] vChars = null;
		private string newText = null;

		[Icon("Icons.Play.ico", "Zalrafen.Nodes.Design")]
		[Category("Ticker Control")]
		private void Play(Object sender, EventArgs e)
		{
			// Dropping both queues makes the next pass refill invisibleQ and restart with an empty
			// strip that the text enters from the edge.
			this.invisibleQ = null;
			this.visibleQ = null;
			this.play = 1;
		}

		[Category("Ticker Control")]
		[Icon("Icons.Pause.ico", "Zalrafen.Nodes.Design")]
		private void Pause(Object sender, EventArgs e)
		{
			// With play at 0 the movement is 0, so nothing moves and no Dynamic group is added.
			this.play = 0;
		}

		[Icon("Icons.Continue.ico", "Zalrafen.Nodes.Design")]
		[Category("Ticker Control")]
		private void Continue(Object sender, EventArgs e)
		{
			// Unlike Play, keeps the queues, so scrolling resumes from the current positions.
			this.play = 1;
		}

		[Icon("Icons.Stop.ico", "Zalrafen.Nodes.Design")]
		[Category("Ticker Control")]
		private void Reset(Object sender, EventArgs e)
		{
			// Leaves the play factor as is; while playing, the ticker restarts from an empty strip
			// on the next pass.
			this.invisibleQ = null;
			this.visibleQ = null;
		}

		#endregion
		
		#region public Properties
		/// <summary>
		/// Controls the AutoActivate behavior of the ticker (start automatically)
		/// </summary>
		[VBindable]
		[Category("Text")]
		[DefaultValue(true)]
		public bool AutoActivate
		{
			get { return this._AutoActivate.Value; }
			set { this._AutoActivate.SetValue(value); }
		}

		/// <summary>
		/// Current TextSource
		/// </summary>
		[VBindable(VBindableSupport.Get)]
		[Browsable(false)]
		public VResText TextSource
		{
			// Null until GenerateValue3 has run once, and again after a Shape validation until the
			// next pass.
			get { return (VResText)this._TextSource.Value; }
		}

		/// <summary>
		/// Text
		/// </summary>
		[VBindable]
		[Category("Text")]
		[DefaultValue("Text")]
		[Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[TextEditor(VTextType.Unknown, false)]
		public string Text
		{
			get { return this._Text.Value; }
			set { this._Text.SetValue(value); }
		}
		
		/// <summary>
		/// Font
		/// </summary>
		[VBindable]
		[Editor("Zalrafen.Designer.FontSelectorUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[VCategory("Font")]
		[DataPool(Zalrafen.Kernel.IO.DataPool.Font)]
		public ZalrafenUri Font
		{
			get { return this._Font.Value; }
			set { this._Font.SetValue(value); }
		}
		/// <summary>
		/// Restores the project alias "Default".
		/// </summary>
		private void ResetFont() { this._Font.SetValue(ScrollText.DEFAULT_FONT); }

		/// <summary>
		/// Gets/Sets the right to left flag (mirror horizontal)
		/// </summary>
		[Category("Layout")]
		[DefaultValue(false)]
		[Visual(VisualFlag.Text)]
		[Sort(0)]
		public bool RightToLeft
		{
			get { return this._RightToLeft.Value; }
			set { this._RightToLeft.SetValue(value); }
		}

		/// <summary>
		/// Char Spacing
		/// </summary>
		[Sort(1)]
		[Category("Layout")]
		[DefaultValue(0f)]
		[MinMax(float.MinValue, float.MaxValue, 0.01f)]
		public float CharSpacing
		{
			get{return this._CharSpacing.Value;}
			set{this._CharSpacing.SetValue(value);}
		}

		/// <summary>
		/// Gets/Sets the Kerning flag
		/// </summary>
		[Category("Layout")]
		[Sort(0)]
		[DefaultValue(false)]
		public bool Kerning
		{
			get { return this._Kerning.Value; }
			set { this._Kerning.SetValue(value); }
		}


		/// <summary>
		/// Controls the refresh behavior of the ticker
		/// </summary>
		[Category("Layout")]
		[DefaultValue(RefreshMode.Immediate)]
		[Sort(2)]
		public RefreshMode Refresh
		{
			get { return (RefreshMode)this._Refresh.Value; }
			set { this._Refresh.SetValue((int)value); }
		}

		/// <summary>
		/// Size
		/// </summary>
		[Sort(5)]
		[Category("Layout")]
		[DefaultValue(10f)]
		[MinMax(0.0f)]
		public float Size
		{
			get { return this._Size.Value; }
			// Size divided by VFONT_CHAR_SIZE_REF gives x, the right edge of the strip in glyph
			// units.
			set { this._Size.SetValue(value); }
		}

		/// <summary>
		/// Speed
		/// </summary>
		[MinMax(0.0f)]
		[Sort(4)]
		[Category("Layout")]
		[DefaultValue(5f)]
		public float Speed
		{
			get { return this._Speed.Value; }
			// Each pass moves glyphs by Speed × 20 × play units; the sign follows the reading
			// direction.
			set { this._Speed.SetValue(value); }
		}


		/// <summary>
		/// Controls the progress behavior of the ticker
		/// </summary>
		[Category("Layout")]
		[DefaultValue(ProgressMode.FrameBased)]
		[Sort(3)]
		public ProgressMode Progress
		{
			get { return (ProgressMode)this._Progress.Value; }
			set { this._Progress.SetValue((int)value); }
		}

		/// <summary>
		/// X position of the bounding box
		/// </summary>
		[VBindable(VBindableSupport.Get)]
		[Category("BoundingBox")]
		[Sort(1)]
		public float BoundingBoxX
		{
			// Updated only when the effective size changes.
			get { return this._BoundingBoxX.Value; }
		}
		/// <summary>
		/// Y position of the bounding box
		/// </summary>
		[Sort(2)]
		[VBindable(VBindableSupport.Get)]
		[Category("BoundingBox")]
		public float BoundingBoxY
		{
			get { return this._BoundingBoxY.Value; }
		}

		/// <summary>
		/// Width of the bounding box
		/// </summary>
		[VBindable(VBindableSupport.Get)]
		[Sort(3)]
		[Category("BoundingBox")]
		public float BoundingBoxWidth
		{
			get { return this._BoundingBoxWidth.Value; }
		}

		/// <summary>
		/// Height of the bounding box
		/// </summary>
		[VBindable(VBindableSupport.Get)]
		[Sort(4)]
		[Category("BoundingBox")]
		public float BoundingBoxHeight
		{
			get { return this._BoundingBoxHeight.Value; }
		}
		
		#endregion
		
		#region IValueGenerator Members
		public void GenerateValue3(VRenderer renderer, VDevice device, ref BGroup groups)
		{	
			// Nothing happens until TXRG has produced a shaped text.
			if (this.vResSrcText != null)
			{
				VText txt = this.vResSrcText.Text;
				VText dynamicText = null;

				// The first pass clones the shaped text into a dynamic copy owned by _TextSource.
				// Later passes reuse that copy and only swap its glyph array, leaving the shaped
				// source untouched.
				if (this._TextSource.Value == null)
				{
					// create dynamic text
					dynamicText = txt.Clone();
					this._TextSource.Value = new VResText(renderer.ResourceManager, dynamicText);
				}
				else
				{
					dynamicText = ((VResText)this._TextSource.Value).Text;
				}

				if (this.lastSrcText == null || this.lastSrcText != txt)
				{
					this.lastSrcText = txt;
				}

				VChar[] srcChars = this.lastSrcText.VChars;
				VChar[] destChars = dynamicText.VChars;

				// Empty source text: if nothing is on the strip or refresh is Immediate, the
				// output is emptied and the pass ends. In NextLoop mode, glyphs still on the strip
				// keep scrolling.
				if (srcChars == null || srcChars.Length == 0)
				{
					if (visibleQ == null || visibleQ.Count == 0 || this._refresh == RefreshMode.Immediate)
					{
						this.invisibleQ = null;
						dynamicText.VChars = null;
						return;
					}
				}

				int length = 0;
				// Right edge of the strip; glyphs are placed between 0 and x.
				float x = this._size / VFont.VFONT_CHAR_SIZE_REF;
				// Negative values move left and positive values move right. For example, speed 5
				// gives -100, and 0 while paused.
				float movement = -this._speed * 20 * this.play;
				
				dynamicText.Dynamic = true;
				
				// Rebuild: invisibleQ gets all glyphs in reading order when moving left, or
				// reversed when moving right, so its head is always the next glyph to enter.
				// lastQueueText is built in text order either way.
				if (invisibleQ == null)
				{
					this.invisibleQ = new Queue();
					this.lastQueueText = "";

					int count = this.lastSrcText.VCharCount;

					if (this._speed >= 0)
					{
						for (int k = 0; k < count; k++)
						{
							VChar chr = srcChars[k];
							this.invisibleQ.Enqueue(chr);
							this.lastQueueText += chr.Character.ToString();
						}
						this.startTx = 0;
						this.endTx = count - 1;
					}
					else
					{
						for (int k = count - 1; k >= 0; k--)
						{
							VChar chr = srcChars[k];
							this.invisibleQ.Enqueue(chr);
							this.lastQueueText = chr.Character.ToString() + this.lastQueueText;
						}
						this.startTx = 0;
						this.endTx = -(count - 1);
					}

					this.lastTime = VRenderer.RendererUpTime;
					this.lastSpeed = movement;

					this.visibleQ = new System.Collections.ArrayList();
				}
				else
				{
					// Line breaks are normalized before the text is compared with lastQueueText,
					// which was built one glyph per character.
					this.newText = this.newText.Replace("\r\n", "\n");
					int lastLength = this.lastQueueText.Length;
					int newLength = this.newText.Length;

					if (!this.lastQueueText.Equals(this.newText))
					{
						if (this._refresh == RefreshMode.Immediate)
						{
							// Immediate append: the new text extends the old one, so only the
							// extra glyphs are inserted and the scroll is not restarted. For
							// example, "ABC" to "ABCDE" inserts srcChars[3] and srcChars[4].
							if (this.newText.StartsWith(this.lastQueueText) && newLength != lastLength && !lastSrcText.IsBidi)
							{
								if (!this._rtl)
								{
									VChar[] newChars = new VChar[newLength - lastLength];
									Array.Copy(srcChars, lastLength, newChars, 0, newChars.Length);

									// Total advance of the inserted glyphs, used to shift the
									// glyphs that follow them.
									float newCharsWidth = 0;
									for (int i = 0; i < newChars.Length; ++i)
									{
										newCharsWidth += newChars[i].Width + newChars[i].KernToLast;
									}

									// The last glyph is on the strip and wrapped glyphs from the
									// next pass follow it. New glyphs are inserted right after it
									// and laid out from its right side, the glyphs after them are
									// shifted right, and every glyph whose right edge now passes x
									// goes back to the front of invisibleQ.
									if (this.startTx > this.endTx && this.endTx < this.visibleQ.Count - 1)
									{
										this.visibleQ.InsertRange(this.endTx + 1, newChars);

										VChar lastVisibleCh = (VChar)this.visibleQ[this.endTx];
										float xPos = lastVisibleCh.Transformation.M41 + lastVisibleCh.WidthBC;

										int end = this.endTx + 1 + newChars.Length;
										for (int i = this.endTx + 1; i < end; ++i)
										{
											lastVisibleCh = (VChar)this.visibleQ[i];

											xPos += lastVisibleCh.WidthA + lastVisibleCh.KernToLast;
											lastVisibleCh.SetPositionX(xPos);
											xPos += lastVisibleCh.WidthBC;

											this.visibleQ[i] = lastVisibleCh;
										}

										lastVisibleCh = (VChar)this.visibleQ[end];
										xPos = lastVisibleCh.Transformation.M41 + newCharsWidth;

										length = this.visibleQ.Count;
										for (int i = end; i < length; ++i)
										{
											lastVisibleCh = (VChar)this.visibleQ[i];

											xPos += lastVisibleCh.WidthA + lastVisibleCh.KernToLast;
											lastVisibleCh.SetPositionX(xPos);
											xPos += lastVisibleCh.WidthBC;

											this.visibleQ[i] = lastVisibleCh;
										}


										int newStart = 0;
										for ( ; newStart < length; ++newStart)
										{
											lastVisibleCh = (VChar)this.visibleQ[newStart];
											
											if (lastVisibleCh.Transformation.M41 + lastVisibleCh.WidthBC > x)
											{
												break;
											}
										}

										Queue newQ = new Queue();
										while (this.visibleQ.Count > newStart)
										{
											newQ.Enqueue(this.visibleQ[newStart]);
											this.visibleQ.RemoveAt(newStart);
										}

										while (this.invisibleQ.Count > 0)
										{
											newQ.Enqueue(this.invisibleQ.Dequeue());
										}

										this.invisibleQ = newQ;
									}
									else if (this.startTx <= this.endTx)
									{
										for (int i = 0; i < newChars.Length; ++i)
										{
											this.invisibleQ.Enqueue(newChars[i]);
										}
									}
									else
									{
										Queue newQ = new Queue();

										// The last glyph waits in invisibleQ. Dequeuing startTx -
										// visibleQ.Count items passes it, so the new glyphs are
										// inserted right behind it. For example, with 3 visible,
										// startTx 5 and endTx 4, two items are moved first.
										int offset = this.startTx - this.visibleQ.Count;

										for (int i = 0; i < offset; ++i)
										{
											newQ.Enqueue(this.invisibleQ.Dequeue());
										}

										for (int i = 0; i < newChars.Length; ++i)
										{
											newQ.Enqueue(newChars[i]);
										}

										while (this.invisibleQ.Count > 0)
										{
											newQ.Enqueue(this.invisibleQ.Dequeue());
										}

										this.invisibleQ = newQ;
									}

									// The first glyph moves back only when it sits after the
									// insertion point, which is the wrapped case; the last glyph
									// always does.
									if (this.startTx > this.endTx)
									{
										this.startTx += newChars.Length;
									}
									this.endTx += newChars.Length;

									this.lastQueueText = this.newText;
								}
								else
								{
									// Right-to-left mirror of the append case with non-positive
									// indices. Glyphs that no longer fit inside x are pushed into
									// invisibleQ and counted in decreaseTheNegativeTx, which
									// shrinks the later index shift.
									VChar[] newChars = new VChar[newLength - lastLength];
									Array.Copy(srcChars, 0, newChars, 0, newChars.Length);

									int decreaseTheNegativeTx = 0;
									if (this.startTx < this.endTx && -this.endTx < this.visibleQ.Count - 1)
									{
										int last = this.visibleQ.Count + this.endTx - 1;
										VChar lastVisibleCh = (VChar)this.visibleQ[last];
										float xPos = lastVisibleCh.Transformation.M41 - lastVisibleCh.WidthA - lastVisibleCh.KernToLast;

										this.visibleQ.InsertRange(last, newChars);

										lastVisibleCh = (VChar)this.visibleQ[last];
										for (; last < this.visibleQ.Count && xPos + lastVisibleCh.Width + lastVisibleCh.KernToLast < x; )
										{
											xPos += lastVisibleCh.WidthA + lastVisibleCh.KernToLast;
											lastVisibleCh.SetPositionX(xPos);
											xPos += lastVisibleCh.WidthBC;
											this.visibleQ[last++] = lastVisibleCh;

											if (last < this.visibleQ.Count)
											{
												lastVisibleCh = (VChar)this.visibleQ[last];
											}
										}

										for (int i = this.visibleQ.Count - 1; i >=	last; --i)
										{
											this.invisibleQ.Enqueue(this.visibleQ[i]);
											this.visibleQ.RemoveAt(i);

											decreaseTheNegativeTx++;
										}

									}
									else if (this.startTx >= this.endTx)
									{
										for (int i = newChars.Length - 1; i >= 0; --i)
										{
											this.invisibleQ.Enqueue(newChars[i]);
										}
									}
									else
									{
										// This length should be negative, so convert..
										int offset = -this.endTx - this.visibleQ.Count + 1;

										Queue newQ = new Queue();

										for (int i = 0; i < offset; ++i)
										{
											newQ.Enqueue(this.invisibleQ.Dequeue());
										}

										for (int i = newChars.Length - 1; i >= 0; --i)
										{
											newQ.Enqueue(newChars[i]);
										}

										while (this.invisibleQ.Count > 0)
										{
											newQ.Enqueue(this.invisibleQ.Dequeue());
										}

										this.invisibleQ = newQ;
									}

									if (this.startTx < this.endTx)
									{
										this.startTx -= (newChars.Length - decreaseTheNegativeTx);
									}
									this.endTx -= (newChars.Length - decreaseTheNegativeTx);

									this.lastQueueText = this.newText;
								}
							}
							else if (this.lastQueueText.StartsWith(this.newText) && newLength != lastLength && !lastSrcText.IsBidi)
							{
								if (!this._rtl)
								{
									int numCharsToRemove = lastLength - newLength;

									Queue newQ = new Queue();

									// The last glyph is visible. Glyphs ending at endTx are
									// removed from visibleQ, clamped at index 0. For example,
									// "ABCDE" fully visible to "ABC" removes indices 3 and 4. Any
									// remainder comes from the tail of invisibleQ and then from
									// the end of visibleQ.
									if (this.endTx < this.visibleQ.Count)
									{
										int start = this.endTx - numCharsToRemove + 1;
										int numCtr = numCharsToRemove;

										if (start < 0)
										{
											numCtr += start;
											start = 0;
										}

										this.visibleQ.RemoveRange(start, numCtr);

										numCharsToRemove -= numCtr;

										if (numCharsToRemove > 0 && this.invisibleQ.Count > 0)
										{
											// If more must go than are waiting, every waiting
											// glyph is dropped by swapping in the empty newQ.
											if (numCharsToRemove > this.invisibleQ.Count)
											{
												numCharsToRemove -= this.invisibleQ.Count;
											}
											else
											{
												int loop2 = this.invisibleQ.Count - numCharsToRemove;
												for (int j = 0; j < loop2; ++j)
												{
													newQ.Enqueue(this.invisibleQ.Dequeue());
												}

												numCharsToRemove = 0;
											}

											this.invisibleQ = newQ;
										}

										if (numCharsToRemove > 0 && this.visibleQ.Count > 0)
										{
											this.visibleQ.RemoveRange(this.visibleQ.Count - numCharsToRemove, numCharsToRemove);
										}
									}
									else
									{
										int vCount = this.visibleQ.Count;
										int start = this.endTx - numCharsToRemove + 1;

										if (start < vCount && start >= 0)
										{
											this.visibleQ.RemoveRange(start, vCount - start);
											numCharsToRemove -= vCount - this.visibleQ.Count;
										}
										else if (start < 0)
										{
											this.visibleQ.Clear();
										}

										// The invisible items in front of the block are kept, the
										// block itself up to start2 is dequeued and discarded, and
										// the rest is appended. If nothing was kept in front, the
										// drops were taken from invisibleQ itself and it can stay
										// as it is.
										if (start >= 0)
										{
											int nCount = this.endTx - (numCharsToRemove + vCount) + 1;
											int start2 = this.endTx - vCount + 1;

											for (int j = 0; j < nCount; ++j)
											{
												newQ.Enqueue(this.invisibleQ.Dequeue());
											}

											for (int j = nCount; j < start2; ++j)
											{
												this.invisibleQ.Dequeue();
											}

											if (newQ.Count > 0)
											{
												while (this.invisibleQ.Count > 0)
												{
													newQ.Enqueue(this.invisibleQ.Dequeue());
												}

												this.invisibleQ = newQ;
											}
										}
										else
										{
											// Wrapped block: after visibleQ is cleared, the first
											// start2 waiting items up to the last glyph are
											// dropped, and the -start items at the tail of
											// invisibleQ, the wrapped start of the block, are left
											// out of newQ.
											int start2 = this.endTx - vCount + 1;
											int ctr = start2 - start;

											int invCount = this.invisibleQ.Count - ctr;

											for (int j = 0; j < start2; ++j)
											{
												this.invisibleQ.Dequeue();
											}

											for (int j = 0; j < invCount; ++j)
											{
												newQ.Enqueue(this.invisibleQ.Dequeue());
											}

											this.invisibleQ = newQ;
										}
									}

									// A negative endTx means the text's end is gone, so the
									// indices are reset to the unrotated layout of the shorter
									// text.
									this.endTx -= (lastLength - newLength);
									if (this.endTx < 0)
									{
										this.endTx = newLength - 1;
										this.startTx = 0;
									}
									if (this.startTx > this.endTx)
									{
										this.startTx -= (lastLength - newLength);
									}

									this.lastQueueText = this.newText;
								}
								else
								{
									// Right-to-left mirror of the truncation case using -endTx as
									// the position, with removal at the start of visibleQ instead
									// of the end.
									int numCharsToRemove = lastLength - newLength;

									Queue newQ = new Queue();

									if (-this.endTx < this.visibleQ.Count)
									{
										int start = this.visibleQ.Count + this.endTx - 1;

										int delCharCount = numCharsToRemove;
										if (start + delCharCount > this.visibleQ.Count)
										{
											delCharCount = this.visibleQ.Count - start;
										}

										this.visibleQ.RemoveRange(start, delCharCount);

										numCharsToRemove -= delCharCount;

										if (numCharsToRemove > 0 && this.invisibleQ.Count > 0)
										{
											if (numCharsToRemove > this.invisibleQ.Count)
											{
												numCharsToRemove -= this.invisibleQ.Count;
											}
											else
											{
												int loop2 = this.invisibleQ.Count - numCharsToRemove;
												for (int j = 0; j < loop2; ++j)
												{
													newQ.Enqueue(this.invisibleQ.Dequeue());
												}

												numCharsToRemove = 0;
											}

											this.invisibleQ = newQ;
										}

										if (numCharsToRemove > 0 && this.visibleQ.Count > 0)
										{
											this.visibleQ.RemoveRange(0, numCharsToRemove);
										}
									}
									else
									{
										int visibleCount = this.visibleQ.Count;
										int start = -this.endTx - visibleCount + 1;
										int end = numCharsToRemove - start;

										for (int j = 0; j < start; ++j)
										{
											this.invisibleQ.Dequeue();
										}
										numCharsToRemove -= start;

										if (end <= visibleCount)
										{
											this.visibleQ.RemoveRange(0, end);
										}
										else
										{
											this.visibleQ.Clear();

											numCharsToRemove -= visibleCount;

											int diff = this.invisibleQ.Count - numCharsToRemove;

											for (int j = 0; j < diff; ++j)
											{
												newQ.Enqueue(this.invisibleQ.Dequeue());
											}

											this.invisibleQ = newQ;
										}
									}

									// A positive endTx resets the indices to the unrotated
									// right-to-left layout, mirroring the left-to-right reset.
									this.endTx += (lastLength - newLength);
									if (this.endTx > 0)
									{
										this.endTx = -(newLength - 1);
										this.startTx = 0;
									}
									if (this.startTx < this.endTx)
									{
										this.startTx += (lastLength - newLength);
									}

									this.lastQueueText = this.newText;
								}
							}
							else
							{
								// Any other change (an edit inside the text, an equal-length
								// change, or bidirectional text) empties both queues and refills
								// them, restarting from an empty strip.
								this.invisibleQ.Clear();
								this.visibleQ.Clear();

								int count = this.lastSrcText.VCharCount;

								if (!this._rtl)
								{
									for (int k = 0; k < count; k++)
									{
										this.invisibleQ.Enqueue(srcChars[k]);
									}
									this.startTx = 0;
									this.endTx = count - 1;
								}
								else
								{
									for (int k = count - 1; k >= 0; k--)
									{
										this.invisibleQ.Enqueue(srcChars[k]);
									}
									this.startTx = 0;
									this.endTx = -(count - 1);
								}

								this.lastQueueText = this.newText;

								this.lastTime = VRenderer.RendererUpTime;
							}
						}
						else // this._refresh == RefreshMode.NextLoop
						{
							// NextLoop: the newly shaped glyphs are cached and swapped in only
							// once the whole current text has entered the strip.
							if (this.lastCacheText == null || !this.lastCacheText.Equals(newText))
							{
								this.lastCacheText = newText;

								if (srcChars == null || srcChars.Length == 0)
								{
									this.textCache = new VChar[0];
								}
								else
								{
									this.textCache = (VChar[])srcChars.Clone();
								}
							}

							// Moving left with the last glyph as the newest visible item:
							// invisibleQ is replaced by the cached glyphs, which get positions
							// right after the old text, and oldText makes the old glyphs vanish as
							// they leave instead of recycling.
							if (movement < 0 && (endTx == visibleChrCount))
							{
								invisibleQ.Clear();
								int count = this.textCache.Length;
								for (int k = 0; k < count; ++k)
								{
									this.invisibleQ.Enqueue(this.textCache[k]);
								}
								this.startTx = this.endTx + 1;
								this.endTx = this.endTx + count;
								this.oldText = true;
								this.textCache = null;
								this.lastCacheText = null;

								this.lastQueueText = newText;
							}
							else if (movement > 0 && -endTx == visibleChrCount)
							{
								invisibleQ.Clear();

								int count = this.textCache.Length;
								for (int k = count - 1; k >= 0; --k)
								{
									this.invisibleQ.Enqueue(this.textCache[k]);
								}

								this.startTx = this.endTx - 1;
								this.endTx = this.endTx - count;
								this.oldText = true;
								this.textCache = null;
								this.lastCacheText = null;

								this.lastQueueText = newText;
							}
						}
					}

					// TimeBased scales the step by elapsed uptime × 60; for example, an elapsed
					// 0.5 turns -100 into -3000. FrameBased still updates lastTime, so switching
					// modes does not cause one large jump.
					if (this._progress == ProgressMode.TimeBased)
					{
						double curTime = VRenderer.RendererUpTime;
						double diffTime = curTime - this.lastTime;
						this.lastTime = curTime;

						movement *= (float)(diffTime * 60.0);
					}
					else
					{
						this.lastTime = VRenderer.RendererUpTime;
					}

					// Paused or zero-speed passes skip all movement and do not add the Dynamic
					// group.
					if (movement != 0)
					{
						VChar curChar = new VChar();

						length = this.visibleQ.Count;

						for (int i = 0; i < length; ++i)
						{
							curChar = (VChar)this.visibleQ[i];
							curChar.MovePositionX(movement);
							this.visibleQ[i] = curChar;
						}
				
						if (movement < 0)
						{
							// The direction changed from right to left. invisibleQ is reversed so
							// its head suits the right edge, and the non-positive indices are
							// converted back to positive positions in visibleQ + invisibleQ order.
							if (this.lastSpeed > 0)
							{
								Queue newQ = new Queue(this.invisibleQ.Count);
								object[] array = new object[this.invisibleQ.Count];
								this.invisibleQ.CopyTo(array, 0);

								for (int j = array.Length - 1; j >= 0; --j)
								{
									newQ.Enqueue(array[j]);
								}

								this.invisibleQ = newQ;

								int tmpTx = this.endTx;

								if (Math.Abs(startTx) < this.visibleQ.Count)
								{
									this.endTx = this.visibleQ.Count + this.startTx - 1;
								}
								else
								{
									this.endTx = this.visibleQ.Count + lastQueueText.Length + this.startTx + 1;
								}

								if (Math.Abs(tmpTx) < this.visibleQ.Count)
								{
									this.startTx = this.visibleQ.Count + tmpTx - 1;
								}
								else
								{
									this.startTx = this.visibleQ.Count + lastQueueText.Length + tmpTx + 1;
								}
							}

							if (length == 0) length = -1;

							// Glyphs whose X has passed below 0 leave from the front. Each shifts
							// both indices down by one with wrap; for example, with a text of 5,
							// startTx 0 becomes 4.
							while (this.visibleQ.Count > 0 && (((VChar)this.visibleQ[0]).Transformation.M41 < 0))
							{
								if (!this.oldText)
								{
									this.invisibleQ.Enqueue(this.visibleQ[0]);
								}	
								this.visibleQ.RemoveAt(0);
								--this.startTx;
								if (this.startTx < 0)
								{
									this.startTx = lastQueueText.Length - 1;
								}
								--this.endTx;
								if (this.endTx < 0)
								{
									this.endTx = lastQueueText.Length - 1;
								}
								if (this.oldText && this.startTx == 0)
								{
									this.oldText = false;
								}
							}

							// Layout cursor: after the last visible glyph, or placed so the first
							// waiting glyph ends exactly at x when the strip is empty.
							float xPos;
							if (this.visibleQ.Count > 0)
							{
								curChar = ((VChar)this.visibleQ[this.visibleQ.Count - 1]);
								xPos = curChar.Transformation.M41 + curChar.WidthBC;
							}
							else if (this.invisibleQ.Count > 0)
							{
								curChar = (VChar)this.invisibleQ.Peek();
								xPos = x - (curChar.Width + curChar.KernToLast);
							}
							else
							{
								xPos = x;
							}

							if (this.invisibleQ.Count > 0)
							{
								curChar = (VChar)this.invisibleQ.Peek();

								// When the first glyph of the text is the only one waiting, the
								// cursor is pulled right so that glyph ends flush at x.
								if (this.startTx == this.visibleQ.Count && this.invisibleQ.Count == 1 && xPos + curChar.Width + curChar.KernToLast < x)
								{
									xPos = x - (curChar.Width + curChar.KernToLast);
								}
							}

							// Waiting glyphs enter while their full width fits before x. Each is
							// placed at cursor + WidthA + KernToLast, and the cursor then advances
							// by WidthBC.
							while (this.invisibleQ.Count > 0 && xPos + curChar.Width + curChar.KernToLast <= x)
							{
								xPos += curChar.WidthA + curChar.KernToLast;
								curChar.SetPositionX(xPos);
								xPos += curChar.WidthBC;
								this.visibleQ.Add(curChar);
								this.invisibleQ.Dequeue();
								if (this.invisibleQ.Count > 0)
								{
									curChar = (VChar)this.invisibleQ.Peek();
								}
							}

							this.lastSpeed = movement;
						}
						else
						{					
							// Direction changed from left to right: invisibleQ is reversed and the
							// indices are converted to their non-positive right-to-left form.
							if (this.lastSpeed < 0)
							{
								Queue newQ = new Queue(this.invisibleQ.Count);
								object[] array = new object[this.invisibleQ.Count];
								this.invisibleQ.CopyTo(array, 0);

								for (int j = array.Length - 1; j >= 0; --j)
								{
									newQ.Enqueue(array[j]);
								}

								this.invisibleQ = newQ;

								int tmpTx = this.endTx;
								if (this.startTx < this.visibleQ.Count)
								{
									this.endTx = -(this.visibleQ.Count - this.startTx - 1);
								}
								else
								{
									this.endTx = -(this.visibleQ.Count + lastQueueText.Length - this.startTx - 1);
								}

								if (tmpTx < this.visibleQ.Count)
								{
									this.startTx = -(this.visibleQ.Count - tmpTx - 1);
								}
								else
								{
									this.startTx = -(this.visibleQ.Count + lastQueueText.Length - tmpTx - 1);
								}
							}

							if (length == 0) length = -1;

							// Glyphs whose right edge passes x leave from the end; each shifts
							// both indices up by one, wrapping to -(length - 1) once they go above
							// 0.
							for (int i = this.visibleQ.Count - 1; this.visibleQ.Count > 0 && ((VChar)this.visibleQ[i]).Transformation.M41 + ((VChar)this.visibleQ[i]).WidthBC > x; --i)
							{
								if (!this.oldText)
								{
									this.invisibleQ.Enqueue(this.visibleQ[i]);
								}	
								this.visibleQ.RemoveAt(i);
								++this.startTx;
								if (this.startTx > 0)
								{
									this.startTx = -(lastQueueText.Length - 1);
								}
								++this.endTx;
								if (this.endTx > 0)
								{
									this.endTx = -(lastQueueText.Length - 1);
								}
								if (this.oldText && this.startTx == 0)
								{
									this.oldText = false;
								}
							}

							// Cursor at the left side of the first visible glyph, or at WidthBC so
							// an entering glyph lands at X 0 when the strip is empty.
							float xPos;
							if (this.visibleQ.Count > 0)
							{
								curChar = ((VChar)this.visibleQ[0]);
								xPos = curChar.Transformation.M41 - (curChar.WidthA + curChar.KernToLast);
							}
							else if (this.invisibleQ.Count > 0)
							{
								curChar = (VChar)this.invisibleQ.Peek();
								xPos = curChar.WidthBC;
							}
							else
							{
								xPos = 0;
							}

							if (this.invisibleQ.Count > 0)
							{
								curChar = (VChar)this.invisibleQ.Peek();

								if (-this.startTx == this.visibleQ.Count && this.invisibleQ.Count == 1 && xPos - curChar.WidthBC > 0)
								{
									xPos = curChar.WidthBC;
								}
							}

							// Waiting glyphs enter at the front while they still fit at or above
							// 0, laid out right to left.
							while (this.invisibleQ.Count > 0 && xPos - curChar.WidthBC >= 0)
							{
								xPos -= curChar.WidthBC;
								curChar.SetPositionX(xPos);
								xPos -= (curChar.WidthA + curChar.KernToLast);
								this.visibleQ.Insert(0, curChar);
								this.invisibleQ.Dequeue();
								if (this.invisibleQ.Count > 0)
								{
									curChar = (VChar)this.invisibleQ.Peek();
								}
							}

							this.lastSpeed = movement;
						}

						// Marks the output as changed so the moved glyphs are redrawn.
						groups = groups | BGroup.Dynamic;
					}
				}

				length = this.visibleQ.Count;

				if (this.vChars == null || this.vChars.Length < length)
				{
					this.vChars = new VChar[length];
				}

				int destLen = 0;
				int visChr;
				// Spaces are left out of the output but keep their slot in visibleQ, so spacing
				// and index tracking still count them.
				for (visChr = 0; visChr < length; ++visChr)
				{
					VChar chr = (VChar)this.visibleQ[visChr];
					if (chr.Character != ' ')
					{
						this.vChars[destLen++] = chr;
					}
				}
				// The loop leaves visChr equal to visibleQ.Count, so this is the index of the last
				// visible item.
				this.visibleChrCount = visChr - 1;

				destChars = this.vChars;
				dynamicText.VChars = destChars;
				dynamicText.VCharCount = destLen;

				// The right edge of the text box is set to the strip width, and the four
				// bounding-box outputs are scaled back to property units; this runs only when the
				// size changed.
				if (lastSize != this._size)
				{
					dynamicText.SetUpRightRear(this._size / VFont.VFONT_CHAR_SIZE_REF, dynamicText.UpRightRear.Y, 0);

					this._BoundingBoxX.Value	= dynamicText.LowLeftFront.X * VFont.VFONT_CHAR_SIZE_REF;
					this._BoundingBoxY.Value	= dynamicText.UpRightRear.Y * VFont.VFONT_CHAR_SIZE_REF;
					this._BoundingBoxWidth.Value	= (dynamicText.UpRightRear.X - dynamicText.LowLeftFront.X) * VFont.VFONT_CHAR_SIZE_REF;
					this._BoundingBoxHeight.Value	= (dynamicText.UpRightRear.Y - dynamicText.LowLeftFront.Y) * VFont.VFONT_CHAR_SIZE_REF;

					lastSize = this._size;
				}

				// Events are evaluated only when at least one non-space glyph is shown.
				if (destLen > 0)
				{
					if (!this._rtl)
					{
						if (this.FirstAtZero_Fired && startTx != 0)
						{
							this.FirstAtZero_Fired = false;
						}
						if (startTx == 0 && !this.FirstAtZero_Fired)
						{
							// OnFirstAtZero: the text's first glyph heads visibleQ and the first
							// drawn glyph is within one step of X 0. For example, speed 5 gives a
							// threshold of 100.
							if (vChars[0].Transformation.M41 <= this._speed * 20)
							{
								this._OnFirstAtZero.EnqueueFire(EventArgs.Empty);
								this.FirstAtZero_Fired = true;
							}
						}

						if (this.FirstIn_Fired && startTx != visibleChrCount)
						{
							this.FirstIn_Fired = false;
						}
						// OnFirstIn: the text's first glyph is the newest visible item.
						if (this.startTx == visibleChrCount && !this.FirstIn_Fired)
						{
							this._OnFirstIn.EnqueueFire(EventArgs.Empty);
							this.FirstIn_Fired = true;
						}

						if (this.LastOut_Fired && endTx != (lastQueueText.Length - 1))
						{
							this.LastOut_Fired = false;
						}
						// OnLastOut: endTx equals the text length minus one, the tail of the
						// sequence; this is also the value set when the queues are rebuilt.
						if (!this.LastOut_Fired && endTx == (lastQueueText.Length - 1))
						{
							this._OnLastOut.EnqueueFire(EventArgs.Empty);
							this.LastOut_Fired = true;
						}

						if (this.LastIn_Fired && endTx != visibleChrCount)
						{
							this.LastIn_Fired = false;
						}
						// OnLastIn: the text's last glyph is the newest visible item.
						if (!this.LastIn_Fired && endTx == visibleChrCount)
						{
							this._OnLastIn.EnqueueFire(EventArgs.Empty);
							this.LastIn_Fired = true;
						}
					}

					else // this._rtl
					{
						if (this.FirstAtZero_Fired && startTx != 0)
						{
							this.FirstAtZero_Fired = false;
						}
						// Right-to-left mirror: OnFirstAtZero checks the last drawn glyph's right
						// edge against x plus one step, and since _speed is negative here the
						// threshold lies left of x.
						if (startTx == 0 && !this.FirstAtZero_Fired)
						{
							if (vChars[destLen - 1].Transformation.M41 + vChars[destLen - 1].WidthBC >= x + (this._speed * 20))
							{
								this._OnFirstAtZero.EnqueueFire(EventArgs.Empty);
								this.FirstAtZero_Fired = true;
							}
						}

						if (this.FirstIn_Fired && startTx != -visibleChrCount)
						{
							this.FirstIn_Fired = false;
						}
						if (!this.FirstIn_Fired && startTx == -visibleChrCount)
						{
							this._OnFirstIn.EnqueueFire(EventArgs.Empty);
							this.FirstIn_Fired = true;
						}

						// (-length + 2) - 1 equals -length + 1, the same value the firing check
						// below uses.
						if (this.LastOut_Fired && endTx != (-lastQueueText.Length + 2) - 1)
						{
							this.LastOut_Fired = false;
						}
						if (!this.LastOut_Fired && endTx == -lastQueueText.Length + 1)
						{
							this._OnLastOut.EnqueueFire(EventArgs.Empty);
							this.LastOut_Fired = true;
						}

						if (this.LastIn_Fired && endTx != -visibleChrCount)
						{
							this.LastIn_Fired = false;
						}
						if (!this.LastIn_Fired && endTx == -visibleChrCount)
						{
							this._OnLastIn.EnqueueFire(EventArgs.Empty);
							this.LastIn_Fired = true;
						}
					}
				}
			}
		}
		#endregion
		
		#region IGlobalComponent Members

		public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			// Shows the icon of the resolved font when one is available, and otherwise the
			// component's class icon.
			if (this.resFontMetrics != null && this.resFontMetrics.IsValid)
			{
				Bitmap img = this.resFontMetrics.Icon;

				if (img != null)
				{
					return img;
				}
			}

			return classIconProvider.GetClassIcon(this.GetType());
		}

		#endregion

		#region IActivatable Members

		/// <summary>
		/// Called before rendering starts
		/// </summary>
		/// <param name="renderer"></param>
		public void Activate(Zalrafen.Kernel.Gfx.VRenderer renderer)
		{
			// Play clears both queues, so each activation starts the ticker from an empty strip.
			if (this._AutoActivate.Value)
			{
				this.Play(null, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Called before rendering stopps
		/// </summary>
		/// <param name="renderer"></param>
		public void Deactivate(Zalrafen.Kernel.Gfx.VRenderer renderer)
		{
			// Pausing and clearing together leave the ticker stopped and empty until the next Play
			// or Activate.
			if (this._AutoActivate.Value)
			{
				this.Pause(null, EventArgs.Empty);
				this.Reset(null, EventArgs.Empty);
			}
		}

		#endregion

		#region IDeviceResetSafe Members

		public void DeviceReset(Zalrafen.Kernel.Gfx.VRenderer renderer)
		{
		}

		#endregion

		#region IDeviceCreateHook Members

		public void DeviceCreated(Zalrafen.Kernel.Gfx.VRenderer renderer)
		{
		}

		#endregion

		#region IRTL Members

		bool Zalrafen.Kernel.CModel.IRTL.RTL
		{
			// Reads the property, not the _rtl value cached during validation.
			get { return RightToLeft; }
		}

		#endregion


		#region IUriLoader Members

		/// <summary>
		/// Returns null when no font URI is to be serialized. It follows project aliases like
		/// ValidateComponent2 does, and returns a one-element array holding null when the alias is
		/// unresolved or the target is a system font.
		/// </summary>
		ZalrafenUri[] Zalrafen.Kernel.CModel.IUriLoader.GetURIs(Zalrafen.Kernel.IO.UriManager uriManager)
		{
			if (this._Font == null || !this._Font.ShouldSerializeUri())
			{
				return null;
			}

			ZalrafenUri ru = this._Font.Value;
			while (ru != null && ru.IsProjectFont)
			{
				ru = uriManager.ProjectFile.Config.Fonts.GetFont(ru.ProjectFontName);
			}

			if (ru == null || ru.IsSystemFont)
			{
				return new ZalrafenUri[1];
			}
			return new ZalrafenUri[] { ru };
		}

		#endregion

		/// <summary>
		/// The int values are what _Progress stores and serializes, so renumbering changes the
		/// meaning of saved projects.
		/// </summary>
		public enum ProgressMode : int
		{
			FrameBased = 0,
			TimeBased = 1,
		}

		/// <summary>
		/// The int values are what _Refresh stores and serializes; Immediate edits the running
		/// queues and NextLoop waits for the current pass.
		/// </summary>
		public enum RefreshMode : int
		{
			Immediate = 0,
			NextLoop = 1,
		}
		
	}
}
