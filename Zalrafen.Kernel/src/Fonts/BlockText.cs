using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Runtime.Serialization;
using System.Drawing.Text;
using System.Linq;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using static Zalrafen.Kernel.CModel.BGroup;
using MetaData = Zalrafen.Kernel.MetaData;


namespace Zalrafen.Fonts
{
    /// <summary>
    /// Text component that passes its layout settings to a block-text layout resource and publishes
    /// the measured results (bounding box, follow-up baseline, consumed and remaining text) as
    /// read-only bindable values. All settings live in V* value objects, and ValidateComponent2
    /// reads them whenever the groups it receives call for work.
    /// </summary>
    [MetaData]
    public class BlockText : VTextProvider, IDynamicIcon, IUriLoader, IManagedCategories, IEditableText
    {
        /// <summary>
        /// ValidateComponent2 checks these three bits, and the constructor creates each settable
        /// value with one or more of them.
        /// </summary>
        protected override BGroup InputGroups
        {
            get { return A | B | C; }
        }
        /// <summary>
        /// This flag is static, so every BlockText instance shares it. Once any instance has shown
        /// the missing-emoji popup, later warnings from any instance are only logged, until
        /// Deserialize clears the flag.
        /// </summary>
        static bool EmojiWarningShown = false;

        /// <summary>
        /// Holds the last wrap type that ValidateComponent2 saw. It starts at Word, so a component
        /// set to Character wrapping runs the Linux check on its first validation.
        /// </summary>
        WrapType prevWraptype = WrapType.Word;

        public BlockText(VSite site, string name)
            : base(site, name)
        {
            _Text = new VString(A, this, MetaData.Nodes.BlockText_Default_Text);
            // The text resource holder is created with a | b, the two bits ValidateComponent2 adds
            // to its result when its outputs change.
            _TextSource = new VResourceProperty(a | b, this, typeof(VResText));
            _TreatAsXML = new VBoolean(A, this, false);

            // This is the only value created with B as well as A, and B is the bit
            // ValidateComponent2 checks before it resolves the font.
            _Font = new VValueType(A | B, this, VTextProvider.DEFAULT_TYPEFACE);

            _CharSpacing = new VSingle(A, this, 0);
            _LineSpacing = new VSingle(A, this, 1);
            _LineAlignment = new VInt32(A, this, 0);
            _TextAlignment = new VInt32(A, this, 2);
            _Kerning = new VBoolean(A, this, true);
            _TextWrapping = new VInt32(A, this, 1);
            _Width = new VSingle(A, this, 0);
            _Height = new VSingle(A, this, 0);
            // This value is an output only. Like the other values created with a, it is written by
            // ValidateComponent2 after layout and never set from outside.
            _FollowUpBaseLine = new VSingle(a, this, 0);
            _RightToLeft = new VBoolean(A, this, false);
            _BoundingBox = new VInt32(A, this, 2);

            _Monospace = new VInt32(A, this, 0);
            _MonospaceWidth = new VSingle(A, this, 100);
            _AlignCharacter = new VString(A, this, ":");
            // This is the only value created with C, the bit the emoji-font branch of
            // ValidateComponent2 checks.
            _HandleEmojis = new VBoolean(C, this, false);
            _EmojisSize = new VSingle(A, this, 100);
            _EmojisYOffset = new VSingle(A, this, 0);
            _EmojisSideBearing = new VSingle(A, this, 0);

            _BoundingBoxX = new VSingle(a, this, 0);
            _BoundingBoxY = new VSingle(a, this, 0);
            _BoundingBoxWidth = new VSingle(a, this, 0);
            _BoundingBoxHeight = new VSingle(a, this, 0);

            // These start empty and false, the same state ValidateComponent2 writes when neither a
            // width nor a height limit is set.
            _Consumed = new VString(a, this, "");
            _Remained = new VString(a, this, "");
            _RemainderExists = new VBoolean(a, this, false);

            _Font.Favored = true;
            _Text.Favored = true;
        }

        VResourceProperty _TextSource;
        protected VString _Text;
        protected VBoolean _TreatAsXML;
        VValueType _Font;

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

