/*
 * Renders text from distance-field glyph textures and describes how each text layer is styled. The
 * constructor turns the native glyph records into VTextureGlyphInfo entries and a map from glyph
 * id to entry index. SetShaders reads the layer picked by DFShaderParams.renderLayer and sets the
 * GfxState shader constants and material from it. DrawCharacters packs one instance per drawable
 * character into a geometry buffer, groups the instances by texture page and issues a single
 * multi-draw. DrawText replays the prepared batches of a VResStaticFont. DrawCharacters stores
 * each character's final matrix in currentWorld, which WorldMatrix and ApplyWorld then expose.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Media;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using static Zalrafen.Fonts.NativeFontGen;

namespace Zalrafen.Fonts
{
    [System.ComponentModel.Localizable(false)]
    public partial class VAdv2DTextureFont : VFont, IAbsWorld
    {
        #region DF Shader Parameters

        /// <summary>
        /// Holds the layer list for one text and the index of the layer being drawn; SetShaders,
        /// DrawCharacters and DrawText each read Layers[renderLayer].
        /// </summary>
        [System.ComponentModel.Localizable(false)]
        public class DFShaderParams : IShaderParams
        {
            /// <summary>
            /// Lower bound for the divisors and the halo power in SetShaders, so that a zero blur
            /// or width never divides by zero.
            /// </summary>
            public const float Epsilon = 0.000001f;

            public const int MaxLayers = 4;

            /// <summary>
            /// Binary 11 covers the four style values 0..3; the flags 4, 8 and 16 lie in bits above
            /// this mask.
            /// </summary>
            public const int ShaderStyleMask = 3;

            /// <summary>
            /// One more than the largest combined value: 3 + 4 + 8 + 16 = 31.
            /// </summary>
            public const int ShaderMax = 32;
            public const int ShaderStyleBallon = 0;
            public const int ShaderStyleOutline = 1;
            public const int ShaderStyleHalo = 2;
            public const int ShaderStyleIllegal = 3;
            public const int ShaderIsoPower = 4;
            public const int ShaderTexture = 8;
            public const int ShaderLight = 16;

            /// <summary>
            /// Index into Layers; no check keeps it inside the array, so a value outside it throws
            /// when a layer is read.
            /// </summary>
            public int renderLayer;
            DFLayer[] layers = new DFLayer[MaxLayers];

            public DFLayer[] Layers
            {
                get { return layers; }
                // Only the length is checked, so an array shorter than MaxLayers is also accepted.
                set
                {
                    if (value.Length > MaxLayers)
                    {
                        throw new ArgumentException("Max. " + MaxLayers + " Layers allowed", "Layers");
                    }
                    layers = value;
                }
            }
        }

        #endregion


        #region Enums

        public enum DFLayerStyle
        {
            /// <summary>
            /// no style
            /// </summary>
            None = 0,

            /// <summary>
            /// plain (solid color)
            /// </summary>
            Plain = 1,

            /// <summary>
            /// balloon (ideal to indicate selection)
            /// </summary>
            Ballon = 2,

            /// <summary>
            /// letters with an outline
            /// </summary>
            Outline = 3,

            /// <summary>
            /// a half-glow effect
            /// </summary>
            Halo = 4,

            /// <summary>
            /// Used only for Master layer
            /// </summary>
            [System.ComponentModel.Browsable(false)]
            FirstPlain = -1,
        }

        public enum Texturing
        {
            /// <summary>
            /// no texturing
            /// </summary>
            None = 0,
            /// <summary>
            /// texturing of letters (vectorized font)
            /// </summary>
            Textured = 1,
        }

        #endregion


        #region DF Shader Layer

        public struct DFLayer
        {
            /// <summary>
            /// Default struct: Style None, all-zero color, position and floats, TextureMode None.
            /// </summary>
            public static DFLayer Empty = new DFLayer();
            public static DFLayer None = new DFLayer(DFLayerStyle.None, new SlimDX.Color4(System.Drawing.Color.White), SlimDX.Vector3.Zero);
            /// <summary>
            /// The only preset that uses FirstPlain; it enables texturing, and ToString/ParseString
            /// write only its X/Y position and texture mode.
            /// </summary>
            public static DFLayer MasterPlain = new DFLayer(DFLayerStyle.FirstPlain, new SlimDX.Color4(System.Drawing.Color.White), SlimDX.Vector3.Zero, Texturing.Textured);
            public static DFLayer Plain = new DFLayer(DFLayerStyle.Plain, new SlimDX.Color4(System.Drawing.Color.White), SlimDX.Vector3.Zero);
            /// <summary>
            /// Yellow outline with Strength 2 and no blur or start offset.
            /// </summary>
            public static DFLayer Outline = new DFLayer(DFLayerStyle.Outline, new SlimDX.Color4(System.Drawing.Color.Yellow), SlimDX.Vector3.Zero, 0.0f, 2, 0.0f);

            /// <summary>
            /// Picks the branch SetShaders takes; None makes SetShaders return before it touches
            /// any state.
            /// </summary>
            public DFLayerStyle Style;
            public SlimDX.Color4 Color;
            public float StartOffset;
            public float Strength;
            public float Blur;
            public SlimDX.Vector3 Position;
            public Texturing TextureMode;

            /// <summary>
            /// Sets offset, strength and blur to zero; the extra overload exists because Texturing
            /// cannot be passed positionally here without also giving the three floats.
            /// </summary>
            public DFLayer(DFLayerStyle style, SlimDX.Color4 color, SlimDX.Vector3 position, Texturing texMode)
            {
                Style = style;
                Color = color;
                Position = position;
                StartOffset = 0.0f;
                Strength = 0.0f;
                Blur = 0.0f;
                TextureMode = texMode;
            }

            public DFLayer(DFLayerStyle style, SlimDX.Color4 color, SlimDX.Vector3 position, float startOffset = 0.0f, float strength = 0.0f, float blur = 0.0f, Texturing texMode = Texturing.None)
            {
                this.Style = style;
                this.Color = color;
                this.Position = position;
                this.StartOffset = startOffset;
                this.Strength = strength;
                this.Blur = blur;
                this.TextureMode = texMode;
            }

            /// <summary>
            /// Compares all seven fields, with exact float equality; the cast throws
            /// InvalidCastException if obj is not a DFLayer.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null)
                {
                    return false;
                }
                var other = (DFLayer) obj;
                return this.Style == other.Style &&
                       this.Color == other.Color &&
                       this.StartOffset == other.StartOffset && this.Strength == other.Strength && this.Blur == other.Blur
                       && this.Position == other.Position && this.TextureMode == other.TextureMode;
            }

            /// <summary>
            /// Uses only Style and Color, both of which Equals compares, so layers that are equal
            /// always share a hash.
            /// </summary>
            public override int GetHashCode()
            {
                return ((int) Style) | Color.ToArgb();
            }

            /// <summary>
            /// Writes the space-separated form that ParseString reads back, e.g. "Outline
            /// (255;255;255;0) 0 2 0 (0;0;0) None". None gives an empty string, and FirstPlain
            /// gives only " (x;y) mode".
            /// </summary>
            public override string ToString()
            {
                string ret = "";
                // Both None and FirstPlain are excluded here, so only the real styles write the
                // full seven tokens.
                if ((int) Style != 0 && (int) Style != (int) DFLayerStyle.FirstPlain)
                {
                    ret += string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", Style);
                    // The color is written as semicolons with no spaces, so it stays one token
                    // when ParseString splits on spaces.
                    ret += string.Format(System.Globalization.CultureInfo.InvariantCulture, " ({0})", this.ToARGBString());
                    ret += string.Format(System.Globalization.CultureInfo.InvariantCulture, " {0}", StartOffset);
                    ret += string.Format(System.Globalization.CultureInfo.InvariantCulture, " {0}", Strength);
                    ret += string.Format(System.Globalization.CultureInfo.InvariantCulture, " {0}", Blur);
                    ret += string.Format(System.Globalization.CultureInfo.InvariantCulture, " ({0};{1};{2})", Position.X, Position.Y, Position.Z);
                    ret += string.Format(System.Globalization.CultureInfo.InvariantCulture, " {0}", TextureMode);
                }
                else if ((int) Style == (int) DFLayerStyle.FirstPlain)
                {
                    // The leading space is removed by the Trim in ParseString, which leaves
                    // exactly two tokens and selects its FirstPlain branch.
                    ret += string.Format(System.Globalization.CultureInfo.InvariantCulture, " ({0};{1})", Position.X, Position.Y);
                    ret += string.Format(System.Globalization.CultureInfo.InvariantCulture, " {0}", TextureMode);
                }
                return ret;
            }

            /// <summary>
            /// Get table values of properties
            /// </summary>
            /// <returns></returns>
            public string ToARGBString()
            {
                string ret = "";
                // ToArgb packs alpha, red, green and blue from the high byte down, so the bytes
                // are written in that order.
                var temp = this.Color.ToArgb();
                byte a = (byte) ((temp >> 24) & 255);
                byte b = (byte) ((temp >> 16) & 255);
                byte c = (byte) ((temp >> 8) & 255);
                byte d = (byte) (temp & 255);
                // Opaque yellow (alpha 255, red 255, green 255, blue 0) gives "255;255;255;0".
                ret = a + ";" + b + ";" + c + ";" + d;
                return ret;
            }

            /// <summary>
            /// Get table values of properties
            /// </summary>
            /// <returns></returns>
            public static SlimDX.Color4 FromARGBString(string argb)
            {
                // Null, empty or any field count other than 3 or 4 gives the default Color4.
                if (string.IsNullOrEmpty(argb))
                {
                    return new SlimDX.Color4();
                }
                var vals = argb.Split(';');
                // ARGB
                if (vals.Length == 4)
                {
                    int temp = 0;
                    byte a = 0;
                    byte b = 0;
                    byte c = 0;
                    byte d = 0;
                    // A field that fails to parse becomes 0, because TryParse sets its out value
                    // to zero on failure.
                    byte.TryParse(vals[0], out a);
                    byte.TryParse(vals[1], out b);
                    byte.TryParse(vals[2], out c);
                    byte.TryParse(vals[3], out d);

                    // For alpha 128 or more the shift sets the sign bit; the int still carries the
                    // right bit pattern, e.g. "255;255;0;0" gives 0xFFFF0000.
                    temp = (a << 24) + (b << 16) + (c << 8) + d;
                    return new SlimDX.Color4(temp);
                }
                // RGB
                if (vals.Length == 3)
                {
                    // Three fields are read as red, green and blue, and alpha is fixed at 255.
                    int temp = 0;
                    int a = 255;
                    int b = 0;
                    int c = 0;
                    int d = 0;
                    int.TryParse(vals[0], out b);
                    int.TryParse(vals[1], out c);
                    int.TryParse(vals[2], out d);

                    temp = (a << 24) + (b << 16) + (c << 8) + d;
                    return new SlimDX.Color4(temp);
                }
                return new SlimDX.Color4();
            }

            /// <summary>
            /// Reads the string form written by ToString into this struct and changes only the
            /// fields it reaches; blank input leaves every field as it was.
            /// </summary>
            internal void ParseString(string p)
            {
                if (string.IsNullOrWhiteSpace(p))
                    return;

                var sVals = p.Trim().Split(' ');
                // Three or more tokens are read as the full form: style, color, start offset,
                // strength, blur, position and an optional texture mode.
                if (sVals.Length > 2)
                {
                    // Indexes 3 to 5 are read without a length check; an IndexOutOfRangeException
                    // from a short list is swallowed by the catch, and fields already parsed keep
                    // their new values.
                    try
                    {
                        // If the style name does not parse, Enum.TryParse leaves Style at its
                        // default, None, which SetShaders skips.
                        if (Enum.TryParse(sVals[0], true, out Style))
                        {
                        }
                        // Strips the parentheses that ToString puts around the ARGB token.
                        var arg = sVals[1].Replace("(", "").Replace(")", "");
                        this.Color = FromARGBString(arg);
                        if (float.TryParse(sVals[2], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out this.StartOffset)) { }
                        if (float.TryParse(sVals[3], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out this.Strength)) { }
                        if (float.TryParse(sVals[4], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out this.Blur)) { }
                        var vals = sVals[5].Replace("(", "").Replace(")", "").Split(';');
                        // Position is replaced only when exactly three values are present; any
                        // other count keeps the old position.
                        if (vals != null && vals.Length == 3)
                        {
                            float x;
                            float.TryParse(vals[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out x);
                            float y;
                            float.TryParse(vals[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out y);
                            float z;
                            float.TryParse(vals[2], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out z);
                            Position = new SlimDX.Vector3(x, y, z);
                        }
                        // The texture mode is the seventh token and may be left out, in which case
                        // TextureMode is unchanged.
                        if (sVals.Length > 6)
                        {
                            if (Enum.TryParse(sVals[6], true, out this.TextureMode))
                            {
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (sVals.Length == 2)
                {
                    // Two tokens can only come from the FirstPlain form written by ToString, so
                    // the style is set directly and not parsed.
                    Style = DFLayerStyle.FirstPlain;
                    var vals = sVals[0].Replace("(", "").Replace(")", "").Split(';');
                    // FirstPlain stores only X and Y, so Z is reset to 0.
                    if (vals != null && vals.Length == 2)
                    {
                        float x;
                        float.TryParse(vals[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out x);
                        float y;
                        float.TryParse(vals[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out y);
                        Position = new SlimDX.Vector3(x, y, 0.0f);
                    }
                    if (Enum.TryParse(sVals[1], true, out this.TextureMode))
                    {
                    }
                }
                else
                {
                    // A single token cannot be either written form, so the layer is turned off.
                    Style = DFLayerStyle.None;
                }
            }

            /// <summary>
            /// Writes the seven fields as attributes using invariant converters, so the text does
            /// not depend on the current culture; the color uses the semicolon ARGB form.
            /// </summary>
            internal void ToXML(System.Xml.XmlDocument doc, System.Xml.XmlNode node)
            {
                node.Attributes.Append(doc.CreateAttribute("Style")).InnerText = System.ComponentModel.TypeDescriptor.GetConverter(this.Style).ConvertToInvariantString(this.Style);
                node.Attributes.Append(doc.CreateAttribute("Color")).InnerText = this.ToARGBString();
                node.Attributes.Append(doc.CreateAttribute("StartOffset")).InnerText = System.ComponentModel.TypeDescriptor.GetConverter(this.StartOffset).ConvertToInvariantString(this.StartOffset);
                node.Attributes.Append(doc.CreateAttribute("Strength")).InnerText = System.ComponentModel.TypeDescriptor.GetConverter(this.Strength).ConvertToInvariantString(this.Strength);
                node.Attributes.Append(doc.CreateAttribute("Blur")).InnerText = System.ComponentModel.TypeDescriptor.GetConverter(this.Blur).ConvertToInvariantString(this.Blur);
                node.Attributes.Append(doc.CreateAttribute("Position")).InnerText = System.ComponentModel.TypeDescriptor.GetConverter(this.Position).ConvertToInvariantString(this.Position);
                node.Attributes.Append(doc.CreateAttribute("TextureMode")).InnerText = System.ComponentModel.TypeDescriptor.GetConverter(this.TextureMode).ConvertToInvariantString(this.TextureMode);
            }

            /// <summary>
            /// Reads the attributes written by ToXML; missing attributes keep the default-struct
            /// values, and a malformed value throws from the type converter.
            /// </summary>
            internal static DFLayer FromXML(System.Xml.XmlNode n)
            {
                var returnobject = new DFLayer();
                var att = n.Attributes["Style"];
                if (att != null)
                {
                    returnobject.Style = (DFLayerStyle) System.ComponentModel.TypeDescriptor.GetConverter(typeof (DFLayerStyle)).ConvertFromInvariantString(att.Value);
                }
                att = n.Attributes["Color"];
                if (att != null)
                {
                    // Uses FromARGBString, the same semicolon format that ToXML writes through
                    // ToARGBString.
                    returnobject.Color = DFLayer.FromARGBString(att.Value);
                }
                att = n.Attributes["StartOffset"];
                if (att != null)
                {
                    returnobject.StartOffset = (float) System.ComponentModel.TypeDescriptor.GetConverter(typeof (float)).ConvertFromInvariantString(att.Value);
                }
                att = n.Attributes["Strength"];
                if (att != null)
                {
                    returnobject.Strength = (float) System.ComponentModel.TypeDescriptor.GetConverter(typeof (float)).ConvertFromInvariantString(att.Value);
                }
                att = n.Attributes["Blur"];
                if (att != null)
                {
                    returnobject.Blur = (float) System.ComponentModel.TypeDescriptor.GetConverter(typeof (float)).ConvertFromInvariantString(att.Value);
                }
                att = n.Attributes["Position"];
                if (att != null)
                {
                    returnobject.Position = (SlimDX.Vector3) System.ComponentModel.TypeDescriptor.GetConverter(typeof (SlimDX.Vector3)).ConvertFromInvariantString(att.Value);
                }
                att = n.Attributes["TextureMode"];
                if (att != null)
                {
                    returnobject.TextureMode = (Texturing) System.ComponentModel.TypeDescriptor.GetConverter(typeof (Texturing)).ConvertFromInvariantString(att.Value);
                }
                return returnobject;
            }
        }

        #endregion

        /// <summary>
        /// One per-character instance record; the sequential layout keeps field order and size for
        /// the InstMatrix | InstColor | InstUV vertex format in DrawCharacters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ivertex
        {
            /// <summary>
            /// Three matrix columns written as rows (M11, M21, M31, M41 and so on), so each row
            /// carries one output axis plus its translation.
            /// </summary>
            public Vector4 matx;
            public Vector4 maty;
            public Vector4 matz;

            public uint color;
            public Vector2 fontTex;
        }

        private static int[] FaceAdv = new[] { 0, 4, 1, 1, 4, 5 };

        #region fields and properties

        private bool initialized;

        /// <summary>
        /// Shared geometry holding all glyphs; every batch in DrawCharacters points at it and
        /// selects glyphs through per-instance subset indexes.
        /// </summary>
        private GeometryHandle allcharsGeo = new GeometryHandle();

        /// <summary>
        /// Reused across DrawCharacters calls and reallocated only when a call needs more entries
        /// than they hold.
        /// </summary>
        private MultiDrawBatch[] multiDrawBatch;
        private int[] multiDrawSubset;

        /// <summary>
        /// Matrix of the last character placed by DrawCharacters; WorldMatrix and ApplyWorld read
        /// it.
        /// </summary>
        SlimDX.Matrix currentWorld;

        private Zalrafen.Kernel.Gfx.VTexture[] textures;
        /// <summary>
        /// Glyph id to index in glyphInfos; DrawCharacters looks characters up here and skips any
        /// without an entry.
        /// </summary>
        private Dictionary<int, int> glyphToGlyphInfoMap = new Dictionary<int, int>();
        private VTextureGlyphInfo[] glyphInfos;
        DistanceFieldPara dfParam;
        GlyphTypeface glyphTypeface;

        public VTextureGlyphInfo[] GlyphInfos { get { return glyphInfos; } }
        public DistanceFieldPara DistanceFieldParams { get { return dfParam; } }
        public GlyphTypeface GlyphTypeface { get { return glyphTypeface; } }
        public Dictionary<int, int> GlyphToGlyphInfoMap { get { return glyphToGlyphInfoMap; } }

        #endregion


        /// <summary>
        /// Validates the inputs, sets the font scale and builds one VTextureGlyphInfo per native
        /// glyph, recording the id-to-index map as it goes.
        /// </summary>
        internal VAdv2DTextureFont(Zalrafen.Kernel.Gfx.VTexture[] textures, DistanceFieldPara dfParam, GlyphInfo[] nGlyphInfos, GlyphTypeface glyphTypeface, float vFontToFontRatio)
        {
            // An empty array is rejected with the same ArgumentNullException as null.
            if (textures == null || textures.Length == 0)
            {
                throw new ArgumentNullException("textures", "Textures for 2D Font must be specified!");
            }
            if (nGlyphInfos == null || nGlyphInfos.Length == 0)
            {
                throw new ArgumentNullException("nativeGlyphInfos", "Glyph information for 2D Font must be specified!");
            }
            if (glyphTypeface == null)
            {
                throw new ArgumentNullException("glyphTypeface", "GlyphTypeface for 2D Font must be specified!");
            }

            // Scales the given ratio by 128/96, e.g. 1.5 gives 2.0, and ScaleToRef then becomes
            // VFONT_CHAR_SIZE_REF / 2.0.
            VFontToFontRatio = (vFontToFontRatio * 128.0f) / 96.0f;
            ScaleToRef = VFONT_CHAR_SIZE_REF / VFontToFontRatio;

            this.textures = textures;
            this.dfParam = dfParam;
            this.glyphTypeface = glyphTypeface;

            var nCount = nGlyphInfos.Length;
            glyphInfos = new VTextureGlyphInfo[nCount];
            for (int i = 0; i < nCount; i++)
            {
                // Each glyph is placed with a page size of 2048; SetShaders divides the steepness
                // by the same 2048.
                glyphInfos[i] = new VTextureGlyphInfo(nGlyphInfos[i].TexturePage, 2048,
                                                           nGlyphInfos[i].PosX, nGlyphInfos[i].PosY,
                                                           nGlyphInfos[i].SizeX, nGlyphInfos[i].SizeY,
                                                           nGlyphInfos[i].OffsetX, nGlyphInfos[i].OffsetY);
                // Dictionary.Add throws ArgumentException if two native glyphs share an Id, which
                // stops the constructor.
                glyphToGlyphInfoMap.Add(nGlyphInfos[i].Id, i);
            }

        }

        /// <summary>
        /// Disposes every texture, clears the reference so GetMemoryUsage sees null, and destroys
        /// the shared glyph geometry before the base cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (textures != null)
                {
                    foreach (var texture in textures)
                        texture.Dispose();
                }

                textures = null;

                allcharsGeo.Destroy();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Turns the selected layer into GfxState shader values and the material color; an offset
        /// is a distance-field value that is clamped into [-MaxInside, MaxOutside] and divided by
        /// the steepness before it is subtracted from the iso value.
        /// </summary>
        public override void SetShaders(VDevice device, IShaderParams shaderParams, ref SlimDX.Matrix MS2WS, VText textToRender)
        {
            DFShaderParams DFSparams = shaderParams as DFShaderParams;
            DFLayer thislayer = DFSparams.Layers[DFSparams.renderLayer];

            // Texturing is turned off for any layer whose TextureMode is None.
            device.GfxState.FontDisableTextures = (thislayer.TextureMode == Texturing.None);

            float steep = dfParam.Steepness;
            DFLayerStyle ls = thislayer.Style;

            float clampMin;
            float clampMax;
            float clampWidth;
            float clampHalfWidth;

            float p;

            switch (ls)
            {
                // Returns before the steepness and material are written, so GfxState keeps
                // whatever values it held before.
                case DFLayerStyle.None:
                    return;

                case DFLayerStyle.FirstPlain:
                case DFLayerStyle.Plain:

                    // No Postprocessing

                    device.GfxState.FontShaderSub = dfParam.IsoValue;
                    device.GfxState.FontShaderMul = steep / Math.Max(0, DFShaderParams.Epsilon);
                    device.GfxState.FontShaderWidth = 0.0f;
                    device.GfxState.FontShaderPower = 1.0f;
                    device.GfxState.FontMode = AdvancedFontMode.Advanced;
                    break;

                case DFLayerStyle.Ballon:
                    // Example with MaxInside 4, MaxOutside 6 and Blur 2: the range starts as [-4,
                    // 6], and the width 2 shrinks it by half a width at each end to [-3, 5].
                    clampMin = -dfParam.MaxInside;
                    clampMax = dfParam.MaxOutside;

                    clampWidth = clamp(thislayer.Blur, 0, clampMax - clampMin);
                    clampMax -= (clampWidth / 2);
                    clampMin += (clampWidth / 2);

                    // The start offset is clamped into the shrunk range, so a StartOffset of 8
                    // becomes 5 and the sub value becomes IsoValue - 5/steep.
                    clampHalfWidth = clamp(thislayer.StartOffset, clampMin, clampMax);

                    device.GfxState.FontShaderSub = dfParam.IsoValue - (clampHalfWidth / steep);
                    device.GfxState.FontShaderMul = steep / Math.Max(clampWidth, DFShaderParams.Epsilon);
                    device.GfxState.FontShaderWidth = 0.0f;
                    device.GfxState.FontShaderPower = 1.0f;
                    device.GfxState.FontMode = AdvancedFontMode.Advanced;
                    break;

                case DFLayerStyle.Outline:
                    clampMin = -dfParam.MaxInside;
                    clampMax = dfParam.MaxOutside;

                    // First the range shrinks by half the blur width at each end, as for Ballon;
                    // with the values above it becomes [-3, 5].
                    clampWidth = clamp(thislayer.Blur, 0, clampMax - clampMin);
                    clampMax -= (clampWidth / 2);
                    clampMin += (clampWidth / 2);

                    // Next it shrinks by half the strength at each end: Strength 4 gives a half
                    // width of clamp(4, 0, 8)/2 = 2, so the range becomes [-1, 3], and StartOffset
                    // is clamped into it.
                    clampHalfWidth = clamp(thislayer.Strength, 0, clampMax - clampMin) / 2;
                    clampMax -= (clampHalfWidth);
                    clampMin += (clampHalfWidth);

                    p = clamp(thislayer.StartOffset, clampMin, clampMax);

                    device.GfxState.FontShaderSub = dfParam.IsoValue - (p / steep);
                    device.GfxState.FontShaderMul = steep / Math.Max(thislayer.Blur, DFShaderParams.Epsilon);
                    // The half width is passed in distance-field units, e.g. 2/steep, with the
                    // edge sharpness taken from the unclamped Blur.
                    device.GfxState.FontShaderWidth = clampHalfWidth / steep;
                    device.GfxState.FontShaderPower = 1.0f;
                    device.GfxState.FontMode = AdvancedFontMode.Outline;
                    break;

                case DFLayerStyle.Halo:

                    clampMin = -dfParam.MaxInside;
                    clampMax = dfParam.MaxOutside;

                    // The halo starts at the clamped offset p and reaches outward at most to
                    // MaxOutside, so its width is limited to MaxOutside - p.
                    p = clamp(thislayer.StartOffset, clampMin, clampMax);

                    clampMin = p;
                    clampWidth = clamp(thislayer.Strength, 0, clampMax - clampMin);

                    // The last term equals width/steep once width is at least Epsilon, so the sub
                    // value moves out by p plus the whole halo width.
                    device.GfxState.FontShaderSub = dfParam.IsoValue - (p / steep) - (1.0f / (steep / Math.Max(clampWidth, DFShaderParams.Epsilon)));
                    device.GfxState.FontShaderMul = steep / Math.Max(clampWidth, DFShaderParams.Epsilon);
                    device.GfxState.FontShaderWidth = 0.0f;
                    // The blur is used as an exponent, not as a width, and never drops below
                    // Epsilon.
                    device.GfxState.FontShaderPower = Math.Max(thislayer.Blur, DFShaderParams.Epsilon);
                    device.GfxState.FontMode = AdvancedFontMode.Halo;

                    break;
            }

            device.GfxState.FontShaderSteepness = steep / 2048f;

            // Material
            SlimDX.Color4 topColor;
            // With specular on, the layer color becomes the diffuse term and the top emissive is
            // kept; otherwise the layer color becomes the emissive term and the top diffuse is
            // kept.
            if (device.VRS.Material.GetTopWithSpecular())
            {
                device.GfxState.MtrlBase = new Vector3(1, 1, 1);
                device.GfxState.MtrlDiffuse = new Vector3(ref thislayer.Color);
                topColor = device.VRS.Material.GetTopEmissive();
                device.GfxState.MtrlEmissive = new Vector3(ref topColor);
            }
            else
            {
                device.GfxState.MtrlBase = new Vector3(1, 1, 1);
                device.GfxState.MtrlEmissive = new Vector3(ref thislayer.Color);
                topColor = device.VRS.Material.GetTopDiffuse();
                device.GfxState.MtrlDiffuse = new Vector3(ref topColor);
            }

            // Final alpha is the product of the three factors, e.g. 0.5 × 0.8 × 1.0 = 0.4.
            device.GfxState.MtrlAlpha = device.VRS.Material.GetTopAlpha() * thislayer.Color.Alpha * textToRender.TextAlpha;
        }

        /// <summary>
        /// Returns min when x is below it, max when x is above it, and x otherwise; if min &gt;
        /// max, a value below min still returns min.
        /// </summary>
        private static float clamp(float x, float min, float max)
        {
            if (x < min) return min;
            if (x > max) return max;
            return x;
        }

        /// <summary>
        /// Builds one instance per drawable character in [minCharIndex, maxCharIndex), starts a new
        /// batch each time the texture page changes, and draws every batch in one DrawMulti with
        /// the world baked into the instance matrices.
        /// </summary>
        public override unsafe void DrawCharacters(AbsNodeBase cacheNode, ref int cacheIndex, VText textToRender, int minCharIndex, int maxCharIndex, int texStage, VDevice vDevice, SlimDX.Matrix world, int blurLevel, bool allowVertexColor, IShaderParams dfsParams)
        {
            // Runs InitializeTextAll before the first draw, while initialized is false.
            if (!initialized)
                InitializeTextAll();
            
            var geoPara = new GeometryPara();
            geoPara.UpdatePattern = BufferUpdatePattern.Dynamic;
            geoPara.Flags = GeometryParaFlags.CacheInVB;
            geoPara.VertexFormat = VertexFormat.InstMatrix | VertexFormat.InstColor | VertexFormat.InstUV;
            geoPara.IndexFormat = IndexFormat.None;
            // Sized to maxCharIndex, which is never less than the number of instances written when
            // minCharIndex is 0 or more.
            geoPara.VertexCount = maxCharIndex;

            VChar actChar;
            SlimDX.Matrix tempMatrix;
            int actGlypInfoIndex = 0;
            bool oldMultiSampleEnabled = vDevice.GfxState.MultisampleEnable;
            Zalrafen.Kernel.Gfx.VTexture activeTexture = null;

            DFShaderParams DFSparams = dfsParams as DFShaderParams;
            DFLayer thislayer = DFSparams.Layers[DFSparams.renderLayer];

            // make sure all batches have been initialized:
            int charCount = maxCharIndex - minCharIndex;
            // There is at most one batch per instance and one instance per character, so charCount
            // entries are always enough for both arrays.
            if (multiDrawBatch == null || multiDrawBatch.Length < charCount)
            {
                multiDrawBatch = new MultiDrawBatch[charCount];
                multiDrawSubset = new int[charCount];
            }

            ivertex* pVertex = null;
            var instGeo = EngineApi.CreateGeometry();
            // If the buffer cannot be mapped, the new geometry is destroyed and nothing is drawn.
            if (!instGeo.TryBeginLoad(ref geoPara, (void**)&pVertex))
            {
                instGeo.Destroy();
                return;
            }

            int instCount = 0;
            int batch = 0;
            try
            {
                Vector4 vColor = new Vector4();

                for (int i = minCharIndex; i < maxCharIndex; i++)
                {
                    actChar = textToRender[i];
                    // Invisible characters, emoji and characters with no glyph entry are skipped,
                    // and produce neither an instance nor a batch.
                    if (actChar.IsVisible && !actChar.IsEmoji && glyphToGlyphInfoMap.TryGetValue((int)actChar.Character, out actGlypInfoIndex))
                    {
                        Zalrafen.Kernel.Gfx.VTexture currTex = textures[glyphInfos[actGlypInfoIndex].TextureIndex];
                        // Only consecutive glyphs on the same page share a batch: pages A, A, B, A
                        // give three batches with counts 2, 1 and 1.
                        if (currTex != activeTexture)
                        {
                            multiDrawBatch[batch].GeometryHandle = allcharsGeo.Handle;
                            multiDrawBatch[batch].FirstSubset = instCount;
                            multiDrawBatch[batch].FirstInstance = instCount;
                            multiDrawBatch[batch].Count = 0;
                            multiDrawBatch[batch].Texture = currTex.Handle.Handle;
                            ++batch;

                            activeTexture = currTex;
                        }

                        tempMatrix = actChar.Transformation;

                        // TransformNormal leaves out the translation, so the layer offset is
                        // rotated and scaled with the character but not moved by it.
                        SlimDX.Vector3 layerTranslate = SlimDX.Vector3.TransformNormal(thislayer.Position, tempMatrix);
                        // The character translation is scaled by VFONT_CHAR_SIZE_REF before the
                        // layer offset is added, then the result is combined with the world
                        // matrix.
                        tempMatrix.M41 = tempMatrix.M41 * VFONT_CHAR_SIZE_REF + layerTranslate.X;
                        tempMatrix.M42 = tempMatrix.M42 * VFONT_CHAR_SIZE_REF + layerTranslate.Y;
                        tempMatrix.M43 = tempMatrix.M43 * VFONT_CHAR_SIZE_REF + layerTranslate.Z;
                        SlimDX.Matrix.Multiply(ref tempMatrix, ref world, out currentWorld);


                        // The texture coordinate is the character's origin relative to the first
                        // character, scaled the same way; its Y is flipped with 1 - y on the next
                        // write.
                        SlimDX.Vector3 relPos = (actChar.Origin - textToRender.VChars[0].Origin) * VFONT_CHAR_SIZE_REF;

                        pVertex[instCount].matx.Set(currentWorld.M11, currentWorld.M21, currentWorld.M31, currentWorld.M41);
                        pVertex[instCount].maty.Set(currentWorld.M12, currentWorld.M22, currentWorld.M32, currentWorld.M42);
                        pVertex[instCount].matz.Set(currentWorld.M13, currentWorld.M23, currentWorld.M33, currentWorld.M43);

                        // Vertex color is white, so only the character's alpha changes it; the
                        // layer color comes from the material set in SetShaders.
                        vColor.Set(1.0f, 1.0f, 1.0f, actChar.Alpha);
                        pVertex[instCount].color = vColor.GetColor();

                        pVertex[instCount].fontTex.Set(relPos.X, 1.0f - (relPos.Y));

                        // Selects which glyph subset of allcharsGeo this instance draws.
                        multiDrawSubset[instCount] = actGlypInfoIndex;
                        ++instCount;
                        // The instance always belongs to the latest batch, which the texture check
                        // above has already opened.
                        multiDrawBatch[batch - 1].Count += 1;
                    }
                }
            }
            catch
            {
                // Any exception while writing cancels the load and returns before any render state
                // changes.
                instGeo.CancelLoad();
                return;
            }

            instGeo.EndLoad(instCount);
            // Sets the rendering state with instanced font texture rendering enabled:
            vDevice.GfxState.MultisampleEnable = false;
            vDevice.GfxState.FontTexInstance = true;
            vDevice.GfxState.InstanceMatrix = InstanceMatrixMode.Multiply;
            vDevice.GfxState.InstanceColor = true;
            // Identity model matrix, because each instance already carries its full world
            // transform.
            vDevice.GfxState.MtxMs2Ws = Zalrafen.Kernel.Engine.Matrix44.Identity;
            vDevice.GfxState.FontTexScale = 1;

            // Caches the render state for this node and moves cacheIndex on, so the next draw call
            // for the node uses the next slot.
            var rstat = cacheNode.SetCached(vDevice.GfxState, cacheIndex++);

            // Pins both arrays so that their addresses stay valid during DrawMulti.
            fixed (MultiDrawBatch* pBatch = multiDrawBatch)
            fixed (int* pIndex = multiDrawSubset)
            {
                var md = new MultiDrawPara();
                md.BatchCount = batch;
                md.InstanceGeometry = instGeo.Handle;
                md.TextureSlot = texStage;
                md.Format = rstat.RequiredVertexFormat;

                md.DrawMulti(pBatch, pIndex);
            }

            // Restores the multisampling and instancing state, and resets the model matrix from
            // world instead of from the value held before the call.
            vDevice.GfxState.MultisampleEnable = oldMultiSampleEnabled;
            vDevice.GfxState.FontTexInstance = false;
            vDevice.GfxState.InstanceMatrix = InstanceMatrixMode.Replace;
            vDevice.GfxState.InstanceColor = false;
            vDevice.GfxState.MtxMs2Ws = Zalrafen.Kernel.Engine.Matrix44.FromSlim(ref world);

            Zalrafen.Kernel.Engine.EngineApi.RecycleGeometry(instGeo);
        }

        /// <summary>
        /// Draws prepared batches from a VResStaticFont instead of building instances; an invalid
        /// static font draws nothing and changes no state.
        /// </summary>
        public override unsafe void DrawText(AbsNodeBase cacheNode, ref int cacheIndex, int texStage, VDevice vDevice, VResStaticFont staticFont, SlimDX.Matrix world, IShaderParams dfsParams)
        {
            if (staticFont.IsValid)
            {
                DFShaderParams DFSparams = dfsParams as DFShaderParams;
                DFLayer thislayer = DFSparams.Layers[DFSparams.renderLayer];

                // calc the new model matrix
                bool oldMultiSampleEnabled = vDevice.GfxState.MultisampleEnable;

                vDevice.GfxState.MultisampleEnable = false;

                // The layer offset is added as a plain translation before the world matrix and is
                // not rotated by per-character transforms, unlike in DrawCharacters.
                SlimDX.Matrix tempMatrix = Zalrafen.Kernel.Gfx.MatrixEx.Identity;
                tempMatrix.M41 += thislayer.Position.X;
                tempMatrix.M42 += thislayer.Position.Y;
                tempMatrix.M43 += thislayer.Position.Z;

                tempMatrix = SlimDX.Matrix.Multiply(tempMatrix, world);
                vDevice.GfxState.MtxMs2Ws = Matrix44.FromSlim(ref tempMatrix);

                // Sets the rendering state with instanced font texture rendering:
                SlimDX.Vector3 relPos = staticFont.FirstVCharTranslate * -VFONT_CHAR_SIZE_REF;

                vDevice.GfxState.FontTexOriginX = relPos.X;
                vDevice.GfxState.FontTexOriginY = 1.0f - relPos.Y;
                vDevice.GfxState.FontTexScale = 1.0f;

                var rstat = cacheNode.SetCached(vDevice.GfxState, cacheIndex++);

                int[] actGlypInfoIndices = staticFont.TexIndices;
                // Fills each batch's texture from this font's textures via TexIndices, so the
                // batches take their texture handles from this font at draw time.
                for (int i = 0; i < staticFont.multiDrawPara.BatchCount; i++)
                {
                    staticFont.multiDrawBatches[i].Texture = textures[actGlypInfoIndices[i]].Handle.Handle;
                }

                staticFont.multiDrawPara.TextureSlot = texStage;
                staticFont.multiDrawPara.Format = rstat.RequiredVertexFormat;

                fixed (MultiDrawBatch* pBatch = staticFont.multiDrawBatches)
                {
                    // Null subset pointer: DrawText passes no per-instance glyph indexes and
                    // relies on what multiDrawPara and the batches already hold.
                    staticFont.multiDrawPara.DrawMulti(pBatch, null);
                }

                vDevice.GfxState.MultisampleEnable = oldMultiSampleEnabled;
                vDevice.GfxState.MtxMs2Ws = Matrix44.FromSlim(ref world);
            }
        }

        /// <summary>
        /// Last matrix computed in DrawCharacters; it is the default matrix until DrawCharacters
        /// has placed a character.
        /// </summary>
        public SlimDX.Matrix WorldMatrix
        {
            get { return currentWorld; }
        }

        public Zalrafen.Basics.GeoSystem GetGeoSystem
        {
            get { return null; }
        }

        /// <summary>
        /// Pushes the last character's world matrix into the device state.
        /// </summary>
        public void ApplyWorld(VDevice device)
        {
            device.GfxState.SetMs2Ws(ref currentWorld);
        }

        #region IAbsWorld dependancies

        /// <summary>
        /// None of the dependency lists exist for this font; each returns null except DepBlocking,
        /// which throws.
        /// </summary>
        public AbsNodeList DepWorld { get { return null; } }
        public AbsNodeList DepView { get { return null; } }
        public AbsNodeList DepProjection { get { return null; } }
        public AbsNodeList DepViewport { get { return null; } }
        public AbsNodeList DepRenderPass { get { return null; } }
        public AbsNodeList DepShader { get { return null; } }
        public AbsNodeList DepAlpha { get { return null; } }
        public AbsNodeList DepGesture { get { return null; } }
        public AbsNodeList DepRenderSetup { get { return null; } }
        public AbsNodeList DepCamera { get { return null; } }
        public AbsNodeList DepBlocking { get { throw new NotSupportedException(); } }

        #endregion

        /// <summary>
        /// Sums the GPU memory of every texture and returns 0 once Dispose has cleared them; the
        /// geometry's MemoryUsed result is not added.
        /// </summary>
        public override uint GetMemoryUsage()
        {
            uint result = 0;
            try
            {
                unsafe
                {
                    if (textures != null)
                    {
                        for(int i = 0; i < textures.Length; ++i)
                            result += textures[i].Info.GpuMemoryUsage;

                        if (!allcharsGeo.IsNull)
                            allcharsGeo.MemoryUsed();
                    }

                }

            }
            catch
            {
                // dangerous code, returns zero worst case
            }
            // If an exception occurs, the sum reached so far is returned.
            return result;
        }
    }
}
