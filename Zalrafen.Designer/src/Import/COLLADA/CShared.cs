using System;
using System.Xml.Serialization;
using System.Drawing;
using System.Globalization;

namespace Zalrafen.Import.COLLADA
{
	/// <summary>
	/// A shading input given either as a literal colour, a texture or a parameter reference.
	/// Normally only one of the three is set.
	/// </summary>
	public class CColorTexParam
	{
		[XmlElement("color")]
		public CColor				Color;

		[XmlElement("texture")]
		public CTexture				Texture;

		[XmlElement("param")]
		public CParamRef			ParamRef;
	}

	/// <summary>
	/// A float input given either as a literal value or as a parameter reference.
	/// </summary>
	public class CFloatParam
	{
		[XmlElement("float")]
		public CFloat				Float;

		[XmlElement("param")]
		public CParamRef			ParamRef;
	}

	/// <summary>
	/// Transparent colour together with its opacity mode string and an optional float, all taken as
	/// written.
	/// </summary>
	public class CTransparent : CColorTexParam
	{
		[XmlAttribute("opaque")]
		public string				Opaque;

		[XmlElement("float")]
		public CFloat				Float;
	}

    /// <summary>
    /// The shader classes that encapsulate the built-in types: BLINN, CONSTANT, LAMBERT, and PHONG.
    /// </summary>
    public class CCommonShader
    {
        /// <summary>
        /// A non-standard extension for "emissive". "emission" is an element that specifies the color or texture of the material that is emitted,
        /// even if there are no lights shining on the object
        /// – but the object is still included in the lighting calculations for the rest of the scene.
        /// </summary>
        [XmlElement("emission")]
        public CColorTexParam Emission;

        /// <summary>
        /// A non-standard extension for "ambient". "ambient" is the color of the material when it's being hit by an ambient color.
        /// </summary>
        [XmlElement("ambient")]
        public CColorTexParam Ambient;

        /// <summary>
        /// "diffuse" is an element that specifies the color or texture of the object as evaluated by the diffuse equation (the Lambert BRDF shading term).
        /// </summary>
        [XmlElement("diffuse")]
        public CColorTexParam Diffuse;

        /// <summary>
        /// "specular" is an element that specifies the color or texture of the object as evaluated by the specular equation
        /// (the specular shading term, such as "Phong."
        /// </summary>
        [XmlElement("specular")]
        public CColorTexParam Specular;

        /// <summary>
        /// "shininess" is an element that specifies the floating point value that represents the Phong specular exponent.
        /// </summary>
        [XmlElement("shininess")]
        public CFloatParam Shininess;

        /// <summary>
        /// "reflective" is an element that specifies the color or texture that is added to all incident colors from the environment (such as the "scene" or images).
        /// </summary>
        [XmlElement("reflective")]
        public CColorTexParam Reflective;

        [XmlElement("reflectivity")]
        public CFloatParam Reflectivity;

        [XmlElement("transparent")]
        public CTransparent Transparent;

        [XmlElement("transparency")]
        public CFloatParam Transparency;

        [XmlElement("indexOfRefraction")]
        public CFloatParam IndexOfRefraction;
    }

	/// <summary>
	/// Colour written as space-separated floats "r g b [a]", parsed with the invariant culture so
	/// '.' is always the decimal separator.
	/// </summary>
	public class CColor 
	{
		[XmlAttribute("sid")]
		public string				SID;

		[XmlText]
		public string				ColorValue;

        private IFormatProvider numFormat = CultureInfo.InvariantCulture;

		/// <summary>
		/// Missing text gives a default (all-zero) Color. Parse failures, including fewer than
		/// three values, give opaque mid-grey 128,128,128.
		/// </summary>
		public Color GetColor( bool ignoreAlpha )
		{
			if ( ColorValue == null )
				return new Color();

			string[] values = LineParser.Tokenize( ColorValue, ' ');

		    try 
			{
			    float r = float.Parse( values[0], numFormat );
			    float g = float.Parse( values[1], numFormat );
			    float b = float.Parse( values[2], numFormat );
                // Only the upper bound is clamped. Alpha is not clamped at all, so an alpha above
                // 1 or a negative component reaches FromArgb and throws, which ends in the grey
                // fallback. Example: "0.5 2 0 1" gives ARGB 255,127,255,0.
                if ( r > 1.0 )
                    r = 1.0f;
                if ( g > 1.0 )
                    g = 1.0f;
                if ( b > 1.0 )
                    b = 1.0f;
			    float a;
			    // When ignoreAlpha is set or alpha is absent, the colour is fully opaque.
			    if ( values.Length >= 4 && ! ignoreAlpha )
			    {
				    a = float.Parse( values[3], numFormat );
			    }
			    else
			    {
				    a = 1.0f;
			    }

				// The cast truncates rather than rounds, so 0.5 becomes 127.
				return Color.FromArgb( (int)(a*255), (int)(r*255), (int)(g*255), (int)(b*255) );
		    } 
			catch
			{
                return Color.FromArgb(255, 128, 128, 128);
			}
		}

