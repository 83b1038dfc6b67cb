/*
 * Holds the state of one 3D mask: texture, transform, mapping, sampler, node and frame. The flags
 * select its options; Luma and Alpha share group mask 6 (2 | 4), while Inverse and InverseBorder
 * each have their own group.
 */
using System;
using System.ComponentModel;
using SlimDX;
using SlimDX.Direct3D9;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics
{
	/// <summary>
	/// Holds data for one 3D mask
	/// </summary>
	struct Mask3D
	{
		internal const int MAX = 64;

		public Mask3DFlags Flags;
		public VTexture Texture;
		public Matrix44A Matrix;
		public Matrix33 Mapping;
		public VSamplerState Sampler;

		public AbsNode AbsNode;
		public ulong Frame;
	}

	/// <summary>
	/// Options of a 3D mask
	/// </summary>
	[Flags]
	public enum Mask3DFlags
	{
		[Browsable(false)]
		None = 0,
		[GroupFlags(1, false, DisplayName = "Inverse")]
		Inverse = 1,
		[GroupFlags(6, true, DisplayName = "Luma")]
		L = 2,
		[GroupFlags(6, true, DisplayName = "Alpha")]
		A = 4,
		[GroupFlags(128, false, DisplayName = "Inverse Border")]
		InverseBorder = 128,
	}
}
