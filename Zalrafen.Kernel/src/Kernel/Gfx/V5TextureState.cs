/*
 * Two value types hold per-stage texture and sampler settings and compare them cheaply.
 * V5TextureState pairs a TexturePara block (type, UV, rim, flipbook and a prep/op/target/mask set
 * for the color, green, blue and alpha channels) with scalar parameters; its three constructors
 * share the same scalar defaults and differ only in where the channel functions come from.
 * VSamplerState holds addressing, filtering and mip settings. Its FastEquals and Equals apply the
 * same rule: two states with the same None or Default usage count as equal whatever their other
 * fields. CopyState moves filtering and addressing values into an existing state and leaves its
 * usage and indexing fields alone.
 */
using System;
using System.Drawing;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Nodes.Material;
using System.Runtime.CompilerServices;

namespace Zalrafen.Kernel.Gfx
{
	public struct V5TextureState
	{
		/// <summary>
		/// The channel function settings; FastEquals compares this block with TexturePara.Equals
		/// and every other field with ==.
		/// </summary>
		public TexturePara t;

		/// <summary>
		/// All three constructors set ConstColor to 0, ColorF to (1,1,1) and Opacity to 1.
		/// </summary>
		public uint ConstColor;
		public Zalrafen.Kernel.Engine.Vector3 ColorF;
		public float Opacity;

		public float TriplanarPower;

		public float MaxRoughness;
		public float ScaleRoughness;

		public float ShaderMipmapLodBias;

		public float FlipbookSpeed;
		public float FlipbookOffset;

		/// <summary>Every field the same (by ref, as the texture stage compares its last and next state each frame).</summary>
		public static bool FastEquals(ref V5TextureState a, ref V5TextureState b)
		{
			// Floats are compared with ==, so a NaN in any float field makes a state unequal even
			// to itself, while 0 and -0 compare equal; t is checked last, after the cheap scalar
			// tests.
			return a.ConstColor == b.ConstColor && a.ColorF.x == b.ColorF.x && a.ColorF.y == b.ColorF.y && a.ColorF.z == b.ColorF.z
				&& a.Opacity == b.Opacity && a.TriplanarPower == b.TriplanarPower && a.MaxRoughness == b.MaxRoughness
				&& a.ScaleRoughness == b.ScaleRoughness && a.ShaderMipmapLodBias == b.ShaderMipmapLodBias
				&& a.FlipbookSpeed == b.FlipbookSpeed && a.FlipbookOffset == b.FlipbookOffset && a.t.Equals(b.t);
		}

		#region Constructors

		/// <summary>
		/// Builds a state of the given type whose color and alpha functions both use Replace onto
		/// RGB, while green and blue have target None.
		/// </summary>
		public V5TextureState(TexType type)
		{
			this.t.Type = type;
			this.t.UvSource = TexUvSource.Channel;
			this.t.UvTransform = TexUvTransform.Managed;
			this.t.RimMode = TexRimMode.Rim;
			this.t.Extra = TexExtra.None;
			this.t.JitterEnable = 0;
			this.t.Flipbook = TexFlipbookFlags.All;
			this.t.Roughness = TexRoughness.None;
			this.t.ColorPrep = TexPreparation.None;
			this.t.ColorOp = TexOperation.Replace;
			this.t.ColorTarget = TexTarget.RGB;
			this.t.ColorMask = TexMask.None;
			this.t.GreenPrep = TexPreparation.None;
			this.t.GreenOp = TexOperation.Replace;
			this.t.GreenTarget = TexTarget.None;
			this.t.GreenMask = TexMask.None;
			this.t.BluePrep = TexPreparation.None;
			this.t.BlueOp = TexOperation.Replace;
			this.t.BlueTarget = TexTarget.None;
			this.t.BlueMask = TexMask.None;
			this.t.AlphaPrep = TexPreparation.None;
			this.t.AlphaOp = TexOperation.Replace;
			this.t.AlphaTarget = TexTarget.RGB;
			this.t.AlphaMask = TexMask.None;
			this.ConstColor = 0x00000000;
			this.ColorF = new SlimDX.Vector3(1, 1, 1);
			this.Opacity = 1.0f;
			this.TriplanarPower = 2.0f;
			this.MaxRoughness = 16;
			this.ScaleRoughness = 1;
			this.ShaderMipmapLodBias = 0;
			this.FlipbookSpeed = 1;
			this.FlipbookOffset = 0;
		}

