/*
 * Renders a text node whose input is a small XML markup. In that markup, user-added style inputs
 * (named colors, fonts, scales and vertical offsets) act as tags that restyle the text they
 * enclose. ValidateComponent2 drives everything: group C creates or resets the nested
 * VComplexTextManager, and group B feeds it the markup and the current values of all style inputs.
 * The manager's change flags decide whether font metrics must be fetched; groups A or D or any
 * flag then rebuild a TextAdvPS that TXRG turns into a shaped VResText. Layout results flow back
 * into read-only bounding box, baseline and consumed/remained outputs, while EnrichedItem adds and
 * removes the style inputs through ICustomModel.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Collections;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using static Zalrafen.Kernel.Tools.PerfMon;
using Zalrafen.License;

using System.Drawing;
using Zalrafen.Kernel.IO;
using System.Collections.Generic;
using System.Text;

namespace Zalrafen.Fonts
{
	using MetaData = Kernel.MetaData.Nodes;
	using Validation = Zalrafen.Remoting4.SceneModel.Validation;

	[MetaDataAttribute]
	public partial class BlockTextEnriched : VTextProvider, IUriLoader, IManagedCategories, ICustomModel3, ICustomModel, IEditableText
	{
		/// <summary>
		/// Holds the serialisation tags of the dynamic style inputs between Deserialize, which
		/// fills it, and OnDeserialization, which turns them into descriptors and empties it.
		/// </summary>
		ArrayList _deser;

		/// <summary>
		/// Output resource with the shaped text; ValidateComponent2 replaces it with whatever TXRG
		/// returns and adds group b when the reference itself changes.
		/// </summary>
		VResourceProperty _TextSource;
		protected VString _EnrichedText;
		VValueType _DefaultFont;
		VColor _DefaultTextColor;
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
		protected VBoolean _HandleEmojis;
		protected VSingle _EmojisSize;
		protected VSingle _EmojisYOffset;
		protected VSingle _EmojisSideBearing;
		protected VSingle _FollowUpBaseLine;
		/// <summary>
		/// The bounding box, baseline and text usage fields are outputs in groups a|b; their public
		/// properties have getters only, and ValidateComponent2 is what writes them.
		/// </summary>
		protected VSingle _BoundingBoxX;
		protected VSingle _BoundingBoxY;
		protected VSingle _BoundingBoxWidth;
		protected VSingle _BoundingBoxHeight;
		/// <summary>
		/// Consumed and Remained hold markup, not plain text: SplitXML closes and reopens the tags
		/// open at the cut, so each half parses on its own.
		/// </summary>
		VString _Consumed;
		VString _Remained;
		VBoolean _RemainderExists;

		/// <summary>
		/// The lowercase groups a and b used by the output fields are not part of this set;
		/// ValidateComponent2 only adds them to the groups it returns.
		/// </summary>
		protected override BGroup InputGroups
		{
			get { return BGroup.A | BGroup.B | BGroup.C | BGroup.D; }
		}

		#region Custom Property

		/// <summary>
		/// Each value doubles as the byte Tag stored on a dynamic property descriptor and, times
		/// 100, as its sort key, so Font sorts at 100 and YOffset at 400; saved tags are read back
		/// through these numbers.
		/// </summary>
		public enum EnrichAttributes : int
		{
			Font = 1,
			TextColor = 2,
			Scaling = 3,
			YOffset = 4,
		}
 
		/// <summary>
		/// Change flags returned by VComplexTextManager.EndUpdate; ValidateComponent2 rebuilds font
		/// metrics only when Font is set and relayouts when any flag is set.
		/// </summary>
		[Flags]
		enum VComplexTextFlags
		{
			None = 0,
			SourceXML = 0x1,

			TextColor = 0x10,
			Font = 0x20,
			Scaling = 0x40,
			XOffset = 0x80,
			YOffset = 0x100
		}

		/// <summary>
		/// Static, so the missing-emoji-set popup appears once per process rather than once per
		/// node; Deserialize clears it so a freshly loaded node can warn again.
		/// </summary>
		static bool EmojiWarningShown = false;

		#endregion

		#region Constructor

		/// <summary>
		/// Creates every property with its default: layout and emoji sizing inputs in group A,
		/// markup, default font and color in B, emoji handling in D, outputs in a|b. The default
		/// markup uses a custom RED tag, so a TextColor style input named RED with the value red is
		/// added last through the static EnrichedItem.Add, which does no name checks.
		/// </summary>
		public BlockTextEnriched(VSite site, string name) : base(site, name)
		{
			_EnrichedText = new VString(BGroup.B, this, "<RED>Enriched</RED> Text\r\n<style color=\"Gray\" scale=\"0.73\" yoff=\"0.2\">Custom styled text</style>\r\n<color value=\"Lime\">Color <scale value=\"0.73\">Scale<yoff value=\"0.3\">YOff</yoff></scale></color>");
			_DefaultFont = new VValueType(BGroup.B, this, Zalrafen.Fonts.VTextProvider.DEFAULT_TYPEFACE);
			_DefaultTextColor = new VColor(BGroup.B, this, System.Drawing.Color.White);
			_DefaultTextColor.Favored = true;
			_CharSpacing = new VSingle(BGroup.A, this, 0.0f);
			_LineSpacing = new VSingle(BGroup.A, this, 1.0f);
			_LineAlignment = new VInt32(BGroup.A, this, 0);
			_TextAlignment = new VInt32(BGroup.A, this, 2);
			_Kerning = new VBoolean(BGroup.A, this, true);
			_TextWrapping = new VInt32(BGroup.A, this, 1);
			_Width = new VSingle(BGroup.A, this, 0.0f);
			_Height = new VSingle(BGroup.A, this, 0.0f);
			_RightToLeft = new VBoolean(BGroup.A, this, false);
			_BoundingBox = new VInt32(BGroup.A, this, 2);
			_Monospace = new VInt32(BGroup.A, this, 0);
			_MonospaceWidth = new VSingle(BGroup.A, this, 100.0f);
			_AlignCharacter = new VString(BGroup.A, this, ":");
			// Kept in group D so toggling it runs the emoji font lookup at the top of
			// ValidateComponent2 as well as a relayout.
			_HandleEmojis = new VBoolean(BGroup.D, this, false);
			_EmojisSize = new VSingle(BGroup.A, this, 100.0f);
			_EmojisYOffset = new VSingle(BGroup.A, this, 0.0f);
			_EmojisSideBearing = new VSingle(BGroup.A, this, 0.0f);
			_TextSource = new VResourceProperty(BGroup.a | BGroup.b, this, typeof(VResText));
			_BoundingBoxX = new VSingle(BGroup.a | BGroup.b, this, 0.0f);
			_BoundingBoxY = new VSingle(BGroup.a | BGroup.b, this, 0.0f);
			_BoundingBoxWidth = new VSingle(BGroup.a | BGroup.b, this, 0.0f);
			_BoundingBoxHeight = new VSingle(BGroup.a | BGroup.b, this, 0.0f);
			_FollowUpBaseLine = new VSingle(BGroup.a | BGroup.b, this, 0.0f);
			_Consumed = new VString(BGroup.a | BGroup.b, this, "");
			_Remained = new VString(BGroup.a | BGroup.b, this, "");
			_RemainderExists = new VBoolean(BGroup.a | BGroup.b, this, false);

			_DefaultFont.Favored = true;
			_EnrichedText.Favored = true;

			IMember newInput;
			var vdpd = EnrichedItem.Add(EnrichAttributes.TextColor, this, "RED", "Enriched", out newInput);
			vdpd.SetValue(this, System.Drawing.Color.Red);
		}
		#endregion

		#region Serializing

		/// <summary>
		/// Writes version 3 in a fixed order that Deserialize mirrors field by field: the static
		/// properties, then each dynamic style input as a true flag followed by its
		/// SerialisationTag, a false terminator, and last the emoji block added in version 3.
		/// Appending more fields needs a higher version and a matching branch in Deserialize,
		/// because older streams end after the emoji block.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(3);

			serializer.Write(_EnrichedText);
			serializer.Write(_DefaultTextColor);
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
			serializer.Write(_DefaultFont);

			// Only VDynamicPropertyDescriptor entries are the user-added style inputs; the true
			// written before each tag lets Deserialize read them without knowing their count.
			foreach (PropertyDescriptor pd in this.Properties)
			{
				var vdpd = pd as VDynamicPropertyDescriptor;
				if (vdpd != null)
				{
					serializer.Write(true);
					serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(vdpd));
				}
			}
			serializer.Write(false);

			//VERSION 3 Adding Emo stuff!
			serializer.Write(_HandleEmojis);
			serializer.Write(_EmojisSize);
			serializer.Write(_EmojisYOffset);
			serializer.Write(_EmojisSideBearing);

		}

		/// <summary>
		/// Reads fields in exactly the order Serialize wrote them. Style input tags are only
		/// collected here; the descriptors are built later in OnDeserialization.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			byte version = deserializer.ReadVersion(3);

			_EnrichedText = (VString)deserializer.ReadObject();
			_DefaultTextColor = (VColor)deserializer.ReadObject();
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
			_RightToLeft = (VBoolean)deserializer.ReadObject();
			_BoundingBox = (VInt32)deserializer.ReadObject();
			_BoundingBoxX = (VSingle)deserializer.ReadObject();
			_BoundingBoxY = (VSingle)deserializer.ReadObject();
			_BoundingBoxWidth = (VSingle)deserializer.ReadObject();
			_BoundingBoxHeight = (VSingle)deserializer.ReadObject();
			_Consumed = (VString)deserializer.ReadObject();
			_Remained = (VString)deserializer.ReadObject();
			_RemainderExists = (VBoolean)deserializer.ReadObject();
			_Monospace = (VInt32)deserializer.ReadObject();
			_MonospaceWidth = (VSingle)deserializer.ReadObject();
			_AlignCharacter = (VString)deserializer.ReadObject();
			_DefaultFont = (VValueType)deserializer.ReadObject();

			// Reads flag and tag pairs until the false terminator; a node without style inputs has
			// just that single false.
			_deser = new ArrayList();
			bool doIt = false; ;
			do
			{
				doIt = deserializer.ReadBoolean();
				if (doIt)
				{
					_deser.Add(deserializer.ReadObject());
				}
			}
			while (doIt);


			// The font cache starts empty, so the first validation reporting a Font change fetches
			// every font entry anew.
			fontEntries = new Dictionary<VTypeface2, FontEntry>();
			// Version 3 added the emoji block; older streams get the same defaults as the
			// constructor.
			if (version >= 3)
			{
				_HandleEmojis = (VBoolean)deserializer.ReadObject();
				_EmojisSize = (VSingle)deserializer.ReadObject();
				_EmojisYOffset = (VSingle)deserializer.ReadObject();
				_EmojisSideBearing = (VSingle)deserializer.ReadObject();
			}
			else
			{
				_HandleEmojis = new VBoolean(BGroup.D, this, false);
				_EmojisSize = new VSingle(BGroup.A, this, 100.0f);
				_EmojisYOffset = new VSingle(BGroup.A, this, 0.0f);
				_EmojisSideBearing = new VSingle(BGroup.A, this, 0.0f);
			}
			EmojiWarningShown = false;
		}

		#endregion
		
		#region OnDeserialization

		/// <summary>
		/// Turns each collected tag back into a descriptor and attaches the same editor, alpha and
		/// sort attributes that EnrichedItem.Add attaches for that attribute kind, then registers
		/// it on the node.
		/// </summary>
		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);

			foreach (var val in _deser)
			{
				VDynamicPropertyDescriptor.SerialisationTag tag = (VDynamicPropertyDescriptor.SerialisationTag)val;
				VDynamicPropertyDescriptor vdpd = tag.Create();
				// Tag holds the EnrichAttributes value written by EnrichedItem.Add; a value
				// outside 1 to 4 gets no extra attributes but the descriptor is still added.
				switch ((EnrichAttributes)vdpd.Tag)
				{
					case EnrichAttributes.Font:
						vdpd.AddAttribute(new EditorAttribute("Zalrafen.Designer.FontPresetTypeUITypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor)));
						vdpd.AddAttribute(new VFontPresetTypeAttribute(VFontPresetType.Typeface));
						vdpd.AddAttribute(new SortAttribute(vdpd.Tag * 100, 0));
						break;
					case EnrichAttributes.TextColor:
						vdpd.AddAttribute(WithAlphaAttribute.Yes);
						vdpd.AddAttribute(new SortAttribute(vdpd.Tag * 100, 0));
						break;
					case EnrichAttributes.Scaling:
						vdpd.AddAttribute(new SortAttribute(vdpd.Tag * 100, 0));
						break;
					case EnrichAttributes.YOffset:
						vdpd.AddAttribute(new SortAttribute(vdpd.Tag * 100, 0));
						break;
				}

				// A loaded name that matches a built-in tag (style, font, color, scale, yoff) is
				// kept with a warning, whereas EnrichedItem.Add refuses such names when the user
				// creates an input.
				if (VComplexTextManager.ReservedTagNames.Contains(vdpd.Name))
				{
					var msg = SR.E20867 + vdpd.Name;
					VLog.Warning(this, msg, VPopup.Never);
				}

				this.Properties.Add(vdpd);
			}
			// With the list emptied, a repeated call adds no descriptor twice.
			_deser.Clear();
		}

		#endregion

		#region Public properties

		[VCategory("Text")]
		[VBindable(VBindableSupport.Source)]
		public VResText TextSource
		{
			get
			{
				return (VResText)_TextSource.Value;
			}
		}


		[VCategory("Enriched")]
		[DefaultValue("")]
		[TextEditor(VTextType.PlainMultiLine, true)]
		[Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		[Sort(-200)]
		public string EnrichedText { get { return _EnrichedText.Value; } set { _EnrichedText.SetValue(value); } }
		/// <summary>
		/// Returns the markup property, tags included, as the text input the base class asks for.
		/// </summary>
		internal override VString GetTextInputProperty()
		{
			return _EnrichedText;
		}

		/// <summary>
		/// A null stored value reads back as default(VFontPropertiesRef) instead of failing the
		/// cast.
		/// </summary>
		[VCategory("Enriched")]
		[Editor("Zalrafen.Designer.FontPresetTypeUITypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		[VFontPresetType(VFontPresetType.Typeface)]
		[VBindable]
		[Sort(-100)]
		public VFontPropertiesRef DefaultFont { get { var z = _DefaultFont.Value; return (z == null) ? default(VFontPropertiesRef) : (VFontPropertiesRef)z; } set { _DefaultFont.SetValue(value); } }

		/// <summary>
		/// Found by name through the component model's Reset convention, so the designer's reset
		/// restores the base typeface constant that the constructor also uses.
		/// </summary>
		void ResetDefaultFont()
		{
			_DefaultFont.SetValue(Zalrafen.Fonts.VTextProvider.DEFAULT_TYPEFACE);
		}

		/// <summary>
		/// ReadOnly when a binding drives the value, Yes when it can be edited, No when the field
		/// does not exist; every other Has member below follows the same rule for its own field.
		/// </summary>
		HasProperty IEditableText.HasFont
		{
			get
			{
				if (_DefaultFont == null) return HasProperty.No;
				return _DefaultFont.Binding == null ? HasProperty.Yes : HasProperty.ReadOnly;
			}
		}
		/// <summary>
		/// Alias for DefaultFont, so generic text editing reaches the default font.
		/// </summary>
		public VFontPropertiesRef Font
		{
			get { return this.DefaultFont; }
			set { this.DefaultFont = value; }
		}

		[VCategory("Enriched")]
		[DefaultValue(typeof(System.Drawing.Color), "DarkGray")]
		[Visual(VisualFlag.RepaintAll)]
		[WithAlpha(true)]
		[VBindable]
		[Sort(-99)]
		public System.Drawing.Color DefaultTextColor { get { return _DefaultTextColor.Value; } set { _DefaultTextColor.SetValue(value); } }

		[VCategory("Layout")]
		[DefaultValue(0.0f)]
		[MinMaxAttribute(float.MinValue, float.MaxValue, .01f)]
		[Sort(4)]
		public float CharSpacing { get { return _CharSpacing.Value; } set { _CharSpacing.SetValue(value); } }
		HasProperty IEditableText.HasCharSpacing
		{
			get
			{
				if (_CharSpacing == null) return HasProperty.No;
				return _CharSpacing.Binding == null ? HasProperty.Yes : HasProperty.ReadOnly;
			}
		}

		/// <summary>
		/// The editor keeps this at 0 or above, and ValidateComponent2 still clamps a negative
		/// value to 0 before layout.
		/// </summary>
		[VCategory("Layout")]
		[DefaultValue(1.0f)]
		[MinMaxAttribute(0, float.MaxValue, .01f)]
		[Sort(5)]
		public float LineSpacing { get { return _LineSpacing.Value; } set { _LineSpacing.SetValue(value); } }
		HasProperty IEditableText.HasLineSpacing
		{
			get
			{
				if (_LineSpacing == null) return HasProperty.No;
				return _LineSpacing.Binding == null ? HasProperty.Yes : HasProperty.ReadOnly;
			}
		}

		[VCategory("Layout")]
		[DefaultValue(VStringAlignment.Near)]
		[Sort(3)]
		public VStringAlignment LineAlignment { get { return (VStringAlignment)_LineAlignment.Value; } set { _LineAlignment.SetValue((Int32)(value)); } }
		HasProperty IEditableText.HasLineAlignment
		{
			get
			{
				if (_LineAlignment == null) return HasProperty.No;
				return _LineAlignment.Binding == null ? HasProperty.Yes : HasProperty.ReadOnly;
			}
		}

		[VCategory("Layout")]
		[DefaultValue(VerticalTextAlignment.Top)]
		[Sort(2)]
		public VerticalTextAlignment TextAlignment { get { return (VerticalTextAlignment)_TextAlignment.Value; } set { _TextAlignment.SetValue((Int32)(value)); } }
		HasProperty IEditableText.HasTextAlignment
		{
			get
			{
				if (_TextAlignment == null) return HasProperty.No;
				return _TextAlignment.Binding == null ? HasProperty.Yes : HasProperty.ReadOnly;
			}
		}

		[VCategory("Layout")]
		[DefaultValue(true)]
		[Sort(0)]
		public bool Kerning { get { return _Kerning.Value; } set { _Kerning.SetValue(value); } }
		HasProperty IEditableText.HasKerning
		{
			get
			{
				if (_Kerning == null) return HasProperty.No;
				return _Kerning.Binding == null ? HasProperty.Yes : HasProperty.ReadOnly;
			}
		}

		[VCategory("Layout")]
		[DefaultValue(false)]
		[Sort(0)]
		[Visual(VisualFlag.Refresh)]
		public bool RightToLeft { get { return _RightToLeft.Value; } set { _RightToLeft.SetValue(value); } }
		HasProperty IEditableText.HasRightToLeft
		{
			get
			{
				if (_RightToLeft == null) return HasProperty.No;
				return _RightToLeft.Binding == null ? HasProperty.Yes : HasProperty.ReadOnly;
			}
		}

		[VCategory("Layout")]
		[DefaultValue(WrapType.Word)]
		[Sort(1)]
		public WrapType TextWrapping { get { return (WrapType)_TextWrapping.Value; } set { _TextWrapping.SetValue((Int32)(value)); } }
		HasProperty IEditableText.HasTextWrapping
		{
			get
			{
				if (_TextWrapping == null) return HasProperty.No;
				return _TextWrapping.Binding == null ? HasProperty.Yes : HasProperty.ReadOnly;
			}
		}

		/// <summary>
		/// A value of 0 leaves the usage outputs empty: only a positive Width or Height makes
		/// ValidateComponent2 compute Consumed and Remained.
		/// </summary>
		[VCategory("Layout")]
		[DefaultValue(0.0f)]
		[MinMaxAttribute(0, float.MaxValue, 0.1f)]
		[Sort(7)]
		public float Width { get { return _Width.Value; } set { _Width.SetValue(value); } }
		HasProperty IEditableText.HasWidth
		{
			get
			{
				if (_Width == null) return HasProperty.No;
				return _Width.Binding == null ? HasProperty.Yes : HasProperty.ReadOnly;
			}
		}
		string IEditableText.WidthCustomLabel
		{
			get { return null; }
		}

		[VCategory("Layout")]
		[DefaultValue(0.0f)]
		[MinMaxAttribute(0, float.MaxValue, 0.1f)]
		[Sort(8)]
		public float Height { get { return _Height.Value; } set { _Height.SetValue(value); } }
		HasProperty IEditableText.HasHeight
		{
			get
			{
				if (_Height == null) return HasProperty.No;
				return _Height.Binding == null ? HasProperty.Yes : HasProperty.ReadOnly;
			}
		}
 
		[VCategory("Layout")]
		[DefaultValue(BoundingBoxDefinition.Static)]
		[Sort(6)]
		public BoundingBoxDefinition BoundingBox { get { return (BoundingBoxDefinition)_BoundingBox.Value; } set { _BoundingBox.SetValue((Int32)(value)); } }

		[VCategory("Extended Layout")]
		[DefaultValue(MonospaceType.Default)]
		[Sort(1)]
		public MonospaceType Monospace { get { return (MonospaceType)_Monospace.Value; } set { _Monospace.SetValue((Int32)(value)); } }

		/// <summary>
		/// Passed to the layout as the stored percentage, unlike the emoji size and side bearing,
		/// which are divided by 100 first.
		/// </summary>
		[VCategory("Extended Layout")]
		[Percentage]
		[DefaultValue(100.0f)]
		[MinMaxAttribute(0.0f, float.MaxValue)]
		[Sort(2)]
		public float MonospaceWidth { get { return _MonospaceWidth.Value; } set { _MonospaceWidth.SetValue(value); } }

		/// <summary>
		/// Only the first character is used; a null or empty string becomes char.MinValue in
		/// ValidateComponent2, e.g. ":-" yields ':'.
		/// </summary>
		[VCategory("Extended Layout")]
		[DefaultValue(":")]
		public string AlignCharacter { get { return _AlignCharacter.Value; } set { _AlignCharacter.SetValue(value); } }

#region Emojis

		[VCategory("Emojis")]
		[DefaultValue(false)]
		[Sort(1)]
		public bool HandleEmojis { get { return _HandleEmojis.Value; } set { _HandleEmojis.SetValue(value); } }
		
		/// <summary>
		/// Percent; ValidateComponent2 passes EmojisSize / 100, so the default 100 reaches the
		/// layout as 1.0.
		/// </summary>
		[VCategory("Emojis")]
		[Percentage]
		[DefaultValue(100.0f)]
		[MinMaxAttribute(0.0f, float.MaxValue)]
		[Sort(2)]
		public float EmojisSize { get { return _EmojisSize.Value; } set { _EmojisSize.SetValue(value); } }

		[VCategory("Emojis")]
		[DefaultValue(0.0f)]
		[Sort(3)]
		public float EmojisYOffset { get { return _EmojisYOffset.Value; } set { _EmojisYOffset.SetValue(value); } }

		/// <summary>
		/// Also divided by 100 before layout, while EmojisYOffset is passed unchanged.
		/// </summary>
		[VCategory("Emojis")]
		[DefaultValue(0.0f)]
		[Percentage]
		[Sort(4)]
		public float EmojisSideBearing { get { return _EmojisSideBearing.Value; } set { _EmojisSideBearing.SetValue(value); } }
#endregion

		/// <summary>
		/// Taken from the last valid VText and scaled by VFont.VFONT_CHAR_SIZE_REF like the
		/// bounding box values; all of them are 0 while the text resource is invalid.
		/// </summary>
		[VCategory("BoundingBox")]
		[VBindable(VBindableSupport.Source)]
		[Sort(5)]
		public float FollowUpBaseLine { get { return _FollowUpBaseLine.Value; } }

		[VCategory("BoundingBox")]
		[VBindable(VBindableSupport.Source)]
		[Sort(1)]
		public float BoundingBoxX { get { return _BoundingBoxX.Value; } }

		[VCategory("BoundingBox")]
		[VBindable(VBindableSupport.Source)]
		[Sort(2)]
		public float BoundingBoxY { get { return _BoundingBoxY.Value; } }

		[VCategory("BoundingBox")]
		[VBindable(VBindableSupport.Source)]
		[Sort(3)]
		public float BoundingBoxWidth { get { return _BoundingBoxWidth.Value; } }

		[VCategory("BoundingBox")]
		[VBindable(VBindableSupport.Source)]
		[Sort(4)]
		public float BoundingBoxHeight { get { return _BoundingBoxHeight.Value; } }

		/// <summary>
		/// Markup that fitted the box; it stays empty when nothing had to be cut or when neither
		/// Width nor Height is set.
		/// </summary>
		[VCategory("TextUsage")]
		[VBindable(VBindableSupport.Source)]
		[Sort(1)]
		public string Consumed
		{
			get
			{
				return _Consumed.Value;
			}
		}

		/// <summary>
		/// Markup left over once the box is full, starting with the tags still open at the cut;
		/// while the text resource is invalid it is the whole input markup.
		/// </summary>
		[VCategory("TextUsage")]
		[VBindable(VBindableSupport.Source)]
		[Sort(2)]
		public string Remained
		{
			get
			{
				return _Remained.Value;
			}
		}

		/// <summary>
		/// True only when Remained holds something other than whitespace.
		/// </summary>
		[VCategory("TextUsage")]
		[VBindable(VBindableSupport.Source)]
		[Sort(3)]
		public bool RemainderExists
		{
			get
			{
				return _RemainderExists.Value;
			}
		}

		#endregion

		/// <summary>
		/// As real implementation, we only use our interface for validation.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Records that the group C branch opened an extra update level, so the B/C branch
			// closes it before its own EndUpdate; the two calls bring the counter to 0 and the
			// manager parses once, with all values in place.
			bool forceXMLparseCalled = false;
			VComplexTextFlags flagsCSY = VComplexTextFlags.None;

#region Emoji Assignment

			// Group D: with emojis enabled, the shared emoji font resource is fetched from the
			// project's emoji settings, handing the current EMOJI_FONT in as the previous
			// resource.
			if ((groups & BGroup.D) != 0)
			{
				if (this._HandleEmojis.Value)
				{
					// make sure we now have emoji font
					var emojiSettings = UriManagerEx.GetProjectFile(renderer.UriManager).Config.Emojis;
					string emojiFilename = emojiSettings.Filename;
					EmojiFlags emojiFlags = emojiSettings.Flags;

					EmojiTexPS pse = new EmojiTexPS(emojiFilename, emojiFlags);
					Zalrafen.Fonts.VTextProvider.EMOJI_FONT = (VResFont)renderer.ResourceManager.GetResource(this, Zalrafen.Fonts.VTextProvider.EMOJI_FONT, EmojiTexRG.SINGLETON, pse, device);

					// In design mode the warning is logged on every pass while no emoji set is
					// defined, but it pops up only on the first pass after EmojiWarningShown was
					// cleared.
					if (VRenderer.DesignMode && !UnicodeEmojiCollection.HasEmojisDefined)
					{
						// if font wasn't found we need to warn the user about it
						VPopup popup = VPopup.Never;
						if (!BlockTextEnriched.EmojiWarningShown)
						{
							popup = VPopup.DesignOnly; 
							BlockTextEnriched.EmojiWarningShown = true;
						}

						VLog.Warning(this, "Enriched BlockText node has Emoji handling enabled but no Emoji set is defined in the Project Settings!", popup);
					}
				}
			}
#endregion

			if ((groups & BGroup.C) != 0) // it has to go first! to create manager and clear old values
			{
				// The manager is created once, with the default font resolved through the
				// project's Typeface presets; a pass with group B but without C relies on a
				// manager created here earlier. ClearValues then drops every named value, so style
				// inputs deleted since the last pass no longer match tags.
				if (ctManager == null)
				{
					// find typeface
					VTypeface2 fnnonname = UriManagerEx.GetProjectFile(renderer.UriManager).Config.Fonts.FontPresets[VFontPresetType.Typeface].Lookup(this.DefaultFont) as VTypeface2;
					ctManager = new VComplexTextManager(this, this.DefaultTextColor, fnnonname);
				}
				ctManager.BeginUpdate(); // match with #857#
				forceXMLparseCalled = true;

				// its a forced reload then we need to clear first
				ctManager.ClearValues();
			}
			// Group B or C: the markup and the value of every style input go into the manager
			// inside one update; each value is stored under its descriptor name, which is the tag
			// name used in the markup.
			if ((groups & (BGroup.B | BGroup.C)) != 0)
			{
				ctManager.BeginUpdate();
				ctManager.XML = _EnrichedText.Value;

				// take "magic" versions of the members
				foreach (PropertyDescriptor pd in this.Properties)
				{
					VDynamicPropertyDescriptor vdpd = pd as VDynamicPropertyDescriptor;
					// Only descriptors tagged with an EnrichAttributes value are style inputs.
					if (vdpd != null && vdpd.Tag > 0)
					{
						EnrichAttributes pstag = (EnrichAttributes)vdpd.Tag;
						switch (pstag)
						{
							case EnrichAttributes.Font:
								VFontPropertiesRef fname = (VFontPropertiesRef)vdpd.GetValue(this);
								VTypeface2 font = UriManagerEx.GetProjectFile(renderer.UriManager).Config.Fonts.FontPresets[VFontPresetType.Typeface].Lookup(fname) as VTypeface2;
								ctManager.SetFont(pd.Name, font);
								break;
							case EnrichAttributes.TextColor:
								ctManager.SetTextColor(pd.Name, (System.Drawing.Color)vdpd.GetValue(this));
								break;
							case EnrichAttributes.Scaling:
								ctManager.SetScaling(pd.Name, (Single)vdpd.GetValue(this));
								break;
							case EnrichAttributes.YOffset:
								ctManager.SetYOffset(pd.Name, (Single)vdpd.GetValue(this));
								break;
						}
					}
				}
				// additionally default values to avoid loosing against lots of changes with smaller part
				ctManager.SetTextColor(null, this._DefaultTextColor.Value);
				VTypeface2 fndefault = UriManagerEx.GetProjectFile(renderer.UriManager).Config.Fonts.FontPresets[VFontPresetType.Typeface].Lookup(this.DefaultFont) as VTypeface2;
				ctManager.SetFont(null, fndefault);

				if (forceXMLparseCalled)
				{
					ctManager.EndUpdate(); // match with #857#
				}
				// Brings the counter to 0 and returns the flags of the single reparse; when group
				// C was set, the call above only undid its extra level.
				flagsCSY = ctManager.EndUpdate(); // match with #814#	
			}

			// remember fonts in our lookup so we can release them
			if ((flagsCSY & VComplexTextFlags.Font) != 0)
			{
				// Builds one metrics slot per UsedFonts entry, index for index, because the
				// manager's ranges refer to fonts by their position in that list. Each typeface
				// gets its FontEntry once and later passes reuse the cached one, so a font used in
				// several places holds a single resource.
				List<VResFontMetrics> fontMetrics = new List<VResFontMetrics>(ctManager.FontCount);
				foreach (VTypeface2 tf in ctManager.UsedFonts)
				{
					// Null typefaces get a null metrics entry, so the metrics array keeps the same
					// indices as UsedFonts.
					if (tf == null)
					{
						fontMetrics.Add(null);
						continue;
					}

					if (!fontEntries.ContainsKey(tf))
					{
						// A font that failed to load still gets an entry, whose null metrics fill
						// its slot.
						FontEntry fe = new FontEntry(this, renderer, tf);
						fontEntries.Add(tf, fe);
						fontMetrics.Add(fe.resFontMetrics);
					}
                    else
                    // we need to use this one
						fontMetrics.Add(fontEntries[tf].resFontMetrics);
				}
				// Replaced only when fonts changed; otherwise the array from an earlier pass is
				// used for the layout below.
				fontMetricsArray = fontMetrics.ToArray();
			}

			// Relayout when layout or emoji inputs changed (A, D) or when the manager reported any
			// change to markup, colors, scales, offsets or fonts.
			if ((groups & (BGroup.A | BGroup.D)) != 0 || flagsCSY != VComplexTextFlags.None)
			{
				bool changed = false;

				#region TextAdvPS

				// Replacement: Text was changed, we need to
				// a) change the underlaying VText
				// b) update all dependend next frame evaluated properties like boundingbox - ugly but required!!!

				StringEnriched text = this.ctManager.GetEnrichedString();
				// The defaults travel with the string; DefaultFontIndex is 0 when the default font
				// never occurs in the text.
				text.DefaultColor = this.DefaultTextColor;
				text.DefaultFontIndex = this.ctManager.DefaultFontIndex;
				char actualAlignCharacter = char.MinValue;
				if (_AlignCharacter.Value != null && _AlignCharacter.Value.Length > 0)
				{
					actualAlignCharacter = _AlignCharacter.Value.Substring(0, 1).ToCharArray()[0];
				}

				// Windows 7 does only support block mode for wraptype. Window 8 now supports breaking after every character.
				WrapType textWrap = (WrapType)_TextWrapping.Value;
				// Warns only when the wrap type changes, not on every pass; prevWraptype starts at
				// Word, so a node loaded with Character on Windows 7 warns on its first pass.
				if (prevWraptype != textWrap)
				{
					prevWraptype = textWrap;
					if (LicInfo.OS.OperatingSystem.Equals(OS.Windows7) && textWrap.Equals(WrapType.Character))
					{
						VLog.Warning(this, "Text Wrapping mode 'Character' is only supperted from Windows 8.1 on. Windows 7 version of DirectWrite does not support this layout mode.", VPopup.DesignOnly);
					}
				}

				// Values are clamped before layout: negative LineSpacing, Width and Height become
				// 0, and the emoji size and side bearing go from percent to a factor, e.g. 150
				// becomes 1.5. TextAdvPS.Equals compares all of these and the enriched text.
				TextAdvPS pstext = new TextAdvPS(text, this.fontMetricsArray,
					this._CharSpacing.Value,
					this._LineSpacing.Value < 0 ? 0 : this._LineSpacing.Value,
					(VStringAlignment)this._LineAlignment.Value,
					(VerticalTextAlignment)this._TextAlignment.Value,
					this._Kerning.Value,
					textWrap,
					Math.Max(0, this._Width.Value),
					Math.Max(0, this._Height.Value),
					(BoundingBoxDefinition)this._BoundingBox.Value,
					this._RightToLeft.Value,
					(MonospaceType)this._Monospace.Value,
					this._MonospaceWidth.Value,
					actualAlignCharacter,
					this._HandleEmojis.Value,
					_EmojisSize.Value/100,
					_EmojisYOffset.Value,
					_EmojisSideBearing.Value/100
					);

				// TXRG builds the VResText for these parameters, with the current resource handed
				// in for reuse.
				VResText textRef =
					(VResText)renderer.ResourceManager.GetResource(this, (VResText)_TextSource.Value, TXRG.SINGLETON, pstext);
				// SetValue reports whether the resource reference itself changed, not whether its
				// text did.
				if (_TextSource.SetValue(textRef))
				{
					groups |= BGroup.b; // if we changed the resource entry point like getting bigger we need a new layout cycle
				}

				// X is the left edge and Y the top edge, taken from UpRightRear, and width and
				// height are the spans between the corners, all scaled by VFONT_CHAR_SIZE_REF.
				// Example: corners (-0.1, -0.2) and (0.9, 0.8) give X -0.1, Y 0.8, width 1.0 and
				// height 1.0 before scaling.
				if (textRef.IsValid)
				{
					#region valid text
					VText vtext = textRef.Text;
					// set dependent properties dependent from VText update
					changed |= this._FollowUpBaseLine.SetValue(vtext.FollowUpBaseLine);
					changed |= this._BoundingBoxX.SetValue(vtext.LowLeftFront.X * VFont.VFONT_CHAR_SIZE_REF);
					changed |= this._BoundingBoxY.SetValue(vtext.UpRightRear.Y * VFont.VFONT_CHAR_SIZE_REF);
					changed |= this._BoundingBoxWidth.SetValue((vtext.UpRightRear.X - vtext.LowLeftFront.X) * VFont.VFONT_CHAR_SIZE_REF);
					changed |= this._BoundingBoxHeight.SetValue((vtext.UpRightRear.Y - vtext.LowLeftFront.Y) * VFont.VFONT_CHAR_SIZE_REF);

					// Counted in RawText, the text without tags, which are the units
					// ConsumedSourceChars is compared in; without a box size or without text the
					// outputs are cleared below.
					string rawText = text.RawText;
					if ((this._Height.Value > 0 || this._Width.Value > 0) && rawText != null && rawText.Length > 0)
					{
						// BlockText needs to provide Consumed and Remained outputs, if width or height are set..

						string sConsumed = "";
						string sRemained = "";
						// When every character fitted, both outputs stay empty; when SplitXML
						// finds nothing to split, it sets both to null, and RemainderExists
						// becomes false.
						if (rawText.Length > vtext.ConsumedSourceChars)
						{
							ctManager.SplitXML(vtext.ConsumedSourceChars, out sConsumed, out sRemained);
						}

						changed |= this._Consumed.SetValue(sConsumed);
						changed |= this._Remained.SetValue(sRemained);
						changed |= this._RemainderExists.SetValue(!string.IsNullOrWhiteSpace(sRemained));
					}
					else
					{
						changed |= this._Consumed.SetValue("");
						changed |= this._Remained.SetValue("");
						changed |= this._RemainderExists.SetValue(false);
					}
					#endregion
				}
				else
				{
					#region invalid text

					// An invalid text resource reports an empty box and passes the whole markup on
					// as Remained.
					changed |= this._FollowUpBaseLine.SetValue(0);
					changed |= this._BoundingBoxX.SetValue(0);
					changed |= this._BoundingBoxY.SetValue(0);
					changed |= this._BoundingBoxWidth.SetValue(0);
					changed |= this._BoundingBoxHeight.SetValue(0);
					changed |= this._Consumed.SetValue("");
					string enrichedText = this._EnrichedText.Value;
					changed |= this._Remained.SetValue(enrichedText);
					if (enrichedText != null && enrichedText.Length > 0)
					{
						changed |= this._RemainderExists.SetValue(true);
					}
					else
					{
						changed |= this._RemainderExists.SetValue(false);
					}
					#endregion
				}
				if (changed)
				{
					groups |= BGroup.a; // notify that outputs changed
				}
					#endregion

			}
			return groups;
		}

		/// <summary>
		/// Resolves a font reference through the project's Typeface presets and adds its URI; a
		/// reference that resolves to no VTypeface2, or a typeface without a URI, adds nothing.
		/// </summary>
		private static void AddFontToExportList(UriManager uriManager, List<Uri> list, VFontPropertiesRef fontPropRef)
		{
			VTypeface2 fn = UriManagerEx.GetProjectFile(uriManager).Config.Fonts.FontPresets[VFontPresetType.Typeface].Lookup(fontPropRef) as VTypeface2;
			if (fn != null)
			{
				Uri fnUri = fn.ToUri();
				if (fnUri != null)
				{
					list.Add(fnUri);
				}
			}
		}

		/// <summary>
		/// Lists the font files this node needs: the default font plus the value of every Font
		/// style input; the optimization context gets an empty array.
		/// </summary>
		Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
		{
			if (context == VModule.OptimizationContext)
			{
				// No fonts to optimize, return no uris.
				return new Uri[0];
			}
			List<Uri> uris = new List<Uri>();
			if (_DefaultFont != null && _DefaultFont.Value is VFontPropertiesRef)
			{
				AddFontToExportList(uriManager, uris, (VFontPropertiesRef)_DefaultFont.Value);
			}
			foreach (PropertyDescriptor pd in this.Properties)
			{
				if (pd is VDynamicPropertyDescriptor)
				{
					VDynamicPropertyDescriptor vdpd = (VDynamicPropertyDescriptor)pd;
					if (vdpd != null && vdpd.Tag == (byte)EnrichAttributes.Font)
					{
						object valStr = vdpd.GetValue(this);
						if (valStr is VFontPropertiesRef)
						{
							AddFontToExportList(uriManager, uris, (VFontPropertiesRef)valStr);
						}
					}
				}
			}
			return uris.ToArray();
		}

		public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
		{
			throw new NotImplementedException("SetNewUri");
		}
		
		public bool CanSort { get { return true; } }

		/// <summary>
		/// Categories the property grid shows collapsed; the same array instance is returned to
		/// every caller.
		/// </summary>
		[Localizable(false)]
        static string[] COLLAPSED = { "Extended Layout", "Emojis" };
		public string[] GetDefaultCollapsed() { return COLLAPSED; }

		/// <summary>
		/// Category order for the property grid, also returned as the same array each time.
		/// </summary>
		[Localizable(false)]
		static string[] SORTED = { "Font", "Layout", "Extended Layout", "Emojis", "Text", "Enriched" };
		public string[] GetSortedCats() { return SORTED; }


		/// <summary>
		/// Style inputs can always be added.
		/// </summary>
		CustomModelTypes ICustomModel.CanAdd
		{
			get { return CustomModelTypes.PropertyInput; }
		}

		/// <summary>
		/// Offers deletion only while at least one dynamic style input exists; the first one found
		/// ends the scan.
		/// </summary>
		CustomModelTypes ICustomModel.CanDelete
		{
			get
			{
				foreach (PropertyDescriptor pd in this.Properties)
				{
					var vdpd = pd as VDynamicPropertyDescriptor;
					if (vdpd != null)
					{
						return CustomModelTypes.PropertyInput;
					}
				}
				return CustomModelTypes.None;
			}
		}

		/// <summary>
		/// Plays two roles: built from a label and attribute it is an add-menu entry, and built
		/// around an existing descriptor it stands for that input when deleting, renaming or
		/// recategorising. Members that need a descriptor return false, empty or do nothing for
		/// menu entries, and the instance Add refuses wrapped inputs.
		/// </summary>
		class EnrichedItem : ICustomModelItem
		{
			public VDynamicPropertyDescriptor vdpd;
			string name;
			EnrichAttributes attribute;

			public EnrichedItem(string name, EnrichAttributes attribute)
			{
				this.name = name;
				this.attribute = attribute;
			}

			public EnrichedItem(VDynamicPropertyDescriptor vdpd)
			{
				this.vdpd = vdpd;
			}

			/// <summary>
			/// Creates the backing V property in group B, so value changes trigger the markup pass,
			/// wraps it in a descriptor named after the tag, attaches editor and sort attributes,
			/// stores the attribute in Tag and registers it. Every branch invalidates all groups,
			/// so the next validation rebuilds the manager's values from scratch. Returns null with
			/// newInput null for an unknown attribute.
			/// </summary>
			public static VDynamicPropertyDescriptor Add(EnrichAttributes attribute, BlockTextEnriched btEnriched, string name, string cat, out IMember newInput)
			{
				newInput = null;
				switch (attribute)
				{
					case EnrichAttributes.Font:
						VValueType vvt = new VValueType(BGroup.B, btEnriched, Zalrafen.Fonts.VTextProvider.DEFAULT_TYPEFACE);
						newInput = vvt;

						VDynamicPropertyDescriptor vdpdFont = new VDynamicPropertyDescriptor(name, cat, true, vvt, typeof(VFontPropertiesRef), Zalrafen.Fonts.VTextProvider.DEFAULT_TYPEFACE);
						vdpdFont.AddAttribute(new EditorAttribute("Zalrafen.Designer.FontPresetTypeUITypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor)));
						vdpdFont.AddAttribute(new VFontPresetTypeAttribute(VFontPresetType.Typeface));
						vdpdFont.AddAttribute(new SortAttribute((int)attribute * 100, 0));

						vdpdFont.SetValue(btEnriched, Zalrafen.Fonts.VTextProvider.DEFAULT_TYPEFACE);
						vdpdFont.Tag = (byte)(int)EnrichAttributes.Font;

						btEnriched.Properties.Add(vdpdFont);
						btEnriched.Invalidate(BGroup.All);
						return vdpdFont;

					case EnrichAttributes.TextColor:
						VColor vc = new VColor(BGroup.B, btEnriched, System.Drawing.Color.White);
						newInput = vc;

						VDynamicPropertyDescriptor vdpdColor = new VDynamicPropertyDescriptor(name, cat, true, vc, typeof(System.Drawing.Color), System.Drawing.Color.White);
						vdpdColor.AddAttribute(WithAlphaAttribute.Yes);
						vdpdColor.AddAttribute(new SortAttribute((int)attribute * 100, 0));
						vdpdColor.Tag = (byte)(int)EnrichAttributes.TextColor;

						btEnriched.Properties.Add(vdpdColor);
						btEnriched.Invalidate(BGroup.All);
						return vdpdColor;

					case EnrichAttributes.Scaling:
						VSingle scale = new VSingle(BGroup.B, btEnriched, 1.0f);
						newInput = scale;

						VDynamicPropertyDescriptor vdpdScale = new VDynamicPropertyDescriptor(name, cat, true, scale, typeof(float), 1.0f);
						vdpdScale.AddAttribute(new SortAttribute((int)attribute * 100, 0));
						vdpdScale.Tag = (byte)(int)EnrichAttributes.Scaling;

						btEnriched.Properties.Add(vdpdScale);
						btEnriched.Invalidate(BGroup.All);
						return vdpdScale;

					case EnrichAttributes.YOffset:
						VSingle vof = new VSingle(BGroup.B, btEnriched, 0);
						newInput = vof;
						VDynamicPropertyDescriptor vdpdVOff = new VDynamicPropertyDescriptor(name, cat, true, vof, typeof(float), 0.0f);
						vdpdVOff.AddAttribute(new SortAttribute((int)attribute * 100, 0));
						vdpdVOff.Tag = (byte)(int)EnrichAttributes.YOffset;

						btEnriched.Properties.Add(vdpdVOff);
						btEnriched.Invalidate(BGroup.All);
						return vdpdVOff;
				}
				return null;
			}

			/// <summary>
			/// Checks the user-chosen name before delegating: a null name becomes a unique name
			/// derived from the menu label, any validation failure becomes an ArgumentException
			/// with E20004, and built-in tag names (E20005) or names already used by a property
			/// (E20006) are refused, because the name becomes the tag name in the markup.
			/// </summary>
			public bool Add(BlockTextEnriched btEnriched, string name, string cat, out IMember newMember)
			{
				newMember = null;
				if (vdpd != null) return false;
				try
				{
					name = name ?? CustomModelHelper.GetUniqueMemberName(btEnriched, this.ToString());
					Validation.ValidateName(name);
				}
				catch { throw new ArgumentException(SR.E20004, name); }

				if (VComplexTextManager.ReservedTagNames.Contains(name)) { throw new ArgumentException(SR.E20005, name); }
				if (btEnriched.Properties[name] != null) { throw new ArgumentException(SR.E20006, name); }

				VDynamicPropertyDescriptor vdpdNew = Add(attribute, btEnriched, name, cat, out newMember);
				return vdpdNew != null;
			}

			/// <summary>
			/// Removes the descriptor, disposes its backing V property and invalidates everything,
			/// so the next group C pass clears the old value from the manager.
			/// </summary>
			public bool Delete(BlockTextEnriched btEnriched)
			{
				if (vdpd == null) return false;
				VComponent.SaveRemoveProperty(btEnriched.Properties, vdpd);
				vdpd.VProperty.Dispose();
				btEnriched.Invalidate(BGroup.All);
				return true;
			}
			/// <summary>
			/// Menu entries show their label; wrapped inputs show e.g. "RED (TextColor)".
			/// </summary>
			public override string ToString()
			{
				return name ?? $"{vdpd.Name} ({(EnrichAttributes)vdpd.Tag})";
			}

			/// <summary>
			/// Only wrapped inputs can be renamed and blank names are ignored; the new name is the
			/// tag the markup must use from then on.
			/// </summary>
			public string Name
			{
				get { return name ?? vdpd.Name; }
				set
				{
					if (vdpd != null && !string.IsNullOrWhiteSpace(value))
						vdpd.SetName(Validation.ValidateName(value));
				}
			}
			public bool CanChangeName
			{
				get { return true; }
			}

			public string Category
			{
				get { return vdpd == null ? "" : vdpd.Category; }
				set { if (vdpd != null) vdpd.SetCategory(value); }
			}

			public bool CanChangeCategory
			{
				get { return vdpd != null; }
			}

			public string TypeName
			{
				get { return vdpd == null ? null : vdpd.PropertyType.Name; }
			}
		}
		/// <summary>
		/// One menu entry per attribute kind; null for requests without PropertyInput.
		/// </summary>
		object[] ICustomModel.GetAddItems(CustomModelTypes forType)
		{
			if (forType.HasFlag(CustomModelTypes.PropertyInput))
			{
				return new object[4] {
					new EnrichedItem(MetaData.BlockTextEnriched_CM_AddLabel_Font, EnrichAttributes.Font),
					new EnrichedItem(MetaData.BlockTextEnriched_CM_AddLabel_Color, EnrichAttributes.TextColor),
					new EnrichedItem(MetaData.BlockTextEnriched_CM_AddLabel_Scaling, EnrichAttributes.Scaling),
					new EnrichedItem(MetaData.BlockTextEnriched_CM_AddLabel_YOffset, EnrichAttributes.YOffset)
				};
			}
			return null;
		}

		/// <summary>
		/// Wraps each dynamic descriptor in a new EnrichedItem; returns an empty array, not null,
		/// when PropertyInput is not requested.
		/// </summary>
		object[] ICustomModel.GetDeleteItems(CustomModelTypes forType)
		{
			ArrayList deletable = new ArrayList();
			if (forType.HasFlag(CustomModelTypes.PropertyInput))
			{
				foreach (PropertyDescriptor pd in this.Properties)
				{
					if (pd is VDynamicPropertyDescriptor)
					{
						deletable.Add(new EnrichedItem((VDynamicPropertyDescriptor)pd));
					}
				}
			}
			return deletable.ToArray();
		}
		string ICustomModel3.GetAddLabel(out CustomModelTypes addTypes)
		{
			addTypes = CustomModelTypes.Inputs;
			return MetaData.BlockTextEnriched_CM_AddLabel_StyleInputs;
		}
		/// <summary>
		/// Finds the wrapper whose backing V property is m by scanning all style inputs; every call
		/// creates new wrappers, so two calls for the same member return different objects.
		/// </summary>
		object ICustomModel3.GetItem(IMember m)
		{
			if (m != null)
			{
				foreach (EnrichedItem ei in ((ICustomModel)this).GetDeleteItems(CustomModelTypes.All))
				{
					if (ei.vdpd?.VProperty == m) return ei;
				}
			}
			return null;
		}

		/// <summary>
		/// Only EnrichedItem menu entries are accepted; style inputs create no output member, so
		/// newOutput stays null.
		/// </summary>
		bool ICustomModel.AddItem(object itemObj, string name, string cat, out IMember newInput, out IMember newOutput)
		{
			newInput = null;
			newOutput = null;
			EnrichedItem ei = itemObj as EnrichedItem;
			if (ei == null) return false;

			return ei.Add(this, name, cat, out newInput);
		}

		bool ICustomModel.DeleteItem(object itemObj)
		{
			EnrichedItem ei = itemObj as EnrichedItem;
			if (ei == null) return false;
			return ei.Delete(this);
		}

		string ICustomModel.DefaultCategory
		{
			get { return "Enriched"; }
		}
        
        /// <summary>
        /// Shows the raw markup, tags included, cut to 256 characters: a 300 character markup
        /// becomes its first 256 characters followed by "...".
        /// </summary>
        public override string GetToolTip()
		{
			if (!string.IsNullOrEmpty(this._EnrichedText.Value))
			{
				if (this._EnrichedText.Value.Length < 256)
				{
					return this._EnrichedText.Value;
				}
				else
				{
					return string.Format("{0}...", this._EnrichedText.Value.Substring(0, 256));
				}
			}

			return base.GetToolTip();
		}
		#region private

		/// <summary>
		/// Created on the first group C pass and never reset in this class, so it keeps its parse
		/// state between validations.
		/// </summary>
		private VComplexTextManager ctManager;
		/// <summary>
		/// The global font dictionary, used for ungetting
		/// </summary>
		Dictionary<VTypeface2, FontEntry> fontEntries = new Dictionary<VTypeface2, FontEntry>();
		/// <summary>
		/// Aligned index for index with ctManager.UsedFonts; null entries stand for null typefaces
		/// or fonts that failed to load.
		/// </summary>
		VResFontMetrics[] fontMetricsArray;
		WrapType prevWraptype = WrapType.Word;
		/// <summary>
		/// Font Entry class, since it needs to store multiple values
		/// </summary>
		class FontEntry
		{
			public BlockTextEnriched btEnriched;
			public VTypeface2 font;
			public VResWindowsFont resWinFont;
			public VResFontMetrics resFontMetrics;

			/// <summary>
			/// Acquires the Windows font resource for the typeface and, only if that is valid, its
			/// metrics over the character sets of the machine culture, or the help set for help
			/// typefaces. On failure it logs an error and leaves resFontMetrics null.
			/// </summary>
			public FontEntry(BlockTextEnriched btEnriched, VRenderer renderer, VTypeface2 font)
			{
				this.btEnriched = btEnriched;
				this.font = font;
				VResWindowsFontPS pswf = new VResWindowsFontPS(this.font);
				resWinFont = (VResWindowsFont)renderer.ResourceManager.GetResource(this.btEnriched, resWinFont, VResWindowsFontRG.SINGLETON, pswf);
				if (resWinFont.IsValid)
				{
					FontMetricsPS pfm = new FontMetricsPS(resWinFont, (font.IsHelp ? CharacterSets.__HELP__ : MachineManager.Local.MachineConfig.Culture.CharSets));
					resFontMetrics = (VResFontMetrics)renderer.ResourceManager.GetResource(this.btEnriched, resFontMetrics, FontMetricsRG.SINGLETON, pfm);
				}
				else
				{
					VLog.Error(btEnriched, string.Format("Unable to load font {0}", font), VPopup.Never);
				}
			}

			/// <summary>
			/// Releases what the constructor acquired and nulls both fields; metrics are released
			/// only when they were acquired.
			/// </summary>
			public void Unget(VRenderer renderer)
			{
				renderer.ResourceManager.UngetResource(btEnriched, resWinFont);
				resWinFont = null;
				if (resFontMetrics != null)
					renderer.ResourceManager.UngetResource(btEnriched, resFontMetrics);
				resFontMetrics = null;
			}
		}

		/// <summary>
		/// Parameter set for TXRG carrying the values that influence shaping; metrics are held as
		/// VResourceRef wrappers, and equality is decided on those wrappers.
		/// </summary>
		public struct TextAdvPS : IResourcePSName
		{
			/// <summary> Due to performance the enriched text is also available for compare </summary>
			internal StringEnriched Text;
			public VResourceRef<VResFontMetrics>[] FontMetrices;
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
			public bool HandleEmojis;
			public float EmojiSize;
			public float EmojiYOffset;
			public float EmojiSideBearing;

			internal TextAdvPS(StringEnriched Text, VResFontMetrics[] FontMetrices, float CharSpacing, float LineSpacing, VStringAlignment LineAlignment, VerticalTextAlignment TextAlignment, bool Kerning, WrapType TextWrap, float Width, float Height, BoundingBoxDefinition BBDefinition, bool RightToLeft, MonospaceType Monospace, float MonospaceWidth, char AlignCharacter, bool handleEmojis, float emojiSize, float emojiYOffset, float emojiBearing)
			{
				this.Text = Text;

				// A null metrics array stays null, and TXRG then skips shaping.
				if (FontMetrices == null)
					this.FontMetrices = null;
				else
				{
					int length = FontMetrices.Length;
					this.FontMetrices = new VResourceRef<VResFontMetrics>[length];
					for (int i = 0; i < length; i++)
					{
						this.FontMetrices[i] = new VResourceRef<VResFontMetrics>(FontMetrices[i]);
					}
				}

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
				this.HandleEmojis = handleEmojis;
				this.EmojiSize = emojiSize;
				this.EmojiYOffset = emojiYOffset;
				this.EmojiSideBearing = emojiBearing;
			}

			/// <summary>
			/// Floats are compared exactly, so a spacing of 0.1 and a computed value a rounding
			/// step away count as different sets.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj == null || !(obj is TextAdvPS))
					return false;

				TextAdvPS other = (TextAdvPS)obj;
				if (other.AlignCharacter != this.AlignCharacter) //Easiest comparison...
				{
					return false;
				}

				if (
						other.BBDefinition != this.BBDefinition ||
						other.CharSpacing != this.CharSpacing ||
						other.Height != this.Height ||
						other.Kerning != this.Kerning ||
						other.LineAlignment != this.LineAlignment ||
						other.LineSpacing != this.LineSpacing ||
						other.Monospace != this.Monospace ||
						other.MonospaceWidth != this.MonospaceWidth ||
						other.RightToLeft != this.RightToLeft ||
						other.TextAlignment != this.TextAlignment ||
						other.TextWrapping != this.TextWrapping ||
						other.Width != this.Width ||
						other.HandleEmojis != this.HandleEmojis ||
						other.EmojiSize != this.EmojiSize ||
						other.EmojiYOffset != this.EmojiYOffset ||
						other.EmojiSideBearing != this.EmojiSideBearing||
						!FontsEqual(other.FontMetrices) 
					)
				{
					return false;
				}

				// the text comparison is the most expensive one, so it comes last
				if (!other.Text.Equals(this.Text))
				{
					return false;
				}
				return true; ;
			}

			/// <summary>
			/// Two null lists are equal, a null and a non-null list are not, and otherwise the
			/// lengths and each wrapper must match in order.
			/// </summary>
			private bool FontsEqual(VResourceRef<VResFontMetrics>[] fonts)
			{
				if (fonts != null && FontMetrices != null)
				{
					int l = fonts.Length;
					if (l != FontMetrices.Length)
						return false;

					for (int i = 0; i < l; ++i)
					{
						if (!fonts[i].Equals(FontMetrices[i]))
						{
							return false;
						}
					}
				}
				else if ((fonts == null && FontMetrices != null) || (fonts != null && FontMetrices == null))
				{
					return false;
				}
				return true;
			}

			/// <summary>
			/// Uses only cheap values: text length, font count and truncated Width and Height.
			/// Example: 12 characters, 2 fonts, Width 300.7 and Height 0 give 120 + 200 + 300000 =
			/// 300320.
			/// </summary>
			public override int GetHashCode()
			{
				int i1 = 0;
				if (Text.RawText != null)
				{
					i1 = Text.RawText.Length;
				}
				int i2 = 0;
				if (this.FontMetrices != null)
				{
					i2 = this.FontMetrices.Length;
				}

				return i1 * 10 + i2 * 100 + ((int)this.Width) * 1000 + ((int)this.Height) * 10000;
			}

			/// <summary>
			/// Also serves as the resource name through GetResourcePSName; the text is shortened by
			/// VResText.GetTextEllipsis.
			/// </summary>
			public override string ToString()
			{
				return MetaData.BlockTextEnriched_Tooltip + ": \"" + VResText.GetTextEllipsis(Text.RawText) + "\"";
			}

			public string GetResourcePSName()
			{
				return this.ToString();
			}
		}

		/// <summary>
		/// Holds no state and is reached only through SINGLETON, since its constructor is private.
		/// </summary>
		internal class TXRG : IResourceGenerator
		{
			private TXRG()
			{
			}
			/// <summary>
			/// Shapes the text only when at least one metrics entry exists; without metrics, or
			/// when shaping throws (logged with E20868), the resource gets a null VText. An
			/// existing VResText passed as reuse is updated in place instead of allocating a new
			/// one.
			/// </summary>
			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				VResText res = reuse as VResText;
				TextAdvPS ps = (TextAdvPS)parameterSet;

				VText text = null;
				string rawText = string.Empty;

				try
				{
					if (ps.FontMetrices != null && ps.FontMetrices.Length != 0)
					{
						text = VTextFormatterDW.GetVTextShaped(ps.Text, ps);
					}
				}
				catch (Exception ex)
				{
					VLog.Error(creator, SR.E20868, ex, VPopup.Never);
				}
				string tooltip = MetaData.BlockTextEnriched_Tooltip + ": \"" + VResText.GetTextEllipsis(rawText) + "\"";

				if (res != null)
				{
					res.SetText(text, tooltip);
					return res;
				}
				else
				{
					return new VResText(manager, text, tooltip);
				}
			}

			public MemoryPools ResourceMemoryPool
			{
				get
				{
					return MemoryPools.System;
				}
			}

			public Token PerformanceToken
			{
				get { return VResourceManager.VResTextToken; }
			}

			public static readonly TXRG SINGLETON = new TXRG();
		}
		#endregion
	}
}