        /// <summary>
        /// Same parsing as GetColor but returns float components. Values below 0 are kept, and
        /// alpha is never clamped. The fallback is opaque 0.5 grey.
        /// </summary>
        public SlimDX.Color4 GetColor4(bool ignoreAlpha)
        {
            if (ColorValue == null)
                return new SlimDX.Color4();

            string[] values = LineParser.Tokenize(ColorValue, ' ');

            try
            {
                float r = float.Parse(values[0], numFormat);
                float g = float.Parse(values[1], numFormat);
                float b = float.Parse(values[2], numFormat);
                if (r > 1.0)
                    r = 1.0f;
                if (g > 1.0)
                    g = 1.0f;
                if (b > 1.0)
                    b = 1.0f;
                float a;
                if (values.Length >= 4 && !ignoreAlpha)
                {
                    a = float.Parse(values[3], numFormat);
                }
                else
                {
                    a = 1.0f;
                }

                return new SlimDX.Color4(a, r, g, b);
            }
            catch
            {
                return new SlimDX.Color4( 1.0f, 0.5f, 0.5f, 0.5f);
            }
        }

        /// <summary>
        /// Returns false, with the components left as parsed so far, when the text is missing or
        /// parsing fails. Alpha is always read here when present; there is no ignore option.
        /// </summary>
        public bool GetColorValues( out float r, out float g, out float b, out float a )
        {
            r = g = b = a = 0.0f;
            if (ColorValue == null)
                return false;

            string[] values = LineParser.Tokenize(ColorValue, ' ');

            try
            {
                r = float.Parse(values[0], numFormat);
                g = float.Parse(values[1], numFormat);
                b = float.Parse(values[2], numFormat);
                if (r > 1.0)
                    r = 1.0f;
                if (g > 1.0)
                    g = 1.0f;
                if (b > 1.0)
                    b = 1.0f;
                if (values.Length >= 4)
                {
                    a = float.Parse(values[3], numFormat);
                }
                else
                {
                    a = 1.0f;
                }
                return true;
            }
            catch
            {

            }
            return false;
        }
	} 

    /// <summary>
    /// COLLADA defines the encapsulating element texture for objects rendered with 2-dimensional texture mapped objects.
    /// </summary>
	public class CTexture 
	{
		/// <summary>
		/// A text string value containing the sid of a newparam element.
		/// </summary>
		[XmlAttribute("texture")]
		public string				TextureRef;

		/// <summary>
        /// A text string value containing the sid of a texture coordinate binding. If no texcoord
        /// is specified, then the texture binding will share the same texture coordinate as the previous
        /// texture binding. For the first texture binding in the sequence, the application must choose
        /// a default texture coordinate binding.
		/// </summary>
		[XmlAttribute("texcoord")]
		public string				Texcoord;

		[XmlElement("extra")]
		public CExtra[]				Extras;

	} 

	public class CParamRef 
	{
		[XmlAttribute("ref")]
		public string				Reference;
	}

	public class CFloat
	{
		[XmlAttribute("sid")]
		public string				SID;

		[XmlText]
		public string				FloatValue;

        /// <summary>
        /// Parsed again on each read. It throws when the text is null or not a number.
        /// </summary>
        public float Value
        {
            get { return float.Parse(FloatValue, numFormat); }
        }

        private IFormatProvider numFormat = CultureInfo.InvariantCulture;
	}

	/// <summary>
	/// Sampler settings are kept as raw strings; the field initializers supply the defaults used
	/// when an element is absent.
	/// </summary>
	public class CSampler1D
	{
		[XmlElement("source")]
		public string				Source;

		[XmlElement("wrap_s")]
		public string				WrapS = "WRAP";		// enum = WRAP, MIRROR, CLAMP, "border, none"; default = "WRAP"

		[XmlElement("minfilter")]
		public string				MinFilter = "NONE";	// enum = NEAREST, LINEAR, "nearest_mip_nearest, linear_mip_nearest,
														// nearest_mip_linear, linear_mip_linear, none"; default="NONE"

