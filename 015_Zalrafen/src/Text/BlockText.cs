/*
 * Turns a text string into a laid-out text resource and reports what the layout produced. Font
 * resolution runs first, when the Input group is invalid: the font URI is followed through
 * project-font aliases to a GDI font and then to font metrics. Parameter validation then packs
 * those metrics and the layout properties into a TextPS. The resource manager hands that TextPS to
 * the nested generator, which shapes the text into a VResText. The component then publishes the
 * baseline, bounding box and the consumed and remaining text as read-only Resource-group values.
 * Serialization is versioned, and older streams get defaults for the fields added later.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Fonts;
using System.Runtime.Serialization;

namespace Zalrafen.Text
{
	[SortAttribute(30)]
	[VToolBoxItem("Block Text", "", "Icons.BlockText.png", "Zalrafen.Nodes.Design")]
	[ClassIcon("Icons.BlockText.png", "Zalrafen.Nodes.Design")]
	[Category("Text")]
	public class BlockText : VComponent, IDynamicIcon, IUriLoader, IRTL, IManagedCategories
	{	
		#region - Custom ResourceGenerator

		/// <summary>
		/// Value-type parameter set handed to the resource manager; TXRG casts the boxed value back
		/// to this struct, so every layout input that should change the generated text must be a
		/// field here.
		/// </summary>
		public struct TextPS{
			public string Text;
			public VResFontMetrics FontMetrics;
			public float CharSpacing;
			public float LineSpacing;
			public VStringAlignment LineAlignment;
			public VerticalTextAlignment TextAlignment;
			public bool Kerning;
			public WrapType TextWrapping;
			public float Width;
			public float Height;
			public BoundingBoxDefinition BBDefinition;
			public bool RightToLeft;
			public MonospaceType Monospace;
			public float MonospaceWidth;
			public char AlignCharacter;
			public TextPS(string Text, VResFontMetrics FontMetrics, float CharSpacing, float LineSpacing,
				VStringAlignment LineAlignment, VerticalTextAlignment TextAlignment, bool Kerning, WrapType TextWrap, 
				float Width, float Height, BoundingBoxDefinition BBDefinition, bool RightToLeft, MonospaceType Monospace,
				float MonospaceWidth, char AlignCharacter){
				this.Text = Text;
				this.FontMetrics = FontMetrics;
				this.CharSpacing = CharSpacing;
				this.LineSpacing = LineSpacing;
				this.LineAlignment = LineAlignment;
				this.TextAlignment = TextAlignment;
				this.Kerning = Kerning;
				this.TextWrapping = TextWrap;
				this.Width = Width;
				this.Height = Height;
				this.BBDefinition = BBDefinition;
				this.RightToLeft = RightToLeft;
				this.Monospace = Monospace;
				this.MonospaceWidth = MonospaceWidth;
				this.AlignCharacter = AlignCharacter;

			    // With right-to-left text, Near and Far swap, so a Near request lays lines against
			    // the far edge; any other alignment value is kept as given.
			    if(RightToLeft)
			    {
			        if(LineAlignment == VStringAlignment.Near)
			        {
			            this.LineAlignment = VStringAlignment.Far;
			        }
			        else if (LineAlignment == VStringAlignment.Far)
			        {
			            this.LineAlignment = VStringAlignment.Near;
			        }
			    }
			}

			public override string ToString()
			{
				// Long text is cut to 20 characters plus "...", so a 25-character text shows its
				// first 20; a null text formats as an empty quote pair.
				return string.Format("BlockText: '{0}'", Text != null && Text.Length > 20 ? Text.Substring(0, 20) + "..." : Text);
			}
		}

		/// <summary>
		/// Resource generator shared through SINGLETON; the private constructor keeps it to that
		/// one instance.
		/// </summary>
		private class TXRG : IResourceGenerator
		{
			public static readonly TXRG SINGLETON = new TXRG();
			/// <summary>
			/// Static formatter created in the private constructor, which runs once for SINGLETON,
			/// so every GenerateResource call shares this one formatter.
			/// </summary>
			private static VTextFormater textFormatter;

			private TXRG() { textFormatter = new VTextFormater(); }

			/// <summary>
			/// Builds the shaped text and, when the manager passes an existing VResText as reuse,
			/// updates that object in place instead of allocating a new one. If the metrics are
			/// missing or invalid, or shaping throws, newText stays null and a resource holding
			/// null text is still returned.
			/// </summary>
			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, 
				System.ValueType parameterSet, VDevice device)
			{
				VResText res = reuse as VResText;
				TextPS rps = ((TextPS)parameterSet);
				VText newText = null;

				try{
                    if (rps.FontMetrics != null && rps.FontMetrics.IsValid)
                    {
                        string t = rps.Text;
                        // A null Text is shaped as an empty string rather than being passed on as
                        // null.
                        if (t == null) t = "";
                        newText = textFormatter.GetVTextShaped(t, rps);
                    }
				}catch(Exception e){
					// The failure is logged and not rethrown, so validation continues with a
					// null-text resource.
					VLog.Error("VText", "BlockText failed to create VText!", e, VPopup.None);
				}

				if (res != null)
				{

					res.SetText(newText);
                    return res;

				}
				else
					return new VResText(manager, newText);
			}

			private string CreateDebugText(VFontMetrics metrics)
			{
				int maxLine = 50; // Number of Charachters per Line
				int count = 0;
				String expText = "";

				for(int i = 0; i < metrics.ABCFloats.Length; i++){
					char c = (char) i;

					if(metrics.GetCharWidthB(c) > 1){
						expText += c;

						count++;

						if(count > maxLine){
							expText += "\n";
							count = 0;
						}
					}

				}

			    return expText;
			}
		}

		#endregion
		

		#region - Member Variables

		/// <summary>
		/// Holds the generated VResText; it is passed back to the resource manager as the reuse
		/// candidate on the next validation.
		/// </summary>
		private VResourceProperty _TextSource;
		/// <summary>
		/// Set by the Input branch of ValidateComponent2 and read by its Parameter branch and by
		/// GetImage; null whenever the GDI font could not be resolved to a valid one.
		/// </summary>
		private VResFontMetrics resFontMetrics;

		/// <summary>
		/// Kept between validations only so it can be offered back to the resource manager for
		/// reuse.
		/// </summary>
		private VResGdiFont resGdiFont;

		protected VString _Text;
		private VUri _Font;
		protected VSingle _CharSpacing;
		protected VSingle _LineSpacing;
		protected VInt32 _LineAlignment;
		protected VInt32 _TextAlignment;
		protected VBoolean _Kerning;
		protected VBoolean _RightToLeft;
		protected VInt32 _TextWrapping;
		protected VSingle _Width;
		protected VSingle _Height;
		protected VInt32 _BoundingBox;

		protected VInt32 _Monospace;
		protected VSingle _MonospaceWidth;
		protected VString _AlignCharacter;

		/// <summary>
		/// This value and the fields below are Resource-group outputs written by
		/// ValidateComponent2, not user parameters.
		/// </summary>
		protected VSingle _FollowUpBaseLine;

		protected VSingle _BoundingBoxX;
		protected VSingle _BoundingBoxY;
		protected VSingle _BoundingBoxWidth;
		protected VSingle _BoundingBoxHeight;

		/// <summary>
		/// The split of Text into the part the laid-out block holds and the part left over, filled
		/// only when a Width or Height limit is set.
		/// </summary>
		private VString _Consumed;
		private VString _Remained;
		private VBoolean _RemainderExists;

		/// <summary>
		/// Project-font alias used as the initial font and by ResetFont.
		/// </summary>
		private static readonly ZalrafenUri DEFAULT_FONT = ZalrafenUri.MakeProjectFont("Default");

		#endregion

		protected override BGroup InputGroups
		{
			get { return BGroup.Parameter | BGroup.Input; }
		}

		#region - Constructor

		/// <summary>
		/// Defaults set here must match the DefaultValue attributes on the properties; for example,
		/// bounding box Static, monospace width 100 percent and align character ":".
		/// </summary>
		public BlockText (VSite site, string name) : base(site, name)
		{
			_Text = new VString(BGroup.Parameter, this, "Text");
			_TextSource = new VResourceProperty(BGroup.Resource, this, typeof(VResText));
			_Font = new VUri(BGroup.Parameter | BGroup.Input, this); _Font.Value = DEFAULT_FONT;
			_CharSpacing = new VSingle(BGroup.Parameter, this, 0.0f);
			_LineSpacing = new VSingle(BGroup.Parameter, this, 1.0f);
			_LineAlignment = new VInt32(BGroup.Parameter, this, (int) VStringAlignment.Near);
			_TextAlignment = new VInt32(BGroup.Parameter, this, (int) VerticalTextAlignment.Top);
			_Kerning = new VBoolean(BGroup.Parameter, this, true);
			_TextWrapping = new VInt32(BGroup.Parameter, this, (int)WrapType.Word);
			_Width = new VSingle(BGroup.Parameter, this, 0.0f);
			_Height = new VSingle(BGroup.Parameter, this, 0.0f);
			_FollowUpBaseLine = new VSingle(BGroup.Resource, this, 0.0f);
			_RightToLeft = new VBoolean(BGroup.Parameter, this, false);
			_BoundingBox = new VInt32(BGroup.Parameter, this, (int) BoundingBoxDefinition.Static);

			_Monospace = new VInt32(BGroup.Parameter, this, (int) MonospaceType.Default);
			_MonospaceWidth = new VSingle(BGroup.Parameter, this, 100.0f);
			_AlignCharacter = new VString(BGroup.Parameter, this, ":");

			_BoundingBoxX = new VSingle(BGroup.Resource, this, 0);
			_BoundingBoxY = new VSingle(BGroup.Resource, this, 0);
			_BoundingBoxWidth = new VSingle(BGroup.Resource, this, 0);
			_BoundingBoxHeight = new VSingle(BGroup.Resource, this, 0);

			_Consumed = new VString(BGroup.Resource, this, "");
			_Remained = new VString(BGroup.Resource, this, "");
			_RemainderExists = new VBoolean(BGroup.Resource, this, false);

			((VProperty)_Font).Favored = ((VProperty)_Text).Favored = true;
		}


		#endregion

		#region - Serialization

		/// <summary>
		/// The write order must stay identical to the read order in Deserialize. Fields are
		/// appended at the end together with a version bump, so older streams can still be read.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(6);
			serializer.Write(_Text);
			serializer.Write(_Font);
			serializer.Write(_TextSource);
			serializer.Write(_CharSpacing);
			serializer.Write(_LineSpacing);
			serializer.Write(_LineAlignment);
			serializer.Write(_TextAlignment);
			serializer.Write(_Kerning);
			serializer.Write(_TextWrapping);
			serializer.Write(_Width);
			serializer.Write(_Height);
			serializer.Write(_FollowUpBaseLine);
			serializer.Write(_RightToLeft);
			serializer.Write(_BoundingBox);
			serializer.Write(_BoundingBoxX);
			serializer.Write(_BoundingBoxY);
			serializer.Write(_BoundingBoxWidth);
			serializer.Write(_BoundingBoxHeight);
			serializer.Write(_Consumed);
			serializer.Write(_Remained);
			serializer.Write(_RemainderExists);
			serializer.Write(_Monospace);
			serializer.Write(_MonospaceWidth);
			serializer.Write(_AlignCharacter);
		}

		/// <summary>
		/// Reads fields in Serialize order. Each version check supplies defaults for fields that
		/// streams written with an older version lack.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			short version = deserializer.ReadVersion(6);
			_Text = (VString)deserializer.ReadObject();
			_Font = (VUri)deserializer.ReadObject();
			_TextSource = (VResourceProperty)deserializer.ReadObject();
			_CharSpacing = (VSingle)deserializer.ReadObject();
			_LineSpacing = (VSingle)deserializer.ReadObject();
			_LineAlignment = (VInt32)deserializer.ReadObject();
			_TextAlignment = (VInt32)deserializer.ReadObject();
			_Kerning = (VBoolean)deserializer.ReadObject();
			_TextWrapping = (VInt32)deserializer.ReadObject();
			_Width = (VSingle)deserializer.ReadObject();
			_Height = (VSingle)deserializer.ReadObject();
			_FollowUpBaseLine = (VSingle)deserializer.ReadObject();
			if(version >= 2)
				_RightToLeft = (VBoolean)deserializer.ReadObject();
			else _RightToLeft = new VBoolean(BGroup.Parameter, this, false);
			if (version >= 3)
				_BoundingBox = (VInt32)deserializer.ReadObject();
			else _BoundingBox = new VInt32(BGroup.Parameter, this, (int) BoundingBoxDefinition.Dynamic);
			if (version >= 4)
			{
				_BoundingBoxX = (VSingle)deserializer.ReadObject();
				_BoundingBoxY = (VSingle)deserializer.ReadObject();
				_BoundingBoxWidth = (VSingle)deserializer.ReadObject();
				_BoundingBoxHeight = (VSingle)deserializer.ReadObject();
			}
			else
			{
				_BoundingBoxX = new VSingle(BGroup.Resource, this, 0);
				_BoundingBoxY = new VSingle(BGroup.Resource, this, 0);
				_BoundingBoxWidth = new VSingle(BGroup.Resource, this, 0);
				_BoundingBoxHeight = new VSingle(BGroup.Resource, this, 0);
			}
			if (version >= 5)
			{
				_Consumed = (VString)deserializer.ReadObject();
				_Remained = (VString)deserializer.ReadObject();
				_RemainderExists = (VBoolean)deserializer.ReadObject();
			}
			else
			{
				_Consumed = new VString(BGroup.Resource, this, "");
				_Remained = new VString(BGroup.Resource, this, "");
				_RemainderExists = new VBoolean(BGroup.Resource, this, false);
			}
			if(version >= 6){
				_Monospace = (VInt32)deserializer.ReadObject();
				_MonospaceWidth = (VSingle)deserializer.ReadObject();
				_AlignCharacter = (VString)deserializer.ReadObject();
			}else{
				_Monospace = new VInt32(BGroup.Parameter, this, (int) MonospaceType.Default);
				_MonospaceWidth = new VSingle(BGroup.Parameter, this, 100.0f);
				_AlignCharacter = new VString(BGroup.Parameter, this, ":");
			}
		}

		#endregion

		#region - Property Access

		[Browsable(false), VBindable(VBindableSupport.ReadOnly)]
		public VResText TextSource {
			// Cast to VResText; the value comes from the last Parameter validation and is null
			// before the first one.
			get { return (VResText) _TextSource.Value; }
		}
            
		[Category("Text"), DefaultValue("Text"), TextEditor(VTextType.MultiLine, true)]
		[Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		public string Text
		{
			get { return _Text.Value; }
			set { _Text.SetValue(value); }
		}

		[VBindable, VCategory("Font"), Editor("Zalrafen.Designer.FontSelectorUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[DataPool(DataPool.ProjectFont)]
		public ZalrafenUri Font {
			get { return _Font.Value; }
			set { _Font.SetValue(value); }
		}
		/// <summary>
		/// Follows the System.ComponentModel ResetPropertyName convention, so property editors can
		/// restore Font to the project default alias.
		/// </summary>
		private void ResetFont()
		{
			_Font.SetValue(DEFAULT_FONT);
		}

		[Category("Layout"), SortAttribute(4), DefaultValue(0.0f), MinMax(float.MinValue, float.MaxValue, 0.01f)]
		public float CharSpacing {
			get { return _CharSpacing.Value; }
			set { _CharSpacing.SetValue(value); }
		}
		[Category("Layout"), SortAttribute(5), DefaultValue(1.0f), MinMax(float.MinValue, float.MaxValue, 0.01f)]
		public float LineSpacing {
			get { return _LineSpacing.Value; }
			set { _LineSpacing.SetValue(value); }
		}
		[Category("Layout"), SortAttribute(3), DefaultValue(VStringAlignment.Near)]
		public VStringAlignment LineAlignment {
			get { return (VStringAlignment) _LineAlignment.Value; }
			set { _LineAlignment.SetValue((int)value); }
		}
		[Category("Layout"), SortAttribute(2), DefaultValue(VerticalTextAlignment.Top)]
		public VerticalTextAlignment TextAlignment {
			get { return (VerticalTextAlignment) _TextAlignment.Value; }
			set { _TextAlignment.SetValue((int)value); }
		}
		[Category("Layout"), SortAttribute(0), DefaultValue(true)]
		public bool Kerning {
			get { return _Kerning.Value; }
			set { _Kerning.SetValue(value); }
		}

		/// <summary>
		/// Marked as needing a resource refresh because it changes how TextPS alignment is
		/// computed.
		/// </summary>
		[Category("Layout"), SortAttribute(0), DefaultValue(false), Visual(VisualFlag.RequiresResourceRefresh)]
        public bool RightToLeft
        {
            get { return _RightToLeft.Value; }
            set { _RightToLeft.SetValue(value); }
        }

        [Category("Layout"), SortAttribute(1), DefaultValue(WrapType.Word)]
		public WrapType TextWrapping {
			get { return (WrapType) _TextWrapping.Value; }
			set { _TextWrapping.SetValue((int)value); }
		}
		[Category("Layout"), SortAttribute(7), DefaultValue(0.0f), MinMax(0f, float.MaxValue, 0.1f)]
		public float Width {
			get { return _Width.Value; }
			set { _Width.SetValue(value); }
		}
		[Category("Layout"), SortAttribute(8), DefaultValue(0.0f), MinMax(0f, float.MaxValue, 0.1f)]
		public float Height {
			get { return _Height.Value; }
			set { _Height.SetValue(value); }
		}
		[Category("Layout"), SortAttribute(6), DefaultValue(BoundingBoxDefinition.Static)]
		public BoundingBoxDefinition BoundingBox
		{
			get { return (BoundingBoxDefinition)_BoundingBox.Value; }
			set { _BoundingBox.SetValue((int)value); }
		}

		[Category("Extended Layout"), SortAttribute(1), DefaultValue(MonospaceType.Default)]
		public MonospaceType Monospace
		{
			get { return (MonospaceType) _Monospace.Value; }
			set { _Monospace.SetValue((int)value); }
		}

		/// <summary>
		/// Expressed as a percentage, so the default of 100 is passed unscaled into TextPS.
		/// </summary>
		[Category("Extended Layout"), SortAttribute(2), MinMax(0.0f, float.MaxValue), Percentage, DefaultValue(100.0f)]
		public float MonospaceWidth
		{
			get { return _MonospaceWidth.Value; }
			set { _MonospaceWidth.SetValue(value); }
		}

		/// <summary>
		/// Only the first character reaches layout; an empty or null value becomes '\0' in
		/// ValidateComponent2.
		/// </summary>
		[Category("Extended Layout"), DefaultValue(":")]
		public string AlignCharacter
		{
			get { return _AlignCharacter.Value; }
			set { _AlignCharacter.SetValue(value); }
		}


		[VBindable(VBindableSupport.ReadOnly)] 
		public float FollowUpBaseLine
		{ 
			get{ return _FollowUpBaseLine.Value; } 
		}

		[Category("BoundingBox"), SortAttribute(1), VBindable(VBindableSupport.ReadOnly)]
		public float BoundingBoxX
		{
			get { return _BoundingBoxX.Value; }
		}
		[Category("BoundingBox"), SortAttribute(2), VBindable(VBindableSupport.ReadOnly)]
		public float BoundingBoxY
		{
			get { return _BoundingBoxY.Value; }
		}
		[Category("BoundingBox"), SortAttribute(3), VBindable(VBindableSupport.ReadOnly)]
		public float BoundingBoxWidth
		{
			get { return _BoundingBoxWidth.Value; }
		}
		[Category("BoundingBox"), SortAttribute(4), VBindable(VBindableSupport.ReadOnly)]
		public float BoundingBoxHeight
		{
			get { return _BoundingBoxHeight.Value; }
		}


        [Category("TextUsage"), SortAttribute(1), VBindable(VBindableSupport.ReadOnly)]
		public string Consumed
		{
			get { return _Consumed.Value; }
		}
        [Category("TextUsage"), SortAttribute(2), VBindable(VBindableSupport.ReadOnly)]
		public string Remained
		{
			get { return _Remained.Value; }
		}
        [Category("TextUsage"), SortAttribute(3), VBindable(VBindableSupport.ReadOnly)]
		public bool RemainderExists
		{
			get { return _RemainderExists.Value; }
		}
		#endregion

		/// <summary>
		/// The Input branch must run before the Parameter branch because it sets resFontMetrics,
		/// which TextPS carries. The Input branch marks Output as changed, and the Parameter branch
		/// marks Resource as changed; the caller receives the widened group mask.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
            if ((groups & BGroup.Input) != 0)
            {
                ZalrafenUri uri = this.Font;
                // Follows project-font aliases until the URI is no longer a project font or a
                // lookup returns null; for example, an alias A that maps to B, which maps to a
                // system font, ends at that system font.
                for (; uri != null && uri.IsProjectFont; uri = renderer.ProjectFile.Config.Fonts.GetFont(uri.ProjectFontName))
                /* nothing */;

                VResGdiFontPS fontPS = new VResGdiFontPS(uri);
                // The previous resGdiFont is offered for reuse; the returned resource is used even
                // when it is invalid.
                resGdiFont = (VResGdiFont)renderer.ResourceManager.GetResource(this, resGdiFont, VResGdiFontRG.SINGLETON, fontPS);

                if (resGdiFont.IsValid)
                {
                    FontMetricsPS metricPS = new FontMetricsPS(
                        resGdiFont.FontFamily, resGdiFont.FontStyle, renderer.ProjectFile.Config.Culture.CharacterSets);
                    resFontMetrics = (VResFontMetrics)renderer.ResourceManager.GetResource(
                        this, resFontMetrics, FMRG.SINGLETON, metricPS);
                }
                else
                {
                    // Clearing the metrics makes TXRG produce null text, which drives the
                    // invalid-resource branch below.
                    resFontMetrics = null;
                }


                groups |= BGroup.Output;
            }
			if((groups & BGroup.Parameter) != 0)
			{
                // Takes the first character of AlignCharacter; for example, "=>" yields '=', and
                // an empty or null value yields '\0'.
                char c = '\0';
                if (_AlignCharacter.Value != null && _AlignCharacter.Value.Length > 0)
                {
                    c = _AlignCharacter.Value.Substring(0, 1).ToCharArray()[0];
                }

                TextPS ps = new TextPS(_Text.Value, resFontMetrics, _CharSpacing.Value,
					_LineSpacing.Value, (VStringAlignment)_LineAlignment.Value,
					(VerticalTextAlignment)_TextAlignment.Value, _Kerning.Value, (WrapType)_TextWrapping.Value,
					_Width.Value, _Height.Value, (BoundingBoxDefinition)_BoundingBox.Value, _RightToLeft.Value,
					(MonospaceType)_Monospace.Value, _MonospaceWidth.Value, c);

				// The previous resource is offered for reuse so TXRG can update it in place.
				VResText res = (VResText)renderer.ResourceManager.GetResource(this, _TextSource.Value as VResText, TXRG.SINGLETON, ps);
				_TextSource.Value = res;

				if(res.IsValid){
					VText vText = ((VResText) _TextSource.Value).Text;

					_FollowUpBaseLine.Value = vText.FollowUpBaseLine;

					// Text-space coordinates are scaled by VFONT_CHAR_SIZE_REF. X comes from the
					// lower-left corner and Y from the upper-right corner; for example, a
					// LowLeftFront.X of 0.1 and an UpRightRear.X of 0.6 give a width of 0.5 times
					// the reference size.
					_BoundingBoxX.Value = vText.LowLeftFront.X * VFont.VFONT_CHAR_SIZE_REF;
					_BoundingBoxY.Value = vText.UpRightRear.Y * VFont.VFONT_CHAR_SIZE_REF;
					_BoundingBoxWidth.Value = (vText.UpRightRear.X - vText.LowLeftFront.X) * VFont.VFONT_CHAR_SIZE_REF;
					_BoundingBoxHeight.Value = (vText.UpRightRear.Y - vText.LowLeftFront.Y) * VFont.VFONT_CHAR_SIZE_REF;

					string text = _Text.Value;
					// Without a Width or Height limit all text fits, so Consumed and Remained are
					// both reported empty and RemainderExists is false.
					if((_Height.Value > 0 || _Width.Value > 0) && (text != null && text.Length > 0))
					{
						char[] t = text.ToCharArray();
						int u = 0;
						int i = 0;
						// Simple layout: the loop walks the source until it has passed VCharCount
						// characters above space, skipping whitespace and control characters. For
						// "ab cd" with a count of 3, it stops after 'c' with i = 4, so Consumed is
						// "ab c".
						if (!vText.IsComplex)
						{
							int charCount = vText.VCharCount;					
							while (u < charCount)
							{
								if (t[i++] > ' ')
									u++;
							}
						}
						else
						{
							// Complex layout: the loop counts word ends, meaning a whitespace
							// character after a non-whitespace one, until WordCount is reached.
							// For "ab cd ef" with 2 words, i ends at 6, so Consumed is "ab cd "
							// and the remainder is "ef". A final word with no trailing whitespace
							// is never counted, and the loop then stops at the end of the text.
							int words = vText.WordCount;
							char old = t[0];
							int len = t.Length;
							while (u < words && i < len)
							{
								if (t[i] <= ' ' && old > ' ')
									u++;
								old = t[i];
								i++;
							}
						}
						_Consumed.Value = text.Substring(0, i);
						text = text.Substring(i, text.Length - i);
						// Strips leading spaces, carriage returns and line feeds so the remainder
						// starts at its next visible content; tabs are kept, and a remainder made
						// only of those trimmed characters counts as no remainder.
						text = text.TrimStart(' ', '\r', '\n');
						_Remained.Value = text;
						_RemainderExists.Value = text.Length > 0;
					}
					else
					{
						_Consumed.Value = "";
						_Remained.Value = "";
						_RemainderExists.Value = false;
					}
				}
				else{
					// With no valid text resource, all geometry is zeroed and the whole Text
					// counts as remaining.
					_FollowUpBaseLine.Value = 0.0000f;

					_BoundingBoxX.Value = 0;
					_BoundingBoxY.Value = 0;
					_BoundingBoxWidth.Value = 0;
					_BoundingBoxHeight.Value = 0;

					_Consumed.Value = "";
					string text = _Text.Value;

					_Remained.Value = text;
					_RemainderExists.Value = text != null && text.Length > 0;
				}



				// Marks the Resource group changed so the published outputs are refreshed
				// downstream.
				groups |= BGroup.Resource;

				
			}
			return groups;
		}
		
		
		/// <summary>
		/// Shows the font's own icon when valid metrics provide one; otherwise it falls back to the
		/// class icon.
		/// </summary>
		public Image GetImage(IClassIconProvider classIconProvider, Zalrafen.Kernel.Gfx.VRenderer renderer)
		{
			if(resFontMetrics != null && resFontMetrics.IsValid)
			{
				Bitmap icon = resFontMetrics.Icon;
				if(icon != null) return icon;
			}
			return classIconProvider.GetClassIcon(GetType());
		}

        #region IUriLoader Members

        /// <summary>
        /// Resolves project-font aliases the same way ValidateComponent2 does. It returns null when
        /// the font URI is not serialized or does not resolve. A system font yields a one-element
        /// array whose entry is null, and any other font yields the resolved URI.
        /// </summary>
        ZalrafenUri[] IUriLoader.GetURIs(UriManager uriManager)
        {
            if (_Font == null || !_Font.ShouldSerializeUri()) return null;

            ZalrafenUri uri = _Font.Value;
            for (; uri != null && uri.IsProjectFont; uri = uriManager.ProjectFile.Config.Fonts.GetFont(uri.ProjectFontName)) /* nothing */;
            if (uri == null) return null;
            return uri.IsSystemFont ? new ZalrafenUri[1] : new ZalrafenUri[] { uri };
        }

        #endregion    

        #region - IRTL Members

        bool IRTL.RTL
        {
            // Exposes the RightToLeft property through the IRTL interface.
            get { return this.RightToLeft; }
        }

		#endregion
		
		
		#region IManagedCategories Members

		public bool CanSort { get { return true; } }

        /// <summary>
        /// The Extended Layout category starts collapsed in the property view.
        /// </summary>
        public string[] GetDefaultCollapsed()
        {
            return new string[] { "Extended Layout" }; 
        }

        public string[] GetSortedCats()
        {
            // Property categories appear in this order, with Font first and Text last.
            return new string[] { "Font", "Layout", "Extended Layout", "Text" }; 
        }

		#endregion
	}
}