		/// <summary>
		/// Always Texture2D; cf fills the color channel function and af the alpha one, and green
		/// and blue keep target None.
		/// </summary>
		public V5TextureState(ComponentFunction cf, ComponentFunction af)
		{
			this.t.Type = TexType.Texture2D;
			this.t.UvSource = TexUvSource.Channel;
			this.t.UvTransform = TexUvTransform.Managed;
			this.t.RimMode = TexRimMode.Rim;
			this.t.Extra = TexExtra.None;
			this.t.JitterEnable = 0;
			this.t.Flipbook = TexFlipbookFlags.All;
			this.t.Roughness = TexRoughness.None;
			this.t.ColorPrep = cf.Preparation;
			this.t.ColorOp = cf.Operation;
			this.t.ColorTarget = cf.Target;
			this.t.ColorMask = cf.Mask;
			this.t.GreenPrep = TexPreparation.None;
			this.t.GreenOp = TexOperation.Replace;
			this.t.GreenTarget = TexTarget.None;
			this.t.GreenMask = TexMask.None;
			this.t.BluePrep = TexPreparation.None;
			this.t.BlueOp = TexOperation.Replace;
			this.t.BlueTarget = TexTarget.None;
			this.t.BlueMask = TexMask.None;
			this.t.AlphaPrep = af.Preparation;
			this.t.AlphaOp = af.Operation;
			this.t.AlphaTarget = af.Target;
			this.t.AlphaMask = af.Mask;
			this.ConstColor = 0x00000000;
			this.ColorF = new SlimDX.Vector3(1, 1, 1);
			this.Opacity = 1.0f;
			this.TriplanarPower = 2.0f;
			this.MaxRoughness = 16;
			this.ScaleRoughness = 1;
			this.ShaderMipmapLodBias = 0;
			this.FlipbookSpeed = 1;
			this.FlipbookOffset = 0;
		}

		/// <summary>
		/// rf always fills the color slot and af the alpha slot; gf and bf are read only when
		/// separate is true. With separate false the result equals new V5TextureState(rf, af)
		/// whatever gf and bf hold.
		/// </summary>
		public V5TextureState(bool separate, ComponentFunction rf, ComponentFunction gf, ComponentFunction bf, ComponentFunction af)
		{
			this.t.Type = TexType.Texture2D;
			this.t.UvSource = TexUvSource.Channel;
			this.t.UvTransform = TexUvTransform.Managed;
			this.t.RimMode = TexRimMode.Rim;
			this.t.Extra = TexExtra.None;
			this.t.JitterEnable = 0;
			this.t.Flipbook = TexFlipbookFlags.All;
			this.t.Roughness = TexRoughness.None;
			this.t.ColorPrep = rf.Preparation;
			this.t.ColorOp = rf.Operation;
			this.t.ColorTarget = rf.Target;
			this.t.ColorMask = rf.Mask;
			if (separate)
			{
				this.t.GreenPrep = gf.Preparation;
				this.t.GreenOp = gf.Operation;
				this.t.GreenTarget = gf.Target;
				this.t.GreenMask = gf.Mask;
				this.t.BluePrep = bf.Preparation;
				this.t.BlueOp = bf.Operation;
				this.t.BlueTarget = bf.Target;
				this.t.BlueMask = bf.Mask;
			}
			else
			{
				this.t.GreenPrep = TexPreparation.None;
				this.t.GreenOp = TexOperation.Replace;
				this.t.GreenTarget = TexTarget.None;
				this.t.GreenMask = TexMask.None;
				this.t.BluePrep = TexPreparation.None;
				this.t.BlueOp = TexOperation.Replace;
				this.t.BlueTarget = TexTarget.None;
				this.t.BlueMask = TexMask.None;
			}
			this.t.AlphaPrep = af.Preparation;
			this.t.AlphaOp = af.Operation;
			this.t.AlphaTarget = af.Target;
			this.t.AlphaMask = af.Mask;
			this.ConstColor = 0x00000000;
			this.ColorF = new SlimDX.Vector3(1, 1, 1);
			this.Opacity = 1.0f;
			this.TriplanarPower = 2.0f;
			this.MaxRoughness = 16;
			this.ScaleRoughness = 1;
			this.ShaderMipmapLodBias = 0;
			this.FlipbookSpeed = 1;
			this.FlipbookOffset = 0;
		}

		#endregion

		/// <summary>
		/// Hashes only the texture type, so states that differ in other fields share a hash code
		/// and are told apart by the equality check.
		/// </summary>
		public override int GetHashCode()
		{
			return t.Type.GetHashCode();
		}
	}

	public struct VSamplerState
	{
		public VStructUsage Usage;

		public TexAddress AddressU;
		public TexAddress AddressV;
		public TexAddress AddressW;

		public TexFilter AnimFilter; // Flipbook only texture filtering mode
		/// <summary>
		/// Stored as a packed ARGB int; the constructor uses Color.Black.ToArgb(), which is opaque
		/// black, 0xFF000000, or -16777216 as an int.
		/// </summary>
		public int BorderColor;

		public VTextureFilterMag MagFilter;
		public VTextureFilterMin MinFilter;
		public VTextureFilterMip MipFilter;

		public int MaxMipLevel;
		public int MaxAnisotropy;
		public float MipMapLODBias;

		public int ElementIndex;
		public int DMapOffset;

		public bool SrgbTexture;

		// DO NOT REMOVE (BYTE ALIGNMENT!!!)
		public bool Dummy1;
		/// <summary>
		/// Dummy1 through Dummy3 take no part in FastEquals, Equals or CopyState; the constructor
		/// sets them to false.
		/// </summary>
		public bool Dummy2;
		public bool Dummy3;

