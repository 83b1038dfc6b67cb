/*
 * Holds four fixed Direct3D9 vertex declarations, built once by the static constructor, and
 * converts between them and VVertexType flags. Get picks the declaration for a type, and
 * GetVertexType rebuilds the flags from the usages found in a declaration. IsDeclarationSufficient
 * checks whether one flag set covers another. All elements use stream 0 and share the same leading
 * layout, so each longer declaration extends the shorter ones.
 */
namespace Zalrafen.Kernel.Gfx
{
	using System;
	using S3DX = SlimDX.Direct3D9;

	public sealed class VVertexTypeElements
	{
		public static readonly S3DX.VertexElement[] PosNorm;
		public static readonly S3DX.VertexElement[] PosNormTex;
		public static readonly S3DX.VertexElement[] PosNormTexTan;
		public static readonly S3DX.VertexElement[] PosNormTexTanBinorm;

		private VVertexTypeElements() { }

		/// <summary>
		/// Returns the shared arrays themselves; any other value, including None or a combination
		/// with no entry here, throws.
		/// </summary>
		public static S3DX.VertexElement[] Get(VVertexType type)
		{
			switch (type)
			{
				case VVertexType.PosNorm: return PosNorm;
				case VVertexType.PosNormTex: return PosNormTex;
				case VVertexType.PosNormTexTan: return PosNormTexTan;
				case VVertexType.PosNormTexTanBinorm: return PosNormTexTanBinorm;

				default: throw new Exception("unknown VVertexType: " + type.ToString());
			}
		}

		/// <summary>
		/// The array must end with VertexDeclarationEnd, whose type is Unused, because the loop
		/// stops only there. Each recognised usage ORs in one flag and other usages are ignored; a
		/// null or empty array gives None.
		/// </summary>
		public static VVertexType GetVertexType(S3DX.VertexElement[] declaration)
		{
			VVertexType ret = VVertexType.None;
			if (declaration != null && declaration.Length > 0)
			{
				for (int ind = 0; declaration[ind].Type != S3DX.DeclarationType.Unused; ind++)
				{
					switch (declaration[ind].Usage)
					{
						case S3DX.DeclarationUsage.Position: ret |= VVertexType.Pos; break;
						case S3DX.DeclarationUsage.Normal: ret |= VVertexType.Norm; break;
						case S3DX.DeclarationUsage.TextureCoordinate: ret |= VVertexType.Tex; break;
						case S3DX.DeclarationUsage.Tangent: ret |= VVertexType.Tan; break;
						case S3DX.DeclarationUsage.Binormal: ret |= VVertexType.Binorm; break;
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// Example: needed Pos | Norm | Tex with used Pos | Norm leaves the Tex bit in ~used &amp;
		/// needed, so the result is false; extra bits in used never cause a false.
		/// </summary>
		public static bool IsDeclarationSufficient(VVertexType needed, VVertexType used)
		{
			// Make shure all bits not needed to apply are set
			// when the flag isnt set in needed then it either
			// doesnt matter or the declaration is there.
			used = ~used;

			// When unused is set in the end and the needed flag
			// can be applied return true.
			if ((used & needed) != VVertexType.None)
			{
				return false;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Offsets follow the element sizes, 12 bytes for Float3 and 8 for Float2. Position sits at
		/// 0, normal at 12, texture coordinates at 24, tangent at 32 and binormal at 44, giving a
		/// 56-byte vertex in the largest layout.
		/// </summary>
		static VVertexTypeElements()
		{
			PosNorm = new[]
				{ 
					new S3DX.VertexElement(0, 0, S3DX.DeclarationType.Float3, S3DX.DeclarationMethod.Default, S3DX.DeclarationUsage.Position, 0),
					new S3DX.VertexElement(0, 12, S3DX.DeclarationType.Float3, S3DX.DeclarationMethod.Default, S3DX.DeclarationUsage.Normal, 0),
					S3DX.VertexElement.VertexDeclarationEnd
				};

			PosNormTex = new[]
				{ 
					new S3DX.VertexElement(0,  0, S3DX.DeclarationType.Float3,		S3DX.DeclarationMethod.Default, S3DX.DeclarationUsage.Position,				 0),
					new S3DX.VertexElement(0, 12, S3DX.DeclarationType.Float3,		S3DX.DeclarationMethod.Default, S3DX.DeclarationUsage.Normal,				 	 0),
					new S3DX.VertexElement(0, 24, S3DX.DeclarationType.Float2,		S3DX.DeclarationMethod.Default, S3DX.DeclarationUsage.TextureCoordinate, 	 0),
					S3DX.VertexElement.VertexDeclarationEnd 
				};

			PosNormTexTan = new[]
				{ 
					new S3DX.VertexElement(0,  0, S3DX.DeclarationType.Float3,		S3DX.DeclarationMethod.Default, S3DX.DeclarationUsage.Position,				 0),
					new S3DX.VertexElement(0, 12, S3DX.DeclarationType.Float3,		S3DX.DeclarationMethod.Default, S3DX.DeclarationUsage.Normal,				 	 0),
					new S3DX.VertexElement(0, 24, S3DX.DeclarationType.Float2,		S3DX.DeclarationMethod.Default, S3DX.DeclarationUsage.TextureCoordinate, 	 0),
					new S3DX.VertexElement(0, 32, S3DX.DeclarationType.Float3,		S3DX.DeclarationMethod.Default, S3DX.DeclarationUsage.Tangent, 				 0),
					S3DX.VertexElement.VertexDeclarationEnd 
				};

			PosNormTexTanBinorm = new[]
				{ 
					new S3DX.VertexElement(0,  0, S3DX.DeclarationType.Float3,		S3DX.DeclarationMethod.Default, S3DX.DeclarationUsage.Position,				 0),
					new S3DX.VertexElement(0, 12, S3DX.DeclarationType.Float3,		S3DX.DeclarationMethod.Default, S3DX.DeclarationUsage.Normal,				 	 0),
					new S3DX.VertexElement(0, 24, S3DX.DeclarationType.Float2,		S3DX.DeclarationMethod.Default, S3DX.DeclarationUsage.TextureCoordinate, 	 0),
					new S3DX.VertexElement(0, 32, S3DX.DeclarationType.Float3,		S3DX.DeclarationMethod.Default, S3DX.DeclarationUsage.Tangent, 				 0),
					new S3DX.VertexElement(0, 44, S3DX.DeclarationType.Float3,		S3DX.DeclarationMethod.Default, S3DX.DeclarationUsage.Binormal, 				 0),
					S3DX.VertexElement.VertexDeclarationEnd 
				};
		}
	}
}
