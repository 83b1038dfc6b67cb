/*
 * Keeps a stack of material states and turns the top entry into device material parameters. The
 * nested State value type holds the colors, base vector, alpha and sharpness. Its static Setup
 * builders derive a new State from the current top in one of two ways: some copy it and override a
 * few fields, others start from zero values and fill in only what is given. The public Setup
 * wrappers read the top with stack.Peek, build the new State, pass it to the inherited Setup and
 * return the resulting alpha. Apply2 reads the top again and sends it to GfxState.SetMtrl, and the
 * GetTop accessors read single fields of that same top entry.
 */
using System;
using System.Drawing;
using Zalrafen.Kernel.Engine;
using System.Runtime.CompilerServices;
using Color4 = SlimDX.Color4;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// State Object: All Material Properties
	/// </summary>
	public sealed class VRSMaterial : VRSBase
	{
        /// <summary>
        /// Material Stack constructor 
        /// </summary>
		public VRSMaterial(VRS vrs, VDevice vDevice) : base(vrs, vDevice) { }

		/// <summary>
		/// The actual parameters used in this state.
		/// </summary>
		public struct State
		{
			/// <summary>
			/// Material alpha is kept apart from the color alphas, because Apply2 sends the colors
			/// out as RGB only and this is the one alpha it passes on.
			/// </summary>
			public float Alpha;
			public Color4 Emissive;
			public Color4 Diffuse;
			public Color4 Ambient;
			public Color4 Specular;
			public Vector3 Base;
			public float Sharpness;

		
			/// <summary>
			/// Chooses which color counts as the visible one: Diffuse when true, Emissive when
			/// false.
			/// </summary>
			public bool WithSpecular;
			public static State DEFAULT;

			/// <summary>
			/// Runs once and fills DEFAULT: opaque alpha 1, white diffuse and specular, gray
			/// ambient, black emissive, base (1,1,1), sharpness 30, specular on.
			/// </summary>
			static State()
			{
				DEFAULT.Alpha		= 1;
				DEFAULT.Emissive	= new Color4(Color.Black);
				DEFAULT.Diffuse		= new Color4(Color.White);
				DEFAULT.Ambient		= new Color4(Color.Gray);
				DEFAULT.Specular	= new Color4(Color.White);
				DEFAULT.Base		= new Vector3(1, 1, 1);
				DEFAULT.Sharpness	= 30;

				DEFAULT.WithSpecular= true;
			}

			/// <summary>
			/// Compares every field by value, using == for the Color4 fields and Equals for Base;
			/// ref parameters mean neither struct is copied for the call.
			/// </summary>
			public static bool FastEquals(ref State st1, ref State st2)
			{
				return (
					st1.Diffuse == st2.Diffuse &&
					st1.Alpha == st2.Alpha &&
					st1.Emissive == st2.Emissive && st1.Ambient == st2.Ambient &&
					st1.Specular == st2.Specular && st1.Base.Equals(st2.Base) && st1.Sharpness == st2.Sharpness &&
					st1.WithSpecular == st2.WithSpecular
				);
			}

			/// <summary>
			/// This overload always sets alpha absolutely and keeps every other field of prev, so a
			/// prev alpha of 0.8 and Alpha 0.5 give 0.5.
			/// </summary>
			public static State Setup(State prev, float Alpha)
			{
				State ret			= prev;
				ret.Alpha			= Alpha;
				return ret;
			}

			public static State Setup(State prev, float Alpha, VRelation AlphaRelation)
			{
				State ret			= prev;
				// Any relation other than Absolute multiplies: a prev alpha of 0.8 and Alpha 0.5
				// give 0.4 here, against 0.5 with Absolute.
				ret.Alpha			= (AlphaRelation == VRelation.Absolute) ? (Alpha) : (prev.Alpha * Alpha);
				return ret;
			}

			public static State Setup(State prev, float Alpha, VRelation AlphaRelation, Color4 color)
			{
				// Starts from a zeroed State, so only alpha depends on prev. The color goes to
				// Emissive; Diffuse, Ambient, Specular and Base are zero and Sharpness is 0. With
				// WithSpecular false, GetTopColor then returns this color.
				State ret			= new State() {
					Alpha			= (AlphaRelation == VRelation.Absolute) ? (Alpha) : (prev.Alpha * Alpha),
					Emissive		= color,
					WithSpecular	= false
				};
				return ret;
			}

			public static State SetupDiffuse(State prev, float Alpha, VRelation AlphaRelation, Color4 color)
			{
				// Copies prev and replaces only alpha and Diffuse. WithSpecular is inherited, so
				// the new diffuse is the top color only if prev was lit.
				State ret			= prev;
				ret.Alpha			= (AlphaRelation == VRelation.Absolute) ? (Alpha) : (prev.Alpha * Alpha);
				ret.Diffuse			= color;
				return ret;
			}

			public static State SetupBase(State prev, float Alpha, VRelation AlphaRelation, Vector3 basecolor)
			{
				// Copies prev and replaces only alpha and the base vector.
				State ret			= prev;
				ret.Alpha			= (AlphaRelation == VRelation.Absolute) ? (Alpha) : (prev.Alpha * Alpha);
				ret.Base			= basecolor;
				return ret;
			}

			public static State Setup(State prev, float Alpha, VRelation AlphaRelation, Color4 Emissive, Color4 Diffuse, Color4 Ambient)
			{
				// Builds a fresh State: Specular stays zero, Sharpness 0, Base is reset to (1,1,1)
				// and specular is off.
				State ret			= new State();
				ret.Alpha			= (AlphaRelation == VRelation.Absolute) ? (Alpha) : (prev.Alpha * Alpha);
				ret.Emissive		= Emissive;
				ret.Diffuse			= Diffuse;
				ret.Base			= new Vector3(1, 1, 1);
				ret.Ambient			= Ambient;
				ret.WithSpecular	= false;

				return ret;
			}

			public static State SetupBase(State prev, float Alpha, VRelation AlphaRelation, Color4 Emissive,
				Vector3 basecolor, Color4 Ambient, bool blackDiffuse)
			{
				State ret			= new State();
				ret.Alpha			= (AlphaRelation == VRelation.Absolute) ? (Alpha) : (prev.Alpha * Alpha);
				ret.Emissive		= Emissive;
				// blackDiffuse gives Diffuse (0,0,0,0), with a zero alpha channel too; otherwise
				// it gives opaque white. Specular stays zero here.
				ret.Diffuse			= (blackDiffuse) ? (new Color4(0, 0, 0, 0)) : (new Color4(1, 1, 1, 1));
				ret.Base			= basecolor;
				ret.Ambient			= Ambient;
				ret.WithSpecular	= false;

				return ret;
			}

			public static State Setup(State prev, float Alpha, VRelation AlphaRelation, Color4 Emissive, Color4 Diffuse, Color4 Ambient, Color4 Specular, float Sharpness)
			{
				State ret			= new State();
				ret.Alpha			= (AlphaRelation == VRelation.Absolute) ? (Alpha) : (prev.Alpha * Alpha);
				ret.Emissive		= Emissive;
				ret.Diffuse			= Diffuse;
				ret.Base			= new Vector3(1, 1, 1);
				ret.Ambient			= Ambient;
				ret.Specular		= Specular;
				ret.Sharpness		= Sharpness;
				// Only this group of builders sets WithSpecular true while building a fresh State;
				// Base is fixed at (1,1,1).
				ret.WithSpecular	= true;

				return ret;
			}

			public static State SetupBase(State prev, float Alpha, VRelation AlphaRelation, Color4 Emissive,
				Vector3 basecolor, Color4 Ambient, Color4 Specular, float Sharpness, bool blackDiffuse)
			{
				State ret			= new State();
				ret.Alpha			= (AlphaRelation == VRelation.Absolute) ? (Alpha) : (prev.Alpha * Alpha);
				ret.Emissive		= Emissive;
				// Same diffuse choice as the unlit variant, but Specular, Sharpness and the
				// specular flag are set as well.
				ret.Diffuse			= (blackDiffuse) ? (new Color4(0, 0, 0, 0)) : (new Color4(1, 1, 1, 1));
				ret.Base			= basecolor;
				ret.Ambient			= Ambient;
				ret.Specular		= Specular;
				ret.Sharpness		= Sharpness;
				ret.WithSpecular	= true;

				return ret;
			}

			public static State Setup(State prev, float Alpha, VRelation AlphaRelation, Color4 Emissive,
				Color4 Diffuse, Color4 Ambient, Color4 Specular, float Sharpness, Vector3 basecolor)
			{
				State ret			= new State();
				ret.Alpha			= (AlphaRelation == VRelation.Absolute) ? (Alpha) : (prev.Alpha * Alpha);
				ret.Emissive		= Emissive;
				ret.Diffuse			= Diffuse;
				ret.Ambient			= Ambient;
				ret.Specular		= Specular;
				// Same as the lit builder above, except Base is the caller's vector instead of
				// (1,1,1).
				ret.Base		= basecolor;
				ret.Sharpness		= Sharpness;
				ret.WithSpecular	= true;

				return ret;
			}
		}


		protected override object DefaultState
		{
			get
			{
				// State is a struct, so it is boxed into object here; the (State) casts on
				// stack.Peek unbox it again.
				return State.DEFAULT;
			}
		}

		protected override void Apply2(bool force)
		{
			// Reads the top entry at the time of the call, so the latest Setup is what gets
			// applied.
			State st				= (State)stack.Peek();
			MaterialPara m			= new MaterialPara();

			// Only red, green and blue of each color reach the device; st.Alpha travels
			// separately, and Sharpness is passed as Power.
			m.Diffuse				= new Vector3(st.Diffuse.Red, st.Diffuse.Green, st.Diffuse.Blue);
			m.Specular				= new Vector3(st.Specular.Red, st.Specular.Green, st.Specular.Blue);
			m.Ambient				= new Vector3(st.Ambient.Red, st.Ambient.Green, st.Ambient.Blue);
			m.Emissive				= new Vector3(st.Emissive.Red, st.Emissive.Green, st.Emissive.Blue);
			m.Base					= st.Base;
			m.Power					= st.Sharpness;
			m.Alpha					= st.Alpha;

			GfxState.SetMtrl(ref m);
		}


		/// <summary>
		/// Get the current top materials
		/// </summary>
		public bool GetTopMaterial(ref Color4 emissive, ref Color4 diffuse,ref Color4 ambient,ref Color4 specular,ref float sharpness) 
		{
			// Copies five fields into the caller's variables; Base and Alpha are not returned. The
			// bool tells whether the specular values belong to a lit material.
			State st				= (State) stack.Peek();;

			emissive				= st.Emissive;
			diffuse					= st.Diffuse;
			ambient					= st.Ambient;
			specular				= st.Specular;
			sharpness				= st.Sharpness;
			return st.WithSpecular;
		}

		public Color4 GetTopColor() 
		{
			State st				= (State) stack.Peek();;
			// Lit states report Diffuse; unlit ones report Emissive, which is where the
			// three-argument color builder stores its color.
			return st.WithSpecular ? st.Diffuse : st.Emissive;
		}

		public Vector3 GetTopBase() 
		{
			State st = (State)stack.Peek();
			return st.Base;
		}

		public Color4 GetTopColorWithAlpha() 
		{
			State st				= (State) stack.Peek();;
			// The chosen color's own alpha channel is replaced by the material alpha, so diffuse
			// (1,0,0,1) with Alpha 0.4 yields (1,0,0,0.4).
			Color4 ret				= st.WithSpecular ? st.Diffuse : st.Emissive;
			ret.Alpha				= st.Alpha;
			return ret;
		}

		public float GetTopAlpha() 
		{
			return ((State) stack.Peek()).Alpha;
		}

		public Color4 GetTopAmbient() 
		{
			return ((State) stack.Peek()).Ambient;
		}

		public Color4 GetTopDiffuse() 
		{
			return ((State) stack.Peek()).Diffuse;
		}

		public Color4 GetTopEmissive() 
		{
			return ((State) stack.Peek()).Emissive;
		}

		public float GetTopSharpness() 
		{
			return ((State) stack.Peek()).Sharpness;
		}

		public Color4 GetTopSpecular() 
		{
			return ((State) stack.Peek()).Specular;
		}
		
		public bool GetTopWithSpecular() 
		{
			return ((State) stack.Peek()).WithSpecular;
		}

		public float Setup(float Alpha)
		{
			// Each wrapper follows the same pattern: derive from the current top, hand the result
			// to the inherited Setup, and return the effective alpha.
			State state				= State.Setup((State) stack.Peek(), Alpha);
			Setup(state);
			return state.Alpha;
		}

		public float Setup(float Alpha, VRelation AlphaRelation)
		{
			// A relative call returns the product, so with a top alpha of 0.5, Setup(0.5,
			// relative) returns 0.25.
			State state				= State.Setup((State) stack.Peek(), Alpha, AlphaRelation);
			Setup(state);
			return state.Alpha;
		}

		public float Setup(float Alpha, VRelation AlphaRelation, Color4 color)
		{
			// Replaces everything except alpha with zeros; afterwards GetTopColor returns the
			// given color.
			State state				= State.Setup((State) stack.Peek(), Alpha, AlphaRelation, color);
			Setup(state);
			return state.Alpha;
		}

		public float SetupDiffuse(float Alpha, VRelation AlphaRelation, Color4 color)
		{
			// The rest of the top State is kept; only alpha and diffuse change.
			State state				= State.SetupDiffuse((State) stack.Peek(), Alpha, AlphaRelation, color);
			Setup(state);
			return state.Alpha;
		}

		public float SetupBase(float Alpha, VRelation AlphaRelation, Vector3 basecolor)
		{
			// Only alpha and base change on the new top.
			State state				= State.SetupBase((State) stack.Peek(), Alpha, AlphaRelation, basecolor);
			Setup(state);
			return state.Alpha;
		}

        public float Setup(float Alpha, VRelation AlphaRelation, Color4 Emissive, Color4 Diffuse, Color4 Ambient)
		{
			// Base becomes (1,1,1) and specular turns off, whatever the previous top held.
			State state				= State.Setup((State) stack.Peek(), Alpha, AlphaRelation, Emissive, Diffuse, Ambient);
			Setup(state);
			return state.Alpha;
		}

		public float SetupBase(float Alpha, VRelation AlphaRelation, Color4 Emissive, Vector3 basecolor,
			Color4 Ambient, bool blackDiffuse)
		{
			// The base vector is taken from the caller, and the diffuse is either black or white.
			State state				= State.SetupBase((State)stack.Peek(), Alpha, AlphaRelation, Emissive, basecolor, Ambient, blackDiffuse);
			Setup(state);
			return state.Alpha;
		}

        public float Setup(float Alpha, VRelation AlphaRelation, Color4 Emissive, Color4 Diffuse, Color4 Ambient, Color4 Specular, float Sharpness)
		{
			// Gives a full lit material with base (1,1,1).
			State state				= State.Setup((State) stack.Peek(), Alpha, AlphaRelation, Emissive, Diffuse, Ambient, Specular, Sharpness);
			Setup(state);
			return state.Alpha;
		}

		public float SetupBase(float Alpha, VRelation AlphaRelation, Color4 Emissive, Vector3 basecolor,
			Color4 Ambient, Color4 Specular, float Sharpness, bool blackDiffuse)
		{
			// Gives a lit material with the caller's base and a black or white diffuse.
			State state				= State.SetupBase((State)stack.Peek(), Alpha, AlphaRelation, Emissive, basecolor, Ambient, Specular, Sharpness, blackDiffuse);
			Setup(state);
			return state.Alpha;
		}

        public float Setup(float Alpha, VRelation AlphaRelation, Color4 Emissive, Color4 Diffuse, Color4 Ambient, Color4 Specular, float Sharpness, Vector3 basecolor)
		{
			// Sets every field explicitly, so nothing but alpha depends on the previous top.
			State state				= State.Setup((State) stack.Peek(), Alpha, AlphaRelation, Emissive, Diffuse, Ambient, Specular, Sharpness, basecolor);
			Setup(state);
			return state.Alpha;
		}
	}
}