        protected VSingle _CharSpacing;
        protected VSingle _LineSpacing;

        protected VSingle _EmojisSize;
        protected VSingle _EmojisYOffset;
        protected VSingle _EmojisSideBearing;

        protected VSingle _FollowUpBaseLine;

        protected VSingle _BoundingBoxX;
        protected VSingle _BoundingBoxY;
        protected VSingle _BoundingBoxWidth;
        protected VSingle _BoundingBoxHeight;

        VString _Consumed;
        VString _Remained;
        VBoolean _RemainderExists;

        /// <summary>
        /// These cache the font resources from the last B pass. resFontMetrics is null after an
        /// invalid font, and GetImage then falls back to the class icon.
        /// </summary>
        VResFontMetrics resFontMetrics;
        VResWindowsFont resWinFont;

        /// <summary>
        /// Writes version 9 and then every V* value object in a fixed order. The cached font
        /// resources and prevWraptype are not saved. Deserialize reads the values back by position,
        /// so any new value has to go at the end here and be read under a matching version check
        /// there.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)9);
            serializer.Write(_Text);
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
            serializer.Write(_Font);
            serializer.Write(_TreatAsXML);

            // The four emoji values were added in version 9, so they come last. Older streams end
            // right after _TreatAsXML.
            serializer.Write(_HandleEmojis);
            serializer.Write(_EmojisSize);
            serializer.Write(_EmojisYOffset);
            serializer.Write(_EmojisSideBearing);
        }

        /// <summary>
        /// Reads the values in exactly the order Serialize writes them. ReadVersion is passed 9,
        /// the version that Serialize writes.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            byte ver = deserializer.ReadVersion(9);

            _Text = (VString)deserializer.ReadObject();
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

            _Font = (VValueType)deserializer.ReadObject();
            _TreatAsXML = (VBoolean)deserializer.ReadObject();