		[XmlElement("magfilter")]
		public string				MagFilter = "NONE";	// enum = NEAREST, LINEAR, NONE; default="NONE"

		[XmlElement("mipfilter")]
		public string				MipFilter = "NONE";	// enum = NEAREST, LINEAR, NONE; default="NONE"

		[XmlElement("border_color")]
		public string				BorderColor;

		/// <summary>
		/// Default maximum mip level, kept as text.
		/// </summary>
		[XmlElement("mipmap_maxlevel")]
		public string				MipmapMaxlevel = "255";

		[XmlElement("mipmap_bias")]
		public string				MipmapBias = "0.0f";

		[XmlElement("extra")]
		public CExtra[]				Extras;
	}

	public class CSampler2D : CSampler1D
	{
		[XmlElement("wrap_t")]
		public string				WrapT = "WRAP";		// enum = WRAP, MIRROR, CLAMP, "border, none"; default = "WRAP"
	}


    public class CSampler3D : CSampler2D
    {
        [XmlElement("wrap_p")]
        public string WrapP = "WRAP";		// enum = WRAP, MIRROR, CLAMP, "border, none"; default = "WRAP"
    }

    /// <summary>
    /// Describes a multi-dimensional surface this can be used as texture
    /// </summary>
    public class CSurface
    {
        /// <summary>
        /// 1d, 2d, rect, 3d, cube, depth
        /// CDATA="1d | 2d | rect | 3d | cube | depth",
        /// </summary>
        [XmlAttribute("type")]
        public string Type;

        [XmlElement("format")]
        public string Format;

        [XmlElement("format_hint")]
        public string FormatHint;

        [XmlElement("init_from")]
        public string InitFrom;

        [XmlElement("size")]
        public string Size;

        [XmlElement("viewport_ratio")]
        public string ViewportRatio;

        [XmlElement("mip_levels")]
        public string MipLevels;

        [XmlElement("mipmap_generate")]
        public string MipmapGenerate;

        [XmlElement("extra")]
        public CExtra[] Extras;
    }

    /// <summary>
    /// Declares a general parameter that may used by the rendering system or by fixed-function materials or shaders.
    /// </summary>
    public class CNewParam
    {
        [XmlAttribute("sid")]
        public string SID;

        [XmlElement("semantic")]
        public CSemantic Semantic;

        [XmlElement("float")]
        public string Float;

        [XmlElement("float2")]
        public string Float2;

        [XmlElement("float3")]
        public string Float3;

        [XmlElement("surface")]
        public CSurface Surface;

        [XmlElement("sampler2D")]
        public CSampler2D Sampler2D;
    }

    /// <summary>
    /// Used to set new values for the params that are declared in the associated effect.
    /// </summary>
    public class CSetParam
    {
        [XmlAttribute("ref")]
        public string Ref;

        [XmlAttribute("program")]
        public string Program;

        /// <summary>
        /// Holds a single raw child element with the new value. Its type is decided by whoever
        /// reads it.
        /// </summary>
        [XmlAnyElement]
        public System.Xml.XmlElement Values;
    }

    /// <summary>
    /// Declares a semantic binding to be used by a newparam element
    /// declared in a containing effect. This binding assigns a special
    /// meaning to the parameter.
    /// </summary>
    public class CSemantic
    {
        [XmlText]
        public string Value;
    }

    /// <summary>
    /// The accessor element declares a "view" into an array of data that is passed through a data source element.
    /// </summary>
    public class CAccessor
    {
        /// <summary>
        /// A string containing the number of times to access the source
        /// array.
        /// </summary>
        [XmlAttribute("count")]
        public string Count;

        /// <summary>
        /// A string containing the offset of the data to be accessed in
        /// the source array.
        /// </summary>
        [XmlAttribute("offset")]
        public string Offset;

        /// <summary>
        /// A text string value containing the URL address of the array of
        /// data to access. The URL must reference a COLLADA array element through
        /// a relative-fragment identifier.
        /// </summary>
        [XmlAttribute("source")]
        public string Source;

        /// <summary>
        /// A string containing an unsigned integer indicating the total
        /// number of array elements to advance the accessor data pointer after
        /// each iteration. 
        /// </summary>
        [XmlAttribute("stride")]
        public string Stride;

        /// <summary>
        /// Describes the meaning of each component in one stride of the source array.
        /// </summary>
        [XmlElement("param")]
        public CParam[] Params;
    } 
}
