/*
 * Holds one texture-stage setup: an op and three arguments each for color and alpha, plus a result
 * target, all as engine enum values. The static constructor fills three shared collections with
 * nine named presets. A preset can then be found by name through the string constructor, or by
 * value through GetPresetName and ToString. Lookup by value goes through Equals and GetHashCode,
 * so the hashtables depend on both overrides. Serialize packs each group of four fields into one
 * int and Result into one byte, and Deserialize must read them back in the same order.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Gfx 
{
	public struct VTextureShading : IVSerializable 
	{
		#region Preset Methods

		/// <summary>
		/// presetsByValue maps boxed setups to names and presetsByName maps names to boxed setups;
		/// names keeps insertion order for PresetNames.
		/// </summary>
		private static readonly Hashtable	presetsByValue	= new Hashtable();
		private static readonly Hashtable	presetsByName	= new Hashtable();
		
		private static readonly ArrayList	names			= new ArrayList();

		#endregion

        public Zalrafen.Kernel.Engine.LegacyTextureOp ColorOp;
        public Zalrafen.Kernel.Engine.LegacyTextureArg ColorArg1;
        public Zalrafen.Kernel.Engine.LegacyTextureArg ColorArg2;
        public Zalrafen.Kernel.Engine.LegacyTextureArg ColorArg3;
        public Zalrafen.Kernel.Engine.LegacyTextureOp AlphaOp;
		public Zalrafen.Kernel.Engine.LegacyTextureArg AlphaArg1;
		public Zalrafen.Kernel.Engine.LegacyTextureArg AlphaArg2;
		public Zalrafen.Kernel.Engine.LegacyTextureArg AlphaArg3;
		public Zalrafen.Kernel.Engine.LegacyTextureArg Result;
		
		#region Overrides

		/// <summary>
		/// &lt;&lt; binds tighter than |, so ColorOp fills bits 0-7, AlphaOp bits 8-15 and Result
		/// starts at bit 16. ShowAlpha and NoAlpha both give 4 + 512 + 65536 = 66052, because the
		/// argument fields are left out; Equals tells them apart.
		/// </summary>
		public override int GetHashCode()
		{
			return (int) ColorOp | (int) AlphaOp << 8 | (int) Result << 16;
		}

		/// <summary>
		/// base.Equals is ValueType.Equals, which compares every instance field. Two setups are
		/// equal only when all nine fields match, and the by-value hashtable lookup relies on this.
		/// </summary>
		public override bool Equals(object obj)
		{
			return base.Equals (obj);
		}

		/// <summary>
		/// A value matching no preset prints as Custom, which includes a preset with any single
		/// field changed.
		/// </summary>
		public override string ToString()
		{
			string pn = GetPresetName (this);
			if (pn == null) pn = "Custom";
			return pn;
		}

		#endregion
		
		#region Serialization
			
		/// <summary>
		/// The version is written before the fields and Deserialize reads it first; the field order
		/// here must match Deserialize exactly.
		/// </summary>
		public void Serialize(ISerializer serializer, StreamingContext context) 
		{
			serializer.WriteVersion(1);

            // Each field takes one byte, op highest. Default's color group 4, 2, 1, 1 packs to
            // 0x04020101, which is 67240193. A field value above 255 would run into the byte above
            // it and not read back the same.
            serializer.Write((int)ColorOp << 24 | (int)ColorArg1 << 16 | (int)ColorArg2 << 8 | (int)ColorArg3);
            serializer.Write((int)AlphaOp << 24 | (int)AlphaArg1 << 16 | (int)AlphaArg2 << 8 | (int)AlphaArg3);

            // Result is narrowed to one byte, so only values 0 to 255 read back unchanged.
            serializer.Write((byte)Result);
        }

        public void Deserialize(IDeserializer deserializer, StreamingContext context) 
		{
			deserializer.ReadVersion(1);
            int colorSetup = deserializer.ReadInt32();
            // Shifting and masking with 0xff undoes the packing. For 67240193, the shift by 24
            // gives 4, the shift by 16 masked gives 2, and the two low bytes give 1 and 1.
            this.ColorOp = (Zalrafen.Kernel.Engine.LegacyTextureOp)(byte)((colorSetup >> 24) & 0xff);
            this.ColorArg1 = (Zalrafen.Kernel.Engine.LegacyTextureArg)(byte)((colorSetup >> 16) & 0xff);
            this.ColorArg2 = (Zalrafen.Kernel.Engine.LegacyTextureArg)(byte)((colorSetup >> 8) & 0xff);
            this.ColorArg3 = (Zalrafen.Kernel.Engine.LegacyTextureArg)(byte)(colorSetup & 0xff);

            int alphaSetup = deserializer.ReadInt32();
            this.AlphaOp = (Zalrafen.Kernel.Engine.LegacyTextureOp)(byte)((alphaSetup >> 24) & 0xff);
            this.AlphaArg1 = (Zalrafen.Kernel.Engine.LegacyTextureArg)(byte)((alphaSetup >> 16) & 0xff);
            this.AlphaArg2 = (Zalrafen.Kernel.Engine.LegacyTextureArg)(byte)((alphaSetup >> 8) & 0xff);
            this.AlphaArg3 = (Zalrafen.Kernel.Engine.LegacyTextureArg)(byte)(alphaSetup & 0xff);

            this.Result = (Zalrafen.Kernel.Engine.LegacyTextureArg)deserializer.ReadByte();
		}
		
		#endregion


		#region Preset Methods

		/// <summary>
		/// A null or unknown name throws ArgumentException. Otherwise the struct becomes an unboxed
		/// copy of the stored preset, so changing the new value never alters the table.
		/// </summary>
		public VTextureShading (string presetName)
		{
			object o = (presetName == null ? null : presetsByName[presetName]);
			if (o == null) throw new System.ArgumentException ("Unknown TextureShading Preset");
			this = (VTextureShading) o;
		}

		/// <summary>
		/// ToArray builds a new string array on every call, in the order the static constructor
		/// added the names.
		/// </summary>
		public static string[]	PresetNames	{get {return (string[]) names.ToArray(typeof (string));}}

		/// <summary>
		/// The lookup hashes sh with GetHashCode and confirms with Equals, so a match needs all
		/// nine fields equal. When nothing matches, the as cast yields null.
		/// </summary>
		public static string GetPresetName (VTextureShading sh)
		{
			return presetsByValue [sh] as string;
		}

		#endregion


		/// <summary>
		/// Static field initializers run before this body, so the three collections exist when it
		/// fills them. One ps is reused for all nine presets: each indexer assignment boxes a copy,
		/// so later edits to ps leave stored presets unchanged. Every preset sets all nine fields
		/// again, so no value carries over from the previous preset.
		/// </summary>
		static VTextureShading ()
		{
			var ps = new VTextureShading();

			ps.ColorOp = (Zalrafen.Kernel.Engine.LegacyTextureOp)1;
			ps.ColorArg1 = (Zalrafen.Kernel.Engine.LegacyTextureArg)2;
			ps.ColorArg2 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			ps.ColorArg3 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			ps.AlphaOp = (Zalrafen.Kernel.Engine.LegacyTextureOp)1;
			ps.AlphaArg1 = (Zalrafen.Kernel.Engine.LegacyTextureArg)2;
            ps.AlphaArg2 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			ps.AlphaArg3 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
            ps.Result = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			// If two presets ever had equal values, the later name would replace the earlier one
			// in presetsByValue, while both stayed in presetsByName and names.
			presetsByName["Disabled"] = ps;
			presetsByValue[ps] = "Disabled";
			names.Add ("Disabled");

            ps.ColorOp = (Zalrafen.Kernel.Engine.LegacyTextureOp)4;
            ps.ColorArg1 = (Zalrafen.Kernel.Engine.LegacyTextureArg)2;
			ps.ColorArg2 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			ps.ColorArg3 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
            ps.AlphaOp = (Zalrafen.Kernel.Engine.LegacyTextureOp)4;
			ps.AlphaArg1 = (Zalrafen.Kernel.Engine.LegacyTextureArg)2;
			ps.AlphaArg2 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			ps.AlphaArg3 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
            ps.Result = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			presetsByName["Default"] = ps;
			presetsByValue[ps] = "Default";
			names.Add ("Default");

            ps.ColorOp = (Zalrafen.Kernel.Engine.LegacyTextureOp)13;
            ps.ColorArg1 = (Zalrafen.Kernel.Engine.LegacyTextureArg)2;
			ps.ColorArg2 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			ps.ColorArg3 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
            ps.AlphaOp = (Zalrafen.Kernel.Engine.LegacyTextureOp)2;
			ps.AlphaArg1 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			ps.AlphaArg2 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			ps.AlphaArg3 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
            ps.Result = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			presetsByName["AlphaBlend"] = ps;
			presetsByValue[ps] = "AlphaBlend";
			names.Add ("AlphaBlend");

            ps.ColorOp = (Zalrafen.Kernel.Engine.LegacyTextureOp)2;
			ps.ColorArg1 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			ps.ColorArg2 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			ps.ColorArg3 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
            ps.AlphaOp = (Zalrafen.Kernel.Engine.LegacyTextureOp)4;
			ps.AlphaArg1 = (Zalrafen.Kernel.Engine.LegacyTextureArg)2;
			ps.AlphaArg2 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			ps.AlphaArg3 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
            ps.Result = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			presetsByName["AlphaMap"] = ps;
			presetsByValue[ps] = "AlphaMap";
			names.Add ("AlphaMap");

            ps.ColorOp = (Zalrafen.Kernel.Engine.LegacyTextureOp)22;
            ps.ColorArg1 = (Zalrafen.Kernel.Engine.LegacyTextureArg)2;
			ps.ColorArg2 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
            ps.ColorArg3 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
            ps.AlphaOp = (Zalrafen.Kernel.Engine.LegacyTextureOp)4;
            ps.AlphaArg1 = (Zalrafen.Kernel.Engine.LegacyTextureArg)2;
            ps.AlphaArg2 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			ps.AlphaArg3 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
            ps.Result = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			presetsByName["BumpMap"] = ps;
			presetsByValue[ps] = "BumpMap";
			names.Add ("BumpMap");

			ps.ColorOp = (Zalrafen.Kernel.Engine.LegacyTextureOp)7;
			ps.ColorArg1 = (Zalrafen.Kernel.Engine.LegacyTextureArg)2;
			ps.ColorArg2 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
            ps.ColorArg3 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
            ps.AlphaOp = (Zalrafen.Kernel.Engine.LegacyTextureOp)2;
			ps.AlphaArg1 = (Zalrafen.Kernel.Engine.LegacyTextureArg)2;
			ps.AlphaArg2 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
            ps.AlphaArg3 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
            ps.Result = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			presetsByName["Add"] = ps;
			presetsByValue[ps] = "Add";
			names.Add ("Add");

			ps.ColorOp = (Zalrafen.Kernel.Engine.LegacyTextureOp)11;
            ps.ColorArg1 = (Zalrafen.Kernel.Engine.LegacyTextureArg)2;
			ps.ColorArg2 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			ps.ColorArg3 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			ps.AlphaOp = (Zalrafen.Kernel.Engine.LegacyTextureOp)2;
            ps.AlphaArg1 = (Zalrafen.Kernel.Engine.LegacyTextureArg)2;
			ps.AlphaArg2 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			ps.AlphaArg3 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
            ps.Result = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			presetsByName["Add Smooth"] = ps;
			presetsByValue[ps] = "Add Smooth";
			names.Add ("Add Smooth");

            // ShowAlpha differs from NoAlpha below only in ColorArg1, so the two share a hash code
            // and only Equals separates them.
            ps.ColorOp = (Zalrafen.Kernel.Engine.LegacyTextureOp)4;
            ps.ColorArg1 = (Zalrafen.Kernel.Engine.LegacyTextureArg)34;
			ps.ColorArg2 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			ps.ColorArg3 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
            ps.AlphaOp = (Zalrafen.Kernel.Engine.LegacyTextureOp)2;
			ps.AlphaArg1 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			ps.AlphaArg2 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			ps.AlphaArg3 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
            ps.Result = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			presetsByName["ShowAlpha"] = ps;
			presetsByValue[ps] = "ShowAlpha";
			names.Add ("ShowAlpha");

			ps.ColorOp = (Zalrafen.Kernel.Engine.LegacyTextureOp)4;
            ps.ColorArg1 = (Zalrafen.Kernel.Engine.LegacyTextureArg)2;
			ps.ColorArg2 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			ps.ColorArg3 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
            ps.AlphaOp = (Zalrafen.Kernel.Engine.LegacyTextureOp)2;
			ps.AlphaArg1 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			ps.AlphaArg2 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			ps.AlphaArg3 = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
            ps.Result = (Zalrafen.Kernel.Engine.LegacyTextureArg)1;
			presetsByName["NoAlpha"] = ps;
			presetsByValue[ps] = "NoAlpha";
			names.Add ("NoAlpha");
		}
	}
}