		/// <summary>
		/// Defaults are wrap addressing on all three axes, point filtering for mag, min and mip,
		/// MaxAnisotropy 1, MaxMipLevel 0 and no LOD bias.
		/// </summary>
		public VSamplerState(VStructUsage usage)
		{
			Usage = usage;
			AddressU = TexAddress.Wrap;
			AddressV = TexAddress.Wrap;
			AddressW = TexAddress.Wrap;
			AnimFilter = TexFilter.None;
			BorderColor = Color.Black.ToArgb();
			MagFilter = VTextureFilterMag.Point;
			MinFilter = VTextureFilterMin.Point;
			MipFilter = VTextureFilterMip.Point;
			MaxMipLevel = 0;
			MaxAnisotropy = 1;
			MipMapLODBias = 0;
			SrgbTexture = false;
			ElementIndex = 0;
			DMapOffset = 0;
			Dummy1 = false;
			Dummy2 = false;
			Dummy3 = false;
		}

		public static bool FastEquals(ref VSamplerState ss1, ref VSamplerState ss2)
		{
			// NOTE1: DO NOT MODIFY THIS PART
			//        This is called once each nodes tree traversal to get optimal sampler configuration


			// For our custom textures we ignore all the other settings
			if ((ss1.Usage == VStructUsage.None || ss1.Usage == VStructUsage.Default) && ss1.Usage == ss2.Usage)
				return true;

			// For any other usage, every field except the Dummy padding must match. Example: two
			// Default states that differ only in AddressU compare equal, but the same pair with a
			// different shared usage compares unequal.
			return ss1.Usage == ss2.Usage && 
               ss1.AddressU == ss2.AddressU && 
               ss1.AddressV == ss2.AddressV &&
               ss1.AddressW == ss2.AddressW &&
			   ss1.AnimFilter == ss2.AnimFilter &&
                ss1.MagFilter == ss2.MagFilter && 
                ss1.MinFilter == ss2.MinFilter &&
               ss1.MipFilter == ss2.MipFilter && 
               ss1.BorderColor == ss2.BorderColor && 
               ss1.MaxMipLevel == ss2.MaxMipLevel && 
               ss1.MaxAnisotropy == ss2.MaxAnisotropy && 
               ss1.ElementIndex == ss2.ElementIndex &&
               ss1.DMapOffset == ss2.DMapOffset &&
               ss1.MipMapLODBias == ss2.MipMapLODBias &&
               ss1.SrgbTexture == ss2.SrgbTexture;
		}

		/// <summary>
		/// Copies only the address, filter, border and mip fields. dest keeps its own Usage,
		/// ElementIndex, DMapOffset and SrgbTexture, so dest can still compare unequal to this
		/// state after the call.
		/// </summary>
		public void CopyState(ref VSamplerState dest)
		{
			dest.AddressU = AddressU;
			dest.AddressV = AddressV;
			dest.AddressW = AddressW;
			dest.AnimFilter = AnimFilter;
			dest.MagFilter = MagFilter;
			dest.MinFilter = MinFilter;
			dest.MipFilter = MipFilter;
			dest.BorderColor = BorderColor;
			dest.MaxMipLevel = MaxMipLevel;
			dest.MaxAnisotropy = MaxAnisotropy;
			dest.MipMapLODBias = MipMapLODBias;
		}
        public override bool Equals(Object obj)
        {
            // A null argument or a boxed value of any other type returns false.
            if (!(obj is VSamplerState))
                return false;

            VSamplerState cmp = (VSamplerState)obj;

            // For our custom textures we ignore all the other settings
            if ((this.Usage == VStructUsage.None || this.Usage == VStructUsage.Default) && this.Usage == cmp.Usage)
                return true;

            // The same rule as FastEquals, so boxed comparisons and hashed lookups agree with the
            // by-ref check.
            return this.Usage == cmp.Usage &&
               this.AddressU == cmp.AddressU &&
               this.AddressV == cmp.AddressV &&
               this.AddressW == cmp.AddressW &&
               this.AnimFilter == cmp.AnimFilter &&
                this.MagFilter == cmp.MagFilter &&
                this.MinFilter == cmp.MinFilter &&
               this.MipFilter == cmp.MipFilter &&
               this.BorderColor == cmp.BorderColor &&
               this.MaxMipLevel == cmp.MaxMipLevel &&
               this.MaxAnisotropy == cmp.MaxAnisotropy &&
               this.ElementIndex == cmp.ElementIndex &&
               this.DMapOffset == cmp.DMapOffset &&
               this.MipMapLODBias == cmp.MipMapLODBias &&
               this.SrgbTexture == cmp.SrgbTexture;
        }

        /// <summary>
        /// Hashes only Usage. Equals returns true only when the two Usage values match, so equal
        /// states always share a hash code, including those equal through the None or Default
        /// shortcut.
        /// </summary>
        public override int GetHashCode()
        {
            return Usage.GetHashCode();
        }
    }
}
