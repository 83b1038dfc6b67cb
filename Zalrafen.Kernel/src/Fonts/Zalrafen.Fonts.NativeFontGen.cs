using System;
using System.Runtime.InteropServices;
using System.Security;
using SlimDX;

namespace Zalrafen.Fonts
{
	public class NativeFontGen
	{
		#region Public types.

		/// <summary>
		/// Result codes from the native generator; Begin/End and Init/Exit mismatches point to
		/// calls made out of order.
		/// </summary>
		public enum Error
		{
			ERR_Ok = 0,
			ERR_InvalidData = 1,
			ERR_InvalidCount = 2,
			ERR_NoCallback = 3,
			ERR_BeginEndMismatch = 4,
			ERR_InitExitMismatch = 5,
			ERR_CallbackFailed = 6
		}

		public enum SegmentEnum
		{
			SEG_BezierBit = 1 << 0,		// MUST be set for the point at a beziers control point (and the end-points around).
			SEG_CloseBit  = 1 << 1,		// Set this on the last point of a contour (i.e. the last point reaching back to the first point)
		}

		public enum WireframeModeEnum
		{
			WM_Off,							// The font does not contain any wireframe data
			WM_Custom,					// The font contains one or more layer of custom user wireframe data
			WM_OriginalContour,	//The font was created with a wireframe consisting of the original contour (Glyph data)
			WM_ProcessedContour, //The font was created with a wireframe consisting of the processed contour
			WM_OriginalMesh,		//The font was created with a complete wireframe of the original mesh
			WM_ProcessedMesh		//The font was created with a complete wireframe of the processed mesh
		}

		public enum VectorModeEnum
		{
			VM_Off,
			VM_Simple,
			VM_Exterior
		}

		public enum TextureModeEnum
		{
			TM_Off,
			TM_8Bit,
			TM_8BitWarped,
			TM_16Bit
		}

		#endregion

		#region Structs.
		
		/// <summary>
		/// Sequential layout passed by ref to native code; the field order must match the native
		/// struct.
		/// </summary>
		public struct GeneratorPara
		{
			public int TextureSize;
			public int VertexBufferSize;
			public int IndexBufferSize;

			public int FontSize;
			public System.IntPtr NewTexture;
			public System.IntPtr NewGeometry;
		}


		public struct FontPara
		{
			public VectorModeEnum VectorMode;
			public TextureModeEnum TextureMode;
			public int TextureFontSize;
			public WireframeModeEnum	WireframeMode;
		}


		/// <summary>
		/// Filled by EndFont per glyph, with page, index, vertex ranges and placement for each id
		/// given to AddGlyph.
		/// </summary>
		public struct GlyphInfo
		{
			// Input
			public int Id;

			// Pages
			public int GeometryPage;
			public int GeometrySubset;
			public int FirstIndex;
			public int LastIndex;

			public int FirstVertex;
			public int VertexCount;

			public int TexturePage;

			// Advance and spacing
			public int AdvanceX;

			public int OffsetX;
			public int OffsetY;

			public int SizeX;
			public int SizeY;

			// Location on page
			public int PosX;
			public int PosY;

			// Wireframe Data
			public int WireframeFirstVertex;
			public int WireframeLastVertex;
		}

		/// <summary>
		/// Field order and sizes form the vertex layout the native side writes; the fat form adds
		/// two UV sets.
		/// </summary>
		public struct FatFontVertex
		{
			public float		x, y;
			public uint			c0;
			public float		u0, v0;
			public float		u1, v1;
		}

		public struct SlimFontVertex
		{
			public float		x, y;
			public uint			c0;
		}

		public struct WireframeVertex
		{
			public float		x, y, z;
			public uint			c0;
		}

		public struct DistanceFieldPara
		{
			public float Steepness;
			public float IsoValue;
			public float IsoPower;
			public float IsoPowerOffset;
			public int InternalSpacing;
			public int ExternalSpacing;
			public int ExtraSpacing;
			public int ExtraFactor;
			public float MaxInside;
			public float MaxOutside;
		}
		#endregion

		#region Native Imports

		[DllImport("Zalrafen.Pure.dll", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
		internal extern static void DefaultGeneratorPara(out GeneratorPara gen);
		[DllImport("Zalrafen.Pure.dll", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
		internal extern static Error InitFontGen(ref GeneratorPara gen);
		[DllImport("Zalrafen.Pure.dll", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
		internal extern static void ExitFontGen();

		[DllImport("Zalrafen.Pure.dll", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
		internal extern static Error BeginFont(ref FontPara para);
		/// <summary>
		/// Vertices are x,y pairs; the segment flags use the SegmentEnum bits as produced by
		/// GetGlyphPolygon.
		/// </summary>
		[DllImport("Zalrafen.Pure.dll", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
		internal extern static Error AddGlyph(int id, int advance, int vertexcount, int segmentcount, float[] vertices, int[] segments);
		[DllImport("Zalrafen.Pure.dll", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
		internal extern static Error PuzzleBarrier();
		/// <summary>
		/// The glyphs array is sized by count, the first parameter, so count must not exceed its
		/// length.
		/// </summary>
		[DllImport("Zalrafen.Pure.dll", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
		internal extern static Error EndFont(int count, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] GlyphInfo[] glyphs, ref DistanceFieldPara dfp);

		[DllImport("Zalrafen.Pure.dll", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
		internal extern static int GetWireframeVertexCount();
		/// <summary>
		/// Passed by ref to the first element, so native code writes count vertices starting there.
		/// </summary>
		[DllImport("Zalrafen.Pure.dll", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
		internal extern static Error GetWireframeVertexData(int count, ref WireframeVertex data);

		#endregion
	}
}