            // Older streams have no emoji values, so they are rebuilt with the same groups and
            // defaults the constructor uses.
            if (ver >= 9)
            {
                _HandleEmojis = (VBoolean)deserializer.ReadObject();
                _EmojisSize = (VSingle)deserializer.ReadObject();
                _EmojisYOffset = (VSingle)deserializer.ReadObject();
                _EmojisSideBearing = (VSingle)deserializer.ReadObject();
            }
            else
            {
                _HandleEmojis = new VBoolean(C, this, false);
                _EmojisSize = new VSingle(A, this, 100);
                _EmojisYOffset = new VSingle(A, this, 0);
                _EmojisSideBearing = new VSingle(A, this, 0);
            }
            // Clearing the shared flag lets the missing-emoji popup appear once again after a
            // load.
            EmojiWarningShown = false;
        }

        #region Editing for Designer

        /// <summary>
        /// Exposes the text resource that ValidateComponent2 stores, so it can be bound as a
        /// source.
        /// </summary>
        [VCategory("Text")]
        [VBindable(VBindableSupport.Source)]
        public VResText TextSource { get { return (VResText)_TextSource.Value; } }
        /// <summary>
        /// This is the raw text as entered. When TreatAsXML is on, layout uses the stripped and
        /// decoded form from GetTextValue instead.
        /// </summary>
        [VCategory("Text"), DefaultValue("")]
        [TextEditor(VTextType.PlainMultiLine, true)]
        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        public string Text
        {
            get { return _Text.Value; }
            set { _Text.SetValue(value); }
        }
        [VCategory("Text"), DefaultValue(false)]
        public bool TreatAsXML
        {
            get { return _TreatAsXML.Value; }
            set { _TreatAsXML.SetValue(value); }
        }

        /// <summary>
        /// Returns the raw _Text value object, not the stripped display text.
        /// </summary>
        internal override VString GetTextInputProperty()
        {
            return _Text;
        }
        [VBindable]
        [VCategory("Font")]
        [Editor("Zalrafen.Designer.FontPresetTypeUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        [VFontPresetType(VFontPresetType.Typeface)]
        public VFontPropertiesRef Font
        {
            get
            {
                // A null stored value maps to default(VFontPropertiesRef), so the cast below only
                // ever sees a non-null value.
                var val = _Font.Value;
                if (val == null)
                    return default(VFontPropertiesRef);

                return (VFontPropertiesRef)val;
            }
            set
            {
                _Font.SetValue(value);
            }
        }
        /// <summary>
        /// The name follows the ResetXxx pattern that component-model property descriptors look
        /// for. It restores DEFAULT_TYPEFACE, the same default the constructor uses.
        /// </summary>
        private void ResetFont()
        {
            _Font.SetValue(DEFAULT_TYPEFACE);
        }

        /// <summary>
        /// The Has* members below all use this same rule. They return No when the value object is
        /// missing, Yes when it has no binding, and ReadOnly when a binding is attached.
        /// </summary>
        HasProperty IEditableText.HasFont
        {
            get
            {
                if (_Font == null) return HasProperty.No;
                if (_Font.Binding == null) return HasProperty.Yes;
                return HasProperty.ReadOnly;
            }
        }
        [VCategory("Layout"), DefaultValue(0f), MinMax(float.MinValue, float.MaxValue, 0.01f)]
        [Sort(4, 0)]
        public float CharSpacing
        {
            get { return _CharSpacing.Value; }
            set { _CharSpacing.SetValue(value); }
        }

        HasProperty IEditableText.HasCharSpacing
        {
            get
            {
                if (_CharSpacing == null) return HasProperty.No;
                if (_CharSpacing.Binding == null) return HasProperty.Yes;
                return HasProperty.ReadOnly;
            }
        }

        /// <summary>
        /// ValidateComponent2 passes any negative spacing to the layout as 0.
        /// </summary>
        [VCategory("Layout"), DefaultValue(1f), MinMax(0f, float.MaxValue, 0.01f)]
        [Sort(5, 0)]
        public float LineSpacing
        {
            get
            {
                return _LineSpacing.Value;
            }
            set
            {
                _LineSpacing.SetValue(value);
            }
        }

        HasProperty IEditableText.HasLineSpacing
        {
            get
            {
                if (_LineSpacing == null) return HasProperty.No;
                if (_LineSpacing.Binding == null) return HasProperty.Yes;
                return HasProperty.ReadOnly;
            }
        }
        [VCategory("Layout"), DefaultValue(VStringAlignment.Near)]
        [Sort(3, 0)]
        public VStringAlignment LineAlignment
        {
            get
            {
                return (VStringAlignment)_LineAlignment.Value;
            }
            set
            {
                _LineAlignment.SetValue((int)value);
            }
        }

        HasProperty IEditableText.HasLineAlignment
        {
            get
            {
                if (_LineAlignment == null) return HasProperty.No;
                if (_LineAlignment.Binding == null) return HasProperty.Yes;
                return HasProperty.ReadOnly;
            }
        }
        [VCategory("Layout"), DefaultValue(VerticalTextAlignment.Top)]
        [Sort(2, 0)]
        public VerticalTextAlignment TextAlignment
        {
            get
            {
                return (VerticalTextAlignment)_TextAlignment.Value;
            }
            set
            {
                _TextAlignment.SetValue((int)value);
            }
        }

        HasProperty IEditableText.HasTextAlignment
        {
            get
            {
                if (_TextAlignment == null) return HasProperty.No;
                if (_TextAlignment.Binding == null) return HasProperty.Yes;
                return HasProperty.ReadOnly;
            }
        }
        [VCategory("Layout"), DefaultValue(true)]
        [Sort(0, 0)]
        public bool Kerning
        {
            get
            {
                return _Kerning.Value;
            }
            set
            {
                _Kerning.SetValue(value);
            }
        }

        HasProperty IEditableText.HasKerning
        {
            get
            {
                if (_Kerning == null) return HasProperty.No;
                if (_Kerning.Binding == null) return HasProperty.Yes;
                return HasProperty.ReadOnly;
            }
        }
        [VCategory("Layout"), DefaultValue(false)]
        [Sort(0, 0)]
        [Visual(VisualFlag.Refresh)]
        public bool RightToLeft
        {
            get
            {
                return _RightToLeft.Value;
            }
            set
            {
                _RightToLeft.SetValue(value);
            }
        }

        HasProperty IEditableText.HasRightToLeft
        {
            get
            {
                if (_RightToLeft == null) return HasProperty.No;
                if (_RightToLeft.Binding == null) return HasProperty.Yes;
                return HasProperty.ReadOnly;
            }
        }
        /// <summary>
        /// ValidateComponent2 compares this value with prevWraptype to decide whether to run the
        /// platform check.
        /// </summary>
        [VCategory("Layout"), DefaultValue(WrapType.Word)]
        [Sort(1, 0)]
        public WrapType TextWrapping
        {
            get
            {
                return (WrapType)_TextWrapping.Value;
            }
            set
            {
                _TextWrapping.SetValue((int)value);
            }
        }

        HasProperty IEditableText.HasTextWrapping
        {
            get
            {
                if (_TextWrapping == null) return HasProperty.No;
                if (_TextWrapping.Binding == null) return HasProperty.Yes;
                return HasProperty.ReadOnly;
            }
        }
        /// <summary>
        /// Width and Height limit the layout box, and negative values reach the layout as 0.
        /// Consumed and Remained are only split when at least one of the two is above 0.
        /// </summary>
        [VCategory("Layout"), DefaultValue(0f), MinMax(0f, float.MaxValue, 0.1f)]
        [Sort(7, 0)]
        public float Width
        {
            get { return _Width.Value; }
            set { _Width.SetValue(value); }
        }

        HasProperty IEditableText.HasWidth
        {
            get
            {
                if (_Width == null) return HasProperty.No;
                if (_Width.Binding == null) return HasProperty.Yes;
                return HasProperty.ReadOnly;
            }
        }
        String IEditableText.WidthCustomLabel
        {
            get
            {
                return null;
            }
        }
        [VCategory("Layout"), DefaultValue(0f), MinMax(0f, float.MaxValue, 0.1f)]
        [Sort(8, 0)]
        public float Height
        {
            get { return _Height.Value; }
            set { _Height.SetValue(value); }
        }

        HasProperty IEditableText.HasHeight
        {
            get
            {
                if (_Height == null) return HasProperty.No;
                if (_Height.Binding == null) return HasProperty.Yes;
                return HasProperty.ReadOnly;
            }
        }

        /// <summary>
        /// The stored int is cast straight back to BoundingBoxDefinition, both here and when the
        /// layout is built.
        /// </summary>
        [VCategory("Layout"), DefaultValue(BoundingBoxDefinition.Static)]
        [Sort(6, 0)]
        public BoundingBoxDefinition BoundingBox
        {
            get { return (BoundingBoxDefinition)_BoundingBox.Value; }
            set { _BoundingBox.SetValue((int)value); }
        }

        [VCategory("Extended Layout"), DefaultValue(MonospaceType.Default)]
        [Sort(1, 0)]
        public MonospaceType Monospace
        {
            get { return (MonospaceType)_Monospace.Value; }
            set { _Monospace.SetValue((int)value); }
        }
        /// <summary>
        /// Although marked as a percentage, this value goes to the layout unscaled, unlike the
        /// emoji percentages, which are divided by 100.
        /// </summary>
        [VCategory("Extended Layout"), Percentage, DefaultValue(100f), MinMax(0f, float.MaxValue)]
        [Sort(2, 0)]
        public float MonospaceWidth
        {
            get { return _MonospaceWidth.Value; }
            set { _MonospaceWidth.SetValue(value); }
        }
        /// <summary>
        /// Only the first character is used, so ":=" aligns on ':'. A null or empty string is sent
        /// as '\0'.
        /// </summary>
        [VCategory("Extended Layout"), DefaultValue(":")]
        public string AlignCharacter
        {
            get { return _AlignCharacter.Value; }
            set { _AlignCharacter.SetValue(value); }
        }
        
        [VCategory("Emojis"), DefaultValue(false)]
        [Sort(1, 0)]
        public bool HandleEmojis
        {
            get { return _HandleEmojis.Value; }
            set { _HandleEmojis.SetValue(value); }
        }
        /// <summary>
        /// ValidateComponent2 divides this by 100, so 100 becomes a scale of 1.0 and 150 becomes
        /// 1.5.
        /// </summary>
        [VCategory("Emojis"), Percentage, DefaultValue(100f), MinMax(0f, float.MaxValue)]
        [Sort(2, 0)]
        public float EmojisSize
        {
            get { return _EmojisSize.Value; }
            set { _EmojisSize.SetValue(value); }
        }
        [VCategory("Emojis"), DefaultValue(0f)]
        [Sort(3, 0)]
        public float EmojisYOffset
        {
            get { return _EmojisYOffset.Value; }
            set { _EmojisYOffset.SetValue(value); }
        }
        /// <summary>
        /// This is also divided by 100 before layout, so 25 becomes 0.25.
        /// </summary>
        [VCategory("Emojis"), DefaultValue(0f), Percentage]
        [Sort(4, 0)]
        public float EmojisSideBearing
        {
            get { return _EmojisSideBearing.Value; }
            set { _EmojisSideBearing.SetValue(value); }
        }
        /// <summary>
        /// These are read-only outputs. They come from the last valid layout, or are 0 when the
        /// layout resource is invalid.
        /// </summary>
        [VCategory("BoundingBox"), VBindable(VBindableSupport.Source)]
        [Sort(5, 0)]
        public float FollowUpBaseLine
        {
            get { return _FollowUpBaseLine.Value; }
        }

        /// <summary>
        /// The box values are layout units multiplied by VFont.VFONT_CHAR_SIZE_REF. X is taken from
        /// the lower-left-front corner and Y from the upper-right-rear corner.
        /// </summary>
        [VBindable(VBindableSupport.Source)]
        [VCategory("BoundingBox")]
        [Sort(1, 0)]
        public float BoundingBoxX { get { return _BoundingBoxX.Value; } }
        [VBindable(VBindableSupport.Source)]
        [VCategory("BoundingBox")]
        [Sort(2, 0)]
        public float BoundingBoxY { get { return _BoundingBoxY.Value; } }
        [VBindable(VBindableSupport.Source)]
        [VCategory("BoundingBox")]
        [Sort(3, 0)]
        public float BoundingBoxWidth { get { return _BoundingBoxWidth.Value; } }
        [VBindable(VBindableSupport.Source)]
        [VCategory("BoundingBox")]
        [Sort(4, 0)]
        public float BoundingBoxHeight { get { return _BoundingBoxHeight.Value; } }

        /// <summary>
        /// Consumed is the leading part of the display text that the layout placed. Remained is the
        /// rest, with leading spaces and line breaks trimmed.
        /// </summary>
        [VCategory("TextUsage"), VBindable(VBindableSupport.Source)]
        [Sort(1, 0)]
        public string Consumed { get { return _Consumed.Value; } }
        [VCategory("TextUsage"), VBindable(VBindableSupport.Source)]
        [Sort(2, 0)]
        public string Remained { get { return _Remained.Value; } }
        [VCategory("TextUsage"), VBindable(VBindableSupport.Source)]
        [Sort(3, 0)]
        public bool RemainderExists { get { return _RemainderExists.Value; } }
        #endregion
        /// <summary>
        /// Runs up to three stages, each gated by the incoming groups: the emoji font (C), then the
        /// Windows font and its metrics (B), then text layout (A, or C once metrics exist). Each
        /// resource is requested from the renderer's ResourceManager with a parameter set. The
        /// returned groups gain b after the font stage or when the text resource changes, and gain
        /// a when any measured output changes.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & C) != 0 && _HandleEmojis.Value)
            {
                // The emoji file name and flags come from the project configuration, which is
                // found through the renderer's UriManager.
                var cfg = UriManagerEx.GetProjectFile(renderer.UriManager).Config.Emojis; 

                String emojifile = cfg.Filename;
                EmojiFlags emojiflags = cfg.Flags;
                EmojiTexPS ps = new EmojiTexPS(emojifile, emojiflags);
                // The current EMOJI_FONT is passed in, and the returned resource replaces it.
                EMOJI_FONT = (VResFont)renderer.ResourceManager.GetResource(this, EMOJI_FONT, EmojiTexRG.SINGLETON, ps, device);

                // This only happens in design mode when no emoji definitions exist. The first
                // warning across all instances pops up in the designer; later ones are logged with
                // VPopup.Never.
                if (VRenderer.DesignMode && !UnicodeEmojiCollection.HasEmojisDefined)
                {
                    VPopup popup = VPopup.Never;
                    if (!EmojiWarningShown)
                    {
                        popup = VPopup.DesignOnly;
                        EmojiWarningShown = true;
                    }
                    VLog.Warning(this, global::SR.E21514, popup);
                }
            }
            if ((groups & B) != 0)
            {
                // Resolves Font through the project's Typeface presets. The as-cast yields null
                // for any preset that is not a VTypeface2.
                var typeface = UriManagerEx.GetProjectFile(renderer.UriManager).Config.Fonts.FontPresets[VFontPresetType.Typeface].Lookup(Font) as VTypeface2;
                VResWindowsFontPS winFontPS = new VResWindowsFontPS(typeface);
                resWinFont = (VResWindowsFont)renderer.ResourceManager.GetResource(this, resWinFont, VResWindowsFontRG.SINGLETON, winFontPS);
                if (resWinFont.IsValid)
                {
                    // Help typefaces use the __HELP__ character sets; all other typefaces use the
                    // character sets of the local machine's culture.
                    FontMetricsPS metricPS = new FontMetricsPS(resWinFont, typeface.IsHelp ? CharacterSets.__HELP__ : MachineManager.Local.MachineConfig.Culture.CharSets);
                    resFontMetrics = (VResFontMetrics)renderer.ResourceManager.GetResource(this, resFontMetrics, FontMetricsRG.SINGLETON, metricPS);
                }
                else
                {
                    // With an invalid font the metrics are cleared. A later pass with only C then
                    // skips layout, but a pass with A still lays out with a null metrics entry.
                    VLog.Error(this, string.Format(global::SR.E21515, this.Font), VPopup.Never);
                    resFontMetrics = null;
                }
                // b is added whenever B was processed, whether or not the font turned out valid.
                groups |= b;
            }
            if ((groups & A) != 0 || ((groups & C) != 0 && resFontMetrics != null))
            {
                bool bIndValuesChanged = false;
                char alignChar = '\0';
                // For example, ":=" gives ':', while a null or empty AlignCharacter leaves
                // alignChar at '\0'.
                if (_AlignCharacter.Value != null && _AlignCharacter.Value.Length > 0)
                {
                    alignChar = _AlignCharacter.Value.Substring(0, 1).ToCharArray()[0];
                }
                var wt = (WrapType)_TextWrapping.Value;
                // The check only runs when the wrap type differs from the last one seen. Switching
                // from Word to Character on Linux warns once; staying on Character does not warn
                // again.
                if (prevWraptype != wt)
                {
                    prevWraptype = wt;
                    if (Zalrafen.License.LicInfo.OS.OperatingSystem == Zalrafen.License.OS.Linux && wt == WrapType.Character)
                    {
                        VLog.Warning(this, global::SR.E21516, VPopup.DesignOnly);
                    }
                }
                // This is the display text: the raw text, or the stripped and decoded text when
                // TreatAsXML is set. Everything below measures and cuts this string, not the raw
                // Text.
                String textValue = GetTextValue();
                // The emoji size and side bearing are turned into fractions here, and negative
                // line spacing, width and height become 0. For example, EmojisSize 80 becomes 0.8
                // and a Width of -5 becomes 0.
                var blockText = new BlockTextEnriched.TextAdvPS(new StringEnriched(textValue),
                                                                new VResFontMetrics[] { resFontMetrics },
                                                                _CharSpacing.Value,
                                                                _LineSpacing.Value < 0 ? 0 : _LineSpacing.Value,
                                                                (VStringAlignment)_LineAlignment.Value,
                                                                (VerticalTextAlignment)_TextAlignment.Value,
                                                                _Kerning.Value,
                                                                wt,
                                                                Math.Max(0, _Width.Value),
                                                                Math.Max(0, _Height.Value),
                                                                (BoundingBoxDefinition)_BoundingBox.Value,
                                                                _RightToLeft.Value,
                                                                (MonospaceType)_Monospace.Value,
                                                                _MonospaceWidth.Value,
                                                                alignChar,
	                                                            _HandleEmojis.Value,
                                                                _EmojisSize.Value / 100f,
                                                                _EmojisYOffset.Value,
                                                                _EmojisSideBearing.Value / 100f);
                // The current TextSource resource is passed along with the new parameters. If
                // storing the result makes SetValue return true, b is added.
                var resText = (VResText)renderer.ResourceManager.GetResource(this, (VResText)_TextSource.Value, BlockTextEnriched.TXRG.SINGLETON, blockText);
                if (_TextSource.SetValue(resText)) groups |= b;
                if (resText.IsValid)
                {
                    VText result = resText.Text;
                    // Each output's SetValue result is ORed into the flag, so a single changed
                    // output is enough to add a.
                    bIndValuesChanged |= _FollowUpBaseLine.SetValue(result.FollowUpBaseLine);
                    // For example, LowLeftFront (0, -0.2) and UpRightRear (3, 0.8) give X 0, Y
                    // 0.8, width 3 and height 1.0, each multiplied by VFONT_CHAR_SIZE_REF.
                    bIndValuesChanged |= _BoundingBoxX.SetValue(result.LowLeftFront.X * VFont.VFONT_CHAR_SIZE_REF);
                    bIndValuesChanged |= _BoundingBoxY.SetValue(result.UpRightRear.Y * VFont.VFONT_CHAR_SIZE_REF);
                    bIndValuesChanged |= _BoundingBoxWidth.SetValue((result.UpRightRear.X - result.LowLeftFront.X) * VFont.VFONT_CHAR_SIZE_REF);
                    bIndValuesChanged |= _BoundingBoxHeight.SetValue((result.UpRightRear.Y - result.LowLeftFront.Y) * VFont.VFONT_CHAR_SIZE_REF);
                    String strText = textValue;
                    // The text is only split when a width or height limit exists and there is text
                    // to split. Otherwise all three usage outputs are cleared.
                    if ((_Height.Value > 0 || _Width.Value > 0) && strText != null && strText.Length > 0)
                    {
                        // The consumed prefix is cut from the display text using the character
                        // count the layout reports, so the count must fit within the display
                        // string's length.
                        bIndValuesChanged |= _Consumed.SetValue(strText.Substring(0, result.ConsumedSourceChars));
                        strText = strText.Substring(result.ConsumedSourceChars, strText.Length - result.ConsumedSourceChars);
                        // For example, "Hello world" with 6 consumed characters gives Consumed
                        // "Hello " and Remained "world". A rest of "\r\nNext" trims to "Next".
                        strText = strText.TrimStart(' ', '\r', '\n');
                        bIndValuesChanged |= _Remained.SetValue(strText);
                        bIndValuesChanged |= _RemainderExists.SetValue((strText.Length > 0));
                    }
                    else
                    {
                        bIndValuesChanged |= _Consumed.SetValue("");
                        bIndValuesChanged |= _Remained.SetValue("");
                        bIndValuesChanged |= _RemainderExists.SetValue(false);
                    }
                }
                else
                {
                    // An invalid layout sets every measurement to 0 and reports the whole display
                    // text as remaining.
                    bIndValuesChanged |= _FollowUpBaseLine.SetValue(0);
                    bIndValuesChanged |= _BoundingBoxX.SetValue(0);
                    bIndValuesChanged |= _BoundingBoxY.SetValue(0);
                    bIndValuesChanged |= _BoundingBoxWidth.SetValue(0);
                    bIndValuesChanged |= _BoundingBoxHeight.SetValue(0);
                    bIndValuesChanged |= _Consumed.SetValue("");
                    // The remainder uses the display text, with XML already stripped, like the
                    // valid branch.
                    String strText = textValue;
                    bIndValuesChanged |= _Remained.SetValue(strText);
                    // A null or empty display text leaves nothing remaining.
                    if (strText != null && strText.Length > 0)
                    {
                        bIndValuesChanged |= _RemainderExists.SetValue(true);
                    }
                    else
                    {
                        bIndValuesChanged |= _RemainderExists.SetValue(false);
                    }
                }
                // a is added only when at least one output's SetValue returned true.
                if (bIndValuesChanged) groups |= a;
            }

            return groups;
        }

        /// <summary>
        /// Matches '&lt;' non-greedily up to the nearest '&gt;', across line breaks. GetTextValue
        /// uses it to remove tags.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex stripTag = new System.Text.RegularExpressions.Regex(@"<(.|\n)+?>");

        /// <summary>
        /// With TreatAsXML set, null becomes "", tags are removed first and entities are decoded
        /// second. So "&lt;b&gt;A &amp;amp; B&lt;/b&gt;" gives "A &amp; B", while
        /// "&amp;lt;i&amp;gt;" comes out as the literal "&lt;i&gt;". Without TreatAsXML the raw
        /// value is returned unchanged, and it can be null.
        /// </summary>
        private string GetTextValue()
        {
            var ret = _Text.Value;
            if (_TreatAsXML.Value)
            {
                if (ret == null) ret = "";
                ret = System.Web.HttpUtility.HtmlDecode(stripTag.Replace(ret, ""));
            }

            return ret;
        }


        /// <summary>
        /// Uses the icon from the font metrics when the metrics are valid and provide one, and the
        /// class icon otherwise.
        /// </summary>
        public System.Drawing.Image GetImage(Zalrafen.Kernel.CModel.IClassIconProvider classIconProvider, Zalrafen.Kernel.Gfx.VRenderer renderer)
        {
            if (resFontMetrics != null && resFontMetrics.IsValid)
            {
                Bitmap nImage = resFontMetrics.Icon;
                if (nImage != null) return nImage;
            }
            return classIconProvider.GetClassIcon(GetType());
        }

        /// <summary>
        /// The optimization context gets an empty array. Otherwise the only URI reported is that of
        /// the resolved typeface, and null is returned when the typeface does not resolve or has no
        /// URI.
        /// </summary>
        System.Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
        {
            if (context == VModule.OptimizationContext)
                return new Uri[0];

            var typFace = UriManagerEx.GetProjectFile(uriManager).Config.Fonts.FontPresets[VFontPresetType.Typeface].Lookup(Font) as VTypeface2;

            if (typFace == null)
                return null;

            var uri = typFace.ToUri();
            if (uri == null)
                return null;

            return new Uri[] { uri };
        }

        public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
        {
            throw new NotImplementedException("SetNewUri");
        }
        #region IManagedCategories Members
        /// <summary>
        /// Reports that categories can be sorted; COLLAPSED and SORTED below supply the category
        /// lists.
        /// </summary>
        public bool CanSort { get { return true; } }
        public string[] GetDefaultCollapsed()
        {
            return COLLAPSED;
        }
        public string[] GetSortedCats()
        {
            return SORTED;
        }
        #endregion

        /// <summary>
        /// These strings have to match the VCategory names on the properties exactly, and
        /// Localizable(false) marks them as not to be translated.
        /// </summary>
        [System.ComponentModel.Localizable(false)]
        static readonly string[] COLLAPSED = new string[] { "Extended Layout", "Emojis" };

        [System.ComponentModel.Localizable(false)]
        static readonly string[] SORTED = new string[] { "Font", "Layout", "Extended Layout", "Emojis", "Text" };

        /// <summary>
        /// Texts under 256 characters are shown whole; longer ones are cut to 256 characters plus
        /// "...". A 300-character text therefore shows 259 characters, and a text of exactly 256
        /// also gets the suffix. A null or empty text falls back to the base tooltip.
        /// </summary>
        public override string GetToolTip()
        {
            if (!String.IsNullOrEmpty(_Text.Value)) 
            {
                if (_Text.Value.Length < 256) return _Text.Value;
                return string.Format("{0}...", _Text.Value.Substring(0, 256));
            }

            return base.GetToolTip();
        }
    }
}
