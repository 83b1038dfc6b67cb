/*
 * Builds static GPU geometry for a block of text. GenerateResource picks a builder by font kind
 * and colouring. Each builder writes one textured quad per character, or a 4x4 vertex grid of nine
 * quads for VAdv2DTextureFont, into buffers from VResStaticFont.BeginLoad and then calls EndLoad.
 * Before writing, a SortVCharsByTexture overload groups characters by texture page and stores the
 * page list and per-page character ranges in instance fields. Builders turn those ranges into
 * geometry subsets, and GenerateResource hands the same fields to the resource right after the
 * builder that filled them.
 */
using System;
using System.Collections.Generic;
using ValueType = System.ValueType;
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Vector3 = SlimDX.Vector3;
using Zalrafen.Kernel.Engine;
using static Zalrafen.Kernel.Tools.PerfMon;
namespace Zalrafen.Fonts
{
	internal class StaticFontRG : IResourceGenerator
	{
		/// <summary>
		/// Index pattern for one four-vertex quad whose vertices 0 and 1 form the left edge and 2
		/// and 3 the right edge; it gives triangles (0, 2, 1) and (1, 2, 3). Builders add 4*j for
		/// character j, so j = 2 yields 8, 10, 9, 9, 10, 11.
		/// </summary>
		private static int[] Face = new int[]{ 0, 2, 1, 1, 2, 3 };
		/// <summary>
		/// Same two-triangle pattern for one cell of the 4x4 grid, where vertex k*4 + l sits at
		/// column posX[k] and row posY[l]. Adding 4 steps to the next column and adding 1 to the
		/// next row, so a cell based at a uses a, a+4, a+1 and a+1, a+4, a+5.
		/// </summary>
		private static int[] FaceAdv = new int[]{ 0, 4, 1, 1, 4, 5 };
		/// <summary>
		/// The only instance, since the constructor is private; every caller therefore shares the
		/// fields below, which hold the values of the most recent build.
		/// </summary>
		public static readonly StaticFontRG SINGLETON = new StaticFontRG ( );
		/// <summary>
		/// Character count of the last build; it fixes the vertex and index counts and bounds every
		/// per-character loop.
		/// </summary>
		private int numChars;
		/// <summary>
		/// Texture page of each geometry subset, in subset order. SortVCharsByTexture writes it,
		/// and it is empty when no character has a page.
		/// </summary>
		private int[] texIndices;
		/// <summary>
		/// Subset boundaries in character units: subset i covers characters ranges[i] up to but
		/// excluding ranges[i+1]. The first entry is 0 and the last is the character count.
		/// </summary>
		private int[] ranges;
		/// <summary>
		/// Translation row (M41, M42, M43) of the first character's transformation, passed to the
		/// resource together with ranges and texIndices.
		/// </summary>
		private Vector3 firstVCharTranslate;
		private StaticFontRG ( )
		{
		}
		/// <summary>
		/// Fills reuse when it is a VResStaticFont and otherwise a new one, and returns that
		/// resource in every case. When a reused resource gets no new geometry, it is reset and its
		/// ranges are cleared. A new resource whose build failed is returned without ranges being
		/// set.
		/// </summary>
		public VResource GenerateResource ( IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device )
		{
			VResStaticFont resStaticFont = (reuse as VResStaticFont);
			if ( resStaticFont == null)
			{
				resStaticFont = new VResStaticFont ( manager, device );
			}
			// parameterSet must box a StaticFontPS; the unboxing cast throws InvalidCastException
			// for any other value type.
			StaticFontPS staticFontPS = ( StaticFontPS ) parameterSet;
			VResText vResText = ( VResText ) staticFontPS.Text;
			bool initialized = false;
			
			// Nothing is built unless the text resource exists, is valid and has text; otherwise
			// initialized stays false.
			if ( vResText != null && vResText.IsValid && vResText.Text != null )
			{
				// Font kinds are tested in this order, and the first match wins. A font matching
				// none of them leaves initialized false. Multi-coloured text selects builders
				// whose vertices carry a per-character colour.
				if ( staticFontPS.Font is VTextureFontEx)
				{
					if ( !vResText.Text.IsMultiColored)
						initialized = InitializeBuffer ( staticFontPS, resStaticFont );
					else
						initialized = InitializeBufferColored ( staticFontPS, resStaticFont );
				}
				else if ( staticFontPS.Font is VAdv2DTextureFont)
				{
					if ( !vResText.Text.IsMultiColored)
						initialized = InitializeBufferAdv ( staticFontPS, resStaticFont );
					else
						initialized = InitializeBufferAdvColored ( staticFontPS, resStaticFont );
				}
				else if ( staticFontPS.Font is VTextureFont)
				{
					// This font kind has only an uncoloured builder, and it draws the text's
					// Emojis list rather than the characters of FontIndex.
					initialized = InitializeBufferTex ( staticFontPS, resStaticFont );
				}

				// Runs whenever the text was usable, whether or not the build succeeded.
				resStaticFont.SetPrimitive ( );
			}
			// The fields read here were just written by the builder's SortVCharsByTexture call
			// during this same GenerateResource call.
			if ( initialized)
			{
				resStaticFont.SetTexRangesAndIndices( ranges, texIndices, firstVCharTranslate );
			}
			else if ( resStaticFont == reuse )
			{
				// Resetting and handing over empty ranges keeps a reused resource from drawing
				// geometry left from an older text.
				resStaticFont.Reset ();
				resStaticFont.SetTexRangesAndIndices( null, null, new Vector3() );
			}
			return resStaticFont;
		}
		/// <summary>
		/// Resources from this generator are accounted to video memory.
		/// </summary>
		public MemoryPools ResourceMemoryPool
		{
			get
			{
				return MemoryPools.Video;
			}
		}
		/// <summary>
		/// Generation work is measured under the resource manager's text token.
		/// </summary>
		public Token PerformanceToken
		{
			get
			{
				return VResourceManager.VResTextToken;
			}
		}
		/// <summary>
		/// Builds one four-vertex quad per character of paramSet.FontIndex for a VTextureFontEx. It
		/// returns false for a null or empty character array and for any exception, which the catch
		/// swallows without logging.
		/// </summary>
		private unsafe bool InitializeBuffer ( StaticFontPS paramSet, VResStaticFont resource )
		{
			bool result;
			try
			{
				VTextureFontEx vTexFont = ( paramSet.Font as VTextureFontEx );
				if ( vTexFont == null )
				{
					throw new ArgumentException ( "Cannot create buffers for StaticFont from wrong VFont type in parameter set!", "paramSet.Font" );
				}
				VChar[] vChars = paramSet.Text.Resource.Text.GetVCharsByFontIndex ( paramSet.FontIndex );
				if ( vChars == null || vChars.Length == 0 )
				{
					result = false;
				}
				else
				{
					// Taken from the array before sorting, so this is the first character in text
					// order, not in page order.
					firstVCharTranslate = new Vector3( vChars[0].Transformation.M41, vChars[0].Transformation.M42, vChars[0].Transformation.M43);
					numChars = vChars.Length;
					// Sorting sets texIndices and ranges and may reorder vChars. Everything below
					// must use the returned array so that each page's characters sit in one
					// contiguous block.
					vChars = SortVCharsByTexture ( vChars, vTexFont );
					GeometryPara geometryPara = default(GeometryPara);
					geometryPara.UpdatePattern = BufferUpdatePattern.Static;
					geometryPara.VertexFormat = VertexFormat.PositionNormalTexture0;
					// The largest index is numChars*4 - 1, so 16-bit indices are used below 65535
					// vertices. For example, 16383 characters give 65532 vertices and 16-bit
					// indices, while 16384 give 65536 vertices and 32-bit indices.
					geometryPara.IndexFormat = numChars * 4 < 65535 ? IndexFormat.Index16Bit : IndexFormat.Index32Bit;
					geometryPara.VertexCount = numChars * 4;
					geometryPara.IndexCount = numChars * 6;
					// One subset per texture page; when no character had a page this is zero and
					// the subset loop writes nothing.
					geometryPara.SubsetCount = texIndices.Length;
					geometryPara.Topology = Topology.TriangleList;
					CustomVertex.PositionNormalTextured * vertices = null;
					void * indices = null;
					GeometrySubset * subsets = null;
					// BeginLoad supplies vertex, index and subset buffers sized by geometryPara.
					// They are written through raw pointers until EndLoad, so the counts set above
					// bound every write below.
					resource.BeginLoad ( ref geometryPara, ( void * * ) (&vertices), (&indices), (&subsets) );
					for ( int i = 0; i < geometryPara.SubsetCount; i++ )
					{
						// Converts character ranges to index and vertex ranges. With ranges {0, 3,
						// 5}, subset 1 starts at index 18 with 12 indices and at vertex 12 with 8
						// vertices.
						subsets[i].IndexFirst = ranges[i] * 6;
						subsets[i].IndexCount = ( ranges[i + 1] - ranges[i] ) * 6;
						subsets[i].VertexFirst = ranges[i] * 4;
						subsets[i].VertexCount = ( ranges[i + 1] - ranges[i] ) * 4;
					}
					VStyledTextureFont styledTextureFont = vTexFont.StyledTextureFont;
					VTextureFontTextureInfo[] textureInfos = styledTextureFont.TextureInfos;
					VTextureGlyphInfo[] glyphInfos = styledTextureFont.GlyphInfos;
					// The start value differs from the first glyph's page unless that page is
					// 65535, so the first glyph loads the page metrics.
					ushort currentTexture = 65535;
					// emScale brings glyph metrics from the font's EmSize to BaseEmSize, and scale
					// combines it with the font's ScaleToRef.
					float emScale = ( float ) VStyledTextureFont.BaseEmSize / ( float ) styledTextureFont.EmSize;
					float scale = paramSet.Font.ScaleToRef * emScale ;
					float effectOffsetX = 0f;
					float effectOffsetY = 0f;
					float baselineOffset = 0f;
					float texWidth = 1f;
					float texHeight = 1f;
                    // Page metrics are recomputed only when the page changes; because characters
                    // come grouped by page, this happens once per page group.
                    for ( int j = 0; j < numChars; j++ )
					{
						VChar vChar = vChars[j];
						int glyphIndex;
						int textureIndex;
						// A character without a glyph gets no vertices written, but its four
						// vertex slots and six indices are still allocated and emitted below.
						if ( styledTextureFont.TryGetTextureIndex ( vChar.Character, out textureIndex, out glyphIndex ) )
						{
							VTextureGlyphInfo vTextureGlyphInfo = glyphInfos[glyphIndex];
							if ( vTextureGlyphInfo.TextureIndex != currentTexture )
							{
								currentTexture = vTextureGlyphInfo.TextureIndex;
								// Page size in units of 1024 times scale: a 2048-wide page with
								// scale 0.5 gives texWidth 1.0, so a glyph spanning 0.25 in U is
								// 0.25 wide.
								texWidth = ( float ) textureInfos[( int ) (currentTexture)].Width / 1024f * scale;
								texHeight = ( float ) textureInfos[( int ) (currentTexture)].Height / 1024f * scale;
								effectOffsetX = textureInfos[( int ) (currentTexture)].EffectOffsetU * texWidth;
								effectOffsetY = textureInfos[( int ) (currentTexture)].EffectOffsetV * texHeight;
								// The typeface baseline times EmSize, divided by the page height,
								// gives a page-normalised height. Multiplied by texHeight and
								// increased by effectOffsetY, it is added to each quad's top edge.
								baselineOffset = ( float ) ( styledTextureFont.GlyphTypeface.Baseline * styledTextureFont.EmSize / textureInfos[( int ) (currentTexture)].Height ) * texHeight + effectOffsetY;
							}
							float glyphWidth = ( vTextureGlyphInfo.U2 - vTextureGlyphInfo.U1 ) * texWidth;
							float glyphHeight = ( vTextureGlyphInfo.V2 - vTextureGlyphInfo.V1 ) * texHeight;
							// Four vertices per character, so character j starts at vertex 4*j,
							// matching the Face offsets used for the indices.
							int vertexIndex = j << 2;
							Matrix transformation = vChar.Transformation;
							// Only the translation row of the transformation is used, so rotation
							// or scale held in it has no effect on this builder's quads.
							float x = transformation.M41 * VFont.VFONT_CHAR_SIZE_REF - effectOffsetX;
							float y = transformation.M42 * VFont.VFONT_CHAR_SIZE_REF + baselineOffset;
							// Vertex 0 is the top-left corner (x, y) with UV (U1, V1). The quad
							// extends glyphWidth to the right and glyphHeight downward, and every
							// vertex has the normal (0, 0, -1).
							vertices[vertexIndex] = new CustomVertex.PositionNormalTextured ( x, y, 0f, 0f, 0f, -1f, vTextureGlyphInfo.U1, vTextureGlyphInfo.V1 );
							vertices[1 + vertexIndex] = new CustomVertex.PositionNormalTextured ( x, y - glyphHeight, 0f, 0f, 0f, -1f, vTextureGlyphInfo.U1, vTextureGlyphInfo.V2 );
							vertices[2 + vertexIndex] = new CustomVertex.PositionNormalTextured ( x + glyphWidth, y, 0f, 0f, 0f, -1f, vTextureGlyphInfo.U2, vTextureGlyphInfo.V1 );
							vertices[3 + vertexIndex] = new CustomVertex.PositionNormalTextured ( x + glyphWidth, y - glyphHeight, 0f, 0f, 0f, -1f, vTextureGlyphInfo.U2, vTextureGlyphInfo.V2 );
						}
					}

					// Emits Face offset by 4*j for every character, including characters that had
					// no glyph.
					if ( geometryPara.IndexFormat == IndexFormat.Index16Bit)
					{
						ushort* indices16 = ( ushort * ) indices;
						int index = 0;
						for ( int j = 0; j < numChars; j++ )
						{
							indices16[index++] = ( ushort ) (Face[0] + (j << 2));
							indices16[index++] = ( ushort ) (Face[1] + (j << 2));
							indices16[index++] = ( ushort ) (Face[2] + (j << 2));
							indices16[index++] = ( ushort ) (Face[3] + (j << 2));
							indices16[index++] = ( ushort ) (Face[4] + (j << 2));
							indices16[index++] = ( ushort ) (Face[5] + (j << 2));
						}
					}
					else
					{
						uint* indices32 = ( uint * ) indices;
						int index = 0;
						for ( int j = 0; j < numChars; j++ )
						{
							indices32[index++] = ( uint ) ( Face[0] + ( j << 2 ) );
							indices32[index++] = ( uint ) ( Face[1] + ( j << 2 ) );
							indices32[index++] = ( uint ) ( Face[2] + ( j << 2 ) );
							indices32[index++] = ( uint ) ( Face[3] + ( j << 2 ) );
							indices32[index++] = ( uint ) ( Face[4] + ( j << 2 ) );
							indices32[index++] = ( uint ) ( Face[5] + ( j << 2 ) );
						}
					}
					resource.EndLoad ( -1, -1, -1 );
					result = true;
				}
			}
			catch
			{
				result = false;
			}
			return result;
		}
		/// <summary>
		/// Builds one quad per entry of the text's Emojis list from a VTextureFont's glyph pages.
		/// Unlike the other builders, it logs any exception before returning false.
		/// </summary>
		private unsafe bool InitializeBufferTex ( StaticFontPS paramSet, VResStaticFont resource )
		{
			bool result;
			try
			{
				VTextureFont vTexFont = ( paramSet.Font as VTextureFont );
				if ( vTexFont == null )
				{
					throw new ArgumentException ( "Cannot create buffers for StaticFont from wrong VFont type in parameter set!", "paramSet.Font" );
				}
				// The Emojis list replaces the FontIndex characters used by the other builders.
				VChar[] vChars = paramSet.Text.Resource.Text.Emojis;
				if ( vChars == null || vChars.Length == 0 )
				{
					result = false;
				}
				else
				{
					firstVCharTranslate = new Vector3( vChars[0].Transformation.M41, vChars[0].Transformation.M42, vChars[0].Transformation.M43);
					numChars = vChars.Length;
					// This overload reads pages from TextureGlyphs and treats codes beyond its
					// length as having no page.
					vChars = SortVCharsByTexture ( vChars, vTexFont );
					GeometryPara geometryPara = default(GeometryPara);
					geometryPara.UpdatePattern = BufferUpdatePattern.Static;
					geometryPara.VertexFormat = VertexFormat.PositionNormalTexture0;
					geometryPara.IndexFormat = numChars * 4 < 65535 ? IndexFormat.Index16Bit : IndexFormat.Index32Bit;
					geometryPara.VertexCount = numChars * 4;
					geometryPara.IndexCount = numChars * 6;
					geometryPara.SubsetCount = texIndices.Length;
					geometryPara.Topology = Topology.TriangleList;
					CustomVertex.PositionNormalTextured * vertices = null; 
					void * indices = null;
					GeometrySubset * subsets = null;
					resource.BeginLoad ( ref geometryPara, ( void * * ) (&vertices), (&indices), (&subsets) );
					for ( int i = 0; i < geometryPara.SubsetCount; i++ )
					{
						subsets[i].IndexFirst = ranges[i] * 6;
						subsets[i].IndexCount = ( ranges[i + 1] - ranges[i] ) * 6;
						subsets[i].VertexFirst = ranges[i] * 4;
						subsets[i].VertexCount = ( ranges[i + 1] - ranges[i] ) * 4;
					}
					CreateTexturePara[] textureParas = vTexFont.TextureParas;
					Zalrafen.FileFormat.sTextureFontGlyph[] textureGlyphs = vTexFont.TextureGlyphs;
					// The int.MaxValue start forces the page size to be loaded at the first
					// character that has a page.
					int texturePage = 2147483647;
					float pageWidth = 0f;
					float pageHeight = 0f;
					
					for ( int j = 0; j < numChars; j++ )
					{
						VChar vChar = vChars[j];
						// The character code indexes TextureGlyphs directly. A code beyond its
						// length throws here, and the catch below logs it and returns false.
						Zalrafen.FileFormat.sTextureFontGlyph glyph = textureGlyphs[( ( int ) vChar.Character )];
						// Page 65535 marks a non-existant character: it has no page and gets an empty quad.
						bool noGlyph = glyph.TexturePage == 65535;
						// A glyph with no page keeps the previous page size for its UVs, but its
						// quad gets zero size below.
						if ( glyph.TexturePage != texturePage && !noGlyph )
						{
							texturePage = glyph.TexturePage;
							pageWidth = ( float ) textureParas[texturePage].SizeX;
							pageHeight = ( float ) textureParas[texturePage].SizeY;
						}
						// Converts the pixel rectangle to texture coordinates: PosX 64 and SizeX
						// 32 on a 256-wide page give u1 0.25 and u2 0.375.
						float u1 = glyph.PosX / pageWidth;
						float v1 = glyph.PosY / pageHeight;
						float u2 = ( glyph.PosX + glyph.SizeX ) / pageWidth;
						float v2 = ( glyph.PosY + glyph.SizeY ) / pageHeight;
						int vertexIndex = j << 2;
						Matrix transformation = vChar.Transformation;
						// Only the translation row is used, scaled by VFONT_CHAR_SIZE_REF as in
						// the other builders.
						float x = transformation.M41 * VFont.VFONT_CHAR_SIZE_REF;
						float y = transformation.M42 * VFont.VFONT_CHAR_SIZE_REF;
						// Both sides come from WidthB, so every quad is square; glyphs without a
						// page get zero size and collapse to a point at (x, y).
						float width = noGlyph ? 0f : (float)vChar.WidthB * VFont.VFONT_CHAR_SIZE_REF;
						float height = noGlyph ? 0f : (float)vChar.WidthB* VFont.VFONT_CHAR_SIZE_REF;
						// This quad grows upward from y: vertex 0 is (x, y + height) with V1 and
						// vertex 1 is (x, y) with V2. The Face index order is the same as in the
						// other builders.
						vertices[vertexIndex] = new CustomVertex.PositionNormalTextured ( x, y + height, 0f, 0f, 0f, -1f, u1, v1 );
						vertices[1 + vertexIndex] = new CustomVertex.PositionNormalTextured ( x, y, 0f, 0f, 0f, -1f, u1, v2 );
						vertices[2 + vertexIndex] = new CustomVertex.PositionNormalTextured ( x + width, y + height, 0f, 0f, 0f, -1f, u2, v1 );
						vertices[3 + vertexIndex] = new CustomVertex.PositionNormalTextured ( x + width, y, 0f, 0f, 0f, -1f, u2, v2 );					
					}
					// Index layout matches InitializeBuffer, four vertices and six indices per
					// character.
					if ( geometryPara.IndexFormat == IndexFormat.Index16Bit)
					{
						ushort* indices16 = ( ushort * ) indices;
						int index = 0;
						for ( int j = 0; j < numChars; j++ )
						{
							indices16[index++] = ( ushort ) (Face[0] + (j << 2));
							indices16[index++] = ( ushort ) (Face[1] + (j << 2));
							indices16[index++] = ( ushort ) (Face[2] + (j << 2));
							indices16[index++] = ( ushort ) (Face[3] + (j << 2));
							indices16[index++] = ( ushort ) (Face[4] + (j << 2));
							indices16[index++] = ( ushort ) (Face[5] + (j << 2));
						}
					}
					else
					{
						uint* indices32 = ( uint * ) indices;
						int index = 0;
						for ( int j = 0; j < numChars; j++ )
						{
							indices32[index++] = ( uint ) ( Face[0] + ( j << 2 ) );
							indices32[index++] = ( uint ) ( Face[1] + ( j << 2 ) );
							indices32[index++] = ( uint ) ( Face[2] + ( j << 2 ) );
							indices32[index++] = ( uint ) ( Face[3] + ( j << 2 ) );
							indices32[index++] = ( uint ) ( Face[4] + ( j << 2 ) );
							indices32[index++] = ( uint ) ( Face[5] + ( j << 2 ) );
						}
					}
					resource.EndLoad ( -1, -1, -1 );
					result = true;
				}
			}
			catch ( Exception e )
			{
				// Only the message is logged; VPopup.Never suppresses a popup, and the caller sees
				// only the false result.
				VLog.Error( "StaticFontRG", string.Format( "Could not create Buffers for static Emoji rendering: {0}", e.Message ), VPopup.Never );
				result = false;
			}
			return result;
		}
		/// <summary>
		/// Same quad layout as InitializeBuffer, but with a vertex format that carries each
		/// character's colour. Quad sizes and offsets are also scaled by the character's own M11.
		/// </summary>
		private unsafe bool InitializeBufferColored ( StaticFontPS paramSet, VResStaticFont resource )
		{
			bool result;
			try
			{
				VTextureFontEx vTexFont = ( paramSet.Font as VTextureFontEx );
				if ( vTexFont == null )
				{
					throw new ArgumentException ( "Cannot create buffers for StaticFont from wrong VFont type in parameter set!", "paramSet.Font" );
				}
				VChar[] vChars = paramSet.Text.Resource.Text.GetVCharsByFontIndex ( paramSet.FontIndex );
				if ( vChars == null || vChars.Length == 0 )
				{
					result = false;
				}
				else
				{
					firstVCharTranslate = new Vector3( vChars[0].Transformation.M41, vChars[0].Transformation.M42, vChars[0].Transformation.M43);
					numChars = vChars.Length;
					vChars = SortVCharsByTexture ( vChars, vTexFont );
					GeometryPara geometryPara = default(GeometryPara);
					geometryPara.UpdatePattern = BufferUpdatePattern.Static;
					// The colour-carrying vertex format matches the PositionNormalColorTextured
					// pointer type used below.
					geometryPara.VertexFormat = VertexFormat.PositionNormalColorTexture0;
					geometryPara.IndexFormat = numChars * 4 < 65535 ? IndexFormat.Index16Bit : IndexFormat.Index32Bit;
					geometryPara.VertexCount = numChars * 4;
					geometryPara.IndexCount = numChars * 6;
					geometryPara.SubsetCount = texIndices.Length;
					geometryPara.Topology = Topology.TriangleList;
					CustomVertex.PositionNormalColorTextured* vertices = null;
					void * indices = null;
					GeometrySubset * subsets = null;
					resource.BeginLoad ( ref geometryPara, ( void * * ) (&vertices), (&indices), (&subsets) );
					for ( int i = 0; i < geometryPara.SubsetCount; i++ )
					{
						subsets[i].IndexFirst = ranges[i] * 6;
						subsets[i].IndexCount = ( ranges[i + 1] - ranges[i] ) * 6;
						subsets[i].VertexFirst = ranges[i] * 4;
						subsets[i].VertexCount = ( ranges[i + 1] - ranges[i] ) * 4;
					}
					VStyledTextureFont styledTextureFont = vTexFont.StyledTextureFont;
					VTextureFontTextureInfo[] textureInfos = styledTextureFont.TextureInfos;
					VTextureGlyphInfo[] glyphInfos = styledTextureFont.GlyphInfos;
					ushort currentTexture = 65535;
					float emScale = ( float ) VStyledTextureFont.BaseEmSize / ( float ) styledTextureFont.EmSize;
					// emScale is applied inside texWidth and texHeight here instead, so the
					// product matches the uncoloured builder's page scale.
					float scale = paramSet.Font.ScaleToRef;
					float effectOffsetX = 0f;
					float effectOffsetY = 0f;
					float baselineOffset = 0f;
					float texWidth = 1f;
					float texHeight = 1f;
					for ( int j = 0; j < numChars; j++ )
					{
						VChar vChar = vChars[j];
						int glyphIndex;
						int textureIndex;
						if ( styledTextureFont.TryGetTextureIndex ( vChar.Character, out textureIndex, out glyphIndex ) )
						{
							VTextureGlyphInfo vTextureGlyphInfo = glyphInfos[glyphIndex];
							if ( vTextureGlyphInfo.TextureIndex != currentTexture )
							{
								currentTexture = vTextureGlyphInfo.TextureIndex;
								texWidth = ( float ) textureInfos[( int ) (currentTexture)].Width / 1024f * emScale * scale;
								texHeight = ( float ) textureInfos[( int ) (currentTexture)].Height / 1024f * emScale * scale;
								effectOffsetX = textureInfos[( int ) (currentTexture)].EffectOffsetU * texWidth;
								effectOffsetY = textureInfos[( int ) (currentTexture)].EffectOffsetV * texHeight;
								baselineOffset = ( float ) ( styledTextureFont.GlyphTypeface.Baseline * styledTextureFont.EmSize / textureInfos[( int ) (currentTexture)].Height ) * texHeight + effectOffsetY;
							}
							// M11 is taken as the character's scale. It multiplies width, height
							// and both offsets alike, so 2.0 doubles the quad about its translated
							// origin.
							float charScale = vChar.Transformation.M11;
							float glyphWidth = ( vTextureGlyphInfo.U2 - vTextureGlyphInfo.U1 ) * texWidth * charScale;
							float glyphHeight = ( vTextureGlyphInfo.V2 - vTextureGlyphInfo.V1 ) * texHeight * charScale;
							int vertexIndex = j << 2;
							// The colour is packed once as ARGB and written to all four vertices,
							// so each character is one flat colour.
							int color = vChar.Color.ToArgb();
							Matrix transformation = vChar.Transformation;
							// Offsets are multiplied by charScale like the glyph size, so a scaled
							// character keeps its offsets in proportion.
							float x = transformation.M41 * VFont.VFONT_CHAR_SIZE_REF - effectOffsetX * charScale;
							float y = transformation.M42 * VFont.VFONT_CHAR_SIZE_REF + baselineOffset * charScale;
							vertices[vertexIndex] = new CustomVertex.PositionNormalColorTextured ( x, y, 0f, 0f, 0f, -1f, color, vTextureGlyphInfo.U1, vTextureGlyphInfo.V1 );
							vertices[1 + vertexIndex] = new CustomVertex.PositionNormalColorTextured ( x, y - glyphHeight, 0f, 0f, 0f, -1f, color, vTextureGlyphInfo.U1, vTextureGlyphInfo.V2 );
							vertices[2 + vertexIndex] = new CustomVertex.PositionNormalColorTextured ( x + glyphWidth, y, 0f, 0f, 0f, -1f, color, vTextureGlyphInfo.U2, vTextureGlyphInfo.V1 );
							vertices[3 + vertexIndex] = new CustomVertex.PositionNormalColorTextured ( x + glyphWidth, y - glyphHeight, 0f, 0f, 0f, -1f, color, vTextureGlyphInfo.U2, vTextureGlyphInfo.V2 );
						}
					}
					// Index layout is identical to InitializeBuffer because each character still
					// has four vertices.
					if ( geometryPara.IndexFormat == IndexFormat.Index16Bit)
					{
						ushort* indices16 = ( ushort * ) indices;
						int index = 0;
						for ( int j = 0; j < numChars; j++ )
						{
							indices16[index++] = ( ushort ) (Face[0] + (j << 2));
							indices16[index++] = ( ushort ) (Face[1] + (j << 2));
							indices16[index++] = ( ushort ) (Face[2] + (j << 2));
							indices16[index++] = ( ushort ) (Face[3] + (j << 2));
							indices16[index++] = ( ushort ) (Face[4] + (j << 2));
							indices16[index++] = ( ushort ) (Face[5] + (j << 2));
						}
					}
					else
					{
						uint* indices32 = ( uint * ) indices;
						int index = 0;
						for ( int j = 0; j < numChars; j++ )
						{
							indices32[index++] = ( uint ) ( Face[0] + ( j << 2 ) );
							indices32[index++] = ( uint ) ( Face[1] + ( j << 2 ) );
							indices32[index++] = ( uint ) ( Face[2] + ( j << 2 ) );
							indices32[index++] = ( uint ) ( Face[3] + ( j << 2 ) );
							indices32[index++] = ( uint ) ( Face[4] + ( j << 2 ) );
							indices32[index++] = ( uint ) ( Face[5] + ( j << 2 ) );
						}
					}
					resource.EndLoad ( -1, -1, -1 );
					result = true;
				}
			}
			catch
			{
				result = false;
			}
			return result;
		}
		/// <summary>
		/// Builds a 4x4 vertex grid, nine quads, per character for a VAdv2DTextureFont, after
		/// dropping characters the font cannot map. The grid pads the glyph rectangle on all sides
		/// with a border drawn from texture spacing around the glyph.
		/// </summary>
		private unsafe bool InitializeBufferAdv ( StaticFontPS paramSet, VResStaticFont resource )
		{
			bool result;
			try
			{
				VAdv2DTextureFont vTexFont = ( paramSet.Font as VAdv2DTextureFont );
				if ( vTexFont == null )
				{
					throw new ArgumentException ( "Cannot create buffers for StaticFont from wrong VFont type in parameter set!", "paramSet.Font" );
				}
				VChar[] vChars = paramSet.Text.Resource.Text.GetVCharsByFontIndex ( paramSet.FontIndex );
				// Filtering first means every remaining character has a glyph, so all 16 vertices
				// of each are written below. A text with no mapped characters returns false.
				vChars = RemoveUnmapped ( vChars, vTexFont );
				if ( vChars == null || vChars.Length == 0 )
				{
					result = false;
				}
				else
				{
					firstVCharTranslate = new Vector3( vChars[0].Transformation.M41, vChars[0].Transformation.M42, vChars[0].Transformation.M43);
					numChars = vChars.Length;
					vChars = SortVCharsByTexture ( vChars, vTexFont );
					GeometryPara geometryPara = default(GeometryPara);
					geometryPara.UpdatePattern = BufferUpdatePattern.Static;
					geometryPara.Flags = GeometryParaFlags.AdvancedFont;
					geometryPara.VertexFormat = VertexFormat.PositionNormalTexture0;
					// 16 vertices per character: 4095 characters give 65520 vertices and 16-bit
					// indices, while 4096 give 65536 vertices and 32-bit indices.
					geometryPara.IndexFormat = numChars * 4 * 4 < 65535 ? IndexFormat.Index16Bit : IndexFormat.Index32Bit;
					geometryPara.VertexCount = numChars * 16;
					// Nine cells of two triangles each give 54 indices per character.
					geometryPara.IndexCount = numChars * 9 * 6;
					geometryPara.SubsetCount = texIndices.Length;
					geometryPara.Topology = Topology.TriangleList;
					CustomVertex.PositionNormalTextured* vertices = null;
					void * indices = null;
					GeometrySubset * subsets = null;
					resource.BeginLoad ( ref geometryPara, ( void * * ) (&vertices), (&indices), (&subsets) );
					for ( int i = 0; i < geometryPara.SubsetCount; i++ )
					{
						// Same range conversion with 54 indices and 16 vertices per character:
						// ranges {0, 3, 5} give subset 1 an IndexFirst of 162, IndexCount 108,
						// VertexFirst 48 and VertexCount 32.
						subsets[i].IndexFirst = ranges[i] * 9 * 6;
						subsets[i].IndexCount = ( ranges[i + 1] - ranges[i] ) * 9 * 6;
						subsets[i].VertexFirst = ranges[i] * 16;
						subsets[i].VertexCount = ( ranges[i + 1] - ranges[i] ) * 16;
					}
					VTextureGlyphInfo[] glyphInfos = vTexFont.GlyphInfos;
					NativeFontGen.DistanceFieldPara distanceFieldParams = vTexFont.DistanceFieldParams;
					// Texture size is fixed at 2048 for every page; spacings convert from texels
					// to UV by dividing by it.
					float texSize = 2048f;
					float scale = paramSet.Font.ScaleToRef;
					// Both factors equal 2 * ScaleToRef, since 2048 / 1024 = 2.
					float scaleU = texSize / 1024f * scale ;
					float scaleV = texSize / 1024f * scale;
					// With InternalSpacing 4, ExtraSpacing 8, ExtraFactor 0.5 and scale 1:
					// innerSpacing = 4/2048 and outerSpacing = 12/2048. The border becomes
					// 8/2048*2 = 0.0078125, and extra becomes 4/2048*2 = 0.00390625.
					float innerSpacing = ( float ) distanceFieldParams.InternalSpacing / texSize;
					float outerSpacing = ( float ) ( distanceFieldParams.InternalSpacing + distanceFieldParams.ExtraSpacing ) / texSize;
					// border is the distance from the glyph box to the grid's outer edge in
					// position units. The inner ring lies extra inside it, at InternalSpacing
					// scaled to position units.
					float border = ( float ) ( distanceFieldParams.InternalSpacing + distanceFieldParams.ExtraSpacing * distanceFieldParams.ExtraFactor ) / texSize * scaleU ;
					float extra = (float) (distanceFieldParams.ExtraSpacing * distanceFieldParams.ExtraFactor) / texSize * scaleU;
					// Half a texel added to every UV coordinate below.
					float halfTexel = 0.5f / texSize;
					// Scratch arrays reused for each character: four column x positions, four row
					// y positions and their matching UVs.
					float[] posX = new float[4];
					float[] posY = new float[4];
					float[] texU = new float[4];
					float[] texV = new float[4];
					for ( int j = 0; j < numChars; j++ )
					{
						VChar vChar = vChars[j];
						int glyphIndex;
						if ( vTexFont.GlyphToGlyphInfoMap.TryGetValue ( ( int ) vChar.Character, out glyphIndex ) )
						{
							VTextureGlyphInfo vTextureGlyphInfo = glyphInfos[glyphIndex];
							// 16 vertices per character, so character j starts at vertex 16*j.
							int vertexIndex = j << 4;
							Matrix transformation = vChar.Transformation;
							// Quad size is the glyph's UV extent scaled to position units, plus a
							// border on both sides.
							float quadWidth = ( vTextureGlyphInfo.U2 - vTextureGlyphInfo.U1 ) * scaleU + 2f * border;
							float quadHeight = ( vTextureGlyphInfo.V2 - vTextureGlyphInfo.V1 ) * scaleV + 2f * border ;
							float x = transformation.M41 * VFont.VFONT_CHAR_SIZE_REF;
							float y = transformation.M42 * VFont.VFONT_CHAR_SIZE_REF;
							// Columns from left to right are the outer left edge, inner left,
							// inner right and outer right edge. The inner pair sits extra inside
							// the outer pair.
							posX[0] = x - border ;
							posX[1] = x - (border - extra);
							posX[2] = x - ( border + extra ) + quadWidth;
							posX[3] = x - border + quadWidth;
							// Rows run downward: the top edge is y + border minus YOff in position
							// units, the inner rows sit extra inside, and the bottom edge lies
							// quadHeight below the top.
							posY[0] = y + ( border - vTextureGlyphInfo.YOff * scaleV ) ;
							posY[1] = y + (border - vTextureGlyphInfo.YOff * scaleV - extra);
							posY[2] = y + ( border - vTextureGlyphInfo.YOff * scaleV + extra ) - quadHeight;
							posY[3] = y + (border - vTextureGlyphInfo.YOff * scaleV) - quadHeight;
							// UV columns mirror the positions, with outer at outerSpacing and
							// inner at innerSpacing beyond U1 and U2, so the centre cell maps the
							// glyph plus its internal spacing.
							texU[0] = vTextureGlyphInfo.U1 - outerSpacing + halfTexel;
							texU[1] = vTextureGlyphInfo.U1 - innerSpacing + halfTexel;
							texU[2] = vTextureGlyphInfo.U2 + innerSpacing + halfTexel;
							texU[3] = vTextureGlyphInfo.U2 + outerSpacing + halfTexel;
							texV[0] = vTextureGlyphInfo.V1 - outerSpacing + halfTexel;
							texV[1] = vTextureGlyphInfo.V1 - innerSpacing + halfTexel;
							texV[2] = vTextureGlyphInfo.V2 + innerSpacing + halfTexel;
							texV[3] = vTextureGlyphInfo.V2 + outerSpacing + halfTexel;
							// Stores vertex k*4 + l at column k and row l, the layout the FaceAdv
							// offsets assume.
							for ( int k = 0; k < 4; k++ )
							{
								for ( int l = 0; l < 4; l++ )
								{
									vertices[vertexIndex++] = new CustomVertex.PositionNormalTextured ( posX[k], posY[l], 0f, 0f, 0f, -1f, texU[k], texV[l] );
								}
							}
						}
					}

					// In each 3x3 cell pass, column adds 1, moving to the next posY row of
					// vertices, and each outer step adds 4, moving to the next posX column. For
					// character 1 at outer step 1 and column 2, the base is 16 + 4 + 2 = 22,
					// emitting 22, 26, 23, 23, 26, 27.
					if ( geometryPara.IndexFormat == IndexFormat.Index16Bit)
					{
						ushort* indices16 = ( ushort * ) indices;
						int index = 0;
						for ( int j = 0; j < numChars; j++ )
						{
							int rowOffset = 0;
							for ( int row = 0; row < 3; row++ )
							{
								for ( int column = 0; column < 3; column++ )
								{
									indices16[index++] = ( ushort ) (FaceAdv[0] + (j << 4) + column + rowOffset);
									indices16[index++] = ( ushort ) (FaceAdv[1] + (j << 4) + column + rowOffset);
									indices16[index++] = ( ushort ) (FaceAdv[2] + (j << 4) + column + rowOffset);
									indices16[index++] = ( ushort ) (FaceAdv[3] + (j << 4) + column + rowOffset);
									indices16[index++] = ( ushort ) (FaceAdv[4] + (j << 4) + column + rowOffset);
									indices16[index++] = ( ushort ) (FaceAdv[5] + (j << 4) + column + rowOffset);
								}
								rowOffset += 4;
							}
						}
					}
					else
					{
						uint* indices32 = ( uint * ) indices;
						int index = 0;
						for ( int j = 0; j < numChars; j++ )
						{
							int rowOffset = 0;
							for ( int row = 0; row < 3; row++ )
							{
								for ( int column = 0; column < 3; column++ )
								{
									indices32[index++] = ( uint ) ( FaceAdv[0] + ( j << 4 ) + column + rowOffset );
									indices32[index++] = ( uint ) ( FaceAdv[1] + ( j << 4 ) + column + rowOffset );
									indices32[index++] = ( uint ) ( FaceAdv[2] + ( j << 4 ) + column + rowOffset );
									indices32[index++] = ( uint ) ( FaceAdv[3] + ( j << 4 ) + column + rowOffset );
									indices32[index++] = ( uint ) ( FaceAdv[4] + ( j << 4 ) + column + rowOffset );
									indices32[index++] = ( uint ) ( FaceAdv[5] + ( j << 4 ) + column + rowOffset );
								}
								rowOffset += 4;
							}
						}
					}
					resource.EndLoad ( -1, -1, -1 );
					result = true;
				}
			}
			catch
			{
				result = false;
			}
			return result;
		}
		/// <summary>
		/// Colour variant of InitializeBufferAdv: same grid and indices, with a per-character ARGB
		/// colour in every vertex and all position sizes scaled by the character's M11.
		/// </summary>
		private unsafe bool InitializeBufferAdvColored ( StaticFontPS paramSet, VResStaticFont resource )
		{
			bool result;
			try
			{
				VAdv2DTextureFont vTexFont = ( paramSet.Font as VAdv2DTextureFont );
				if ( vTexFont == null )
				{
					throw new ArgumentException ( "Cannot create buffers for StaticFont from wrong VFont type in parameter set!", "paramSet.Font" );
				}
				VChar[] vChars = paramSet.Text.Resource.Text.GetVCharsByFontIndex ( paramSet.FontIndex );
				// As in the uncoloured variant, filtering guarantees each remaining character has
				// a glyph for the vertex loop.
				vChars = RemoveUnmapped ( vChars, vTexFont );
				if ( vChars == null || vChars.Length == 0 )
				{
					result = false;
				}
				else
				{
					// Taken after filtering but before sorting, so this is the first mapped
					// character in text order.
					firstVCharTranslate = new Vector3( vChars[0].Transformation.M41, vChars[0].Transformation.M42, vChars[0].Transformation.M43);
					numChars = vChars.Length;
					vChars = SortVCharsByTexture ( vChars, vTexFont );
					GeometryPara geometryPara = default(GeometryPara);
					geometryPara.UpdatePattern = BufferUpdatePattern.Static;
					geometryPara.Flags = GeometryParaFlags.AdvancedFont;
					geometryPara.VertexFormat = VertexFormat.PositionNormalColorTexture0;
					geometryPara.IndexFormat = numChars * 4 * 4 < 65535 ? IndexFormat.Index16Bit : IndexFormat.Index32Bit;
					geometryPara.VertexCount = numChars * 16;
					geometryPara.IndexCount = numChars * 9 * 6;
					geometryPara.SubsetCount = texIndices.Length;
					geometryPara.Topology = Topology.TriangleList;
					CustomVertex.PositionNormalColorTextured* vertices = null;
					void * indices = null;
					GeometrySubset * subsets = null;
					resource.BeginLoad ( ref geometryPara, ( void * * ) (&vertices), (&indices), (&subsets) );
					for ( int i = 0; i < geometryPara.SubsetCount; i++ )
					{
						subsets[i].IndexFirst = ranges[i] * 9 * 6;
						subsets[i].IndexCount = ( ranges[i + 1] - ranges[i] ) * 9 * 6;
						subsets[i].VertexFirst = ranges[i] * 16;
						subsets[i].VertexCount = ( ranges[i + 1] - ranges[i] ) * 16;
					}
					VTextureGlyphInfo[] glyphInfos = vTexFont.GlyphInfos;
					NativeFontGen.DistanceFieldPara distanceFieldParams = vTexFont.DistanceFieldParams;
					float texSize = 2048f;
					float scale = paramSet.Font.ScaleToRef;
					float scaleU = texSize / 1024f * scale ;
					float scaleV = texSize / 1024f *  scale ;
					float innerSpacing = ( float ) distanceFieldParams.InternalSpacing / texSize;
					float outerSpacing = ( float ) ( distanceFieldParams.InternalSpacing + distanceFieldParams.ExtraSpacing ) / texSize;
					float border = ( float ) ( distanceFieldParams.InternalSpacing + distanceFieldParams.ExtraSpacing * distanceFieldParams.ExtraFactor ) / texSize * scaleU ;
					float extra = (float) (distanceFieldParams.ExtraSpacing * distanceFieldParams.ExtraFactor) / texSize * scaleU ;
					float halfTexel = 0.5f / texSize;
					float[] posX = new float[4];
					float[] posY = new float[4];
					float[] texU = new float[4];
					float[] texV = new float[4];
					for ( int j = 0; j < numChars; j++ )
					{
						VChar vChar = vChars[j];
						int glyphIndex;
						if ( vTexFont.GlyphToGlyphInfoMap.TryGetValue ( ( int ) vChar.Character, out glyphIndex ) )
						{
							VTextureGlyphInfo vTextureGlyphInfo = glyphInfos[glyphIndex];
							int vertexIndex = j << 4;
							Matrix transformation = vChar.Transformation;
							// charScale multiplies border, extra, the YOff shift and the quad size
							// alike. UVs stay as in the uncoloured grid while the grid grows with
							// the character.
							float charScale = vChar.Transformation.M11;
							int color = vChar.Color.ToArgb();
							float quadWidth = ( ( vTextureGlyphInfo.U2 - vTextureGlyphInfo.U1 ) * scaleU + 2f * border ) * charScale;
							float quadHeight = ( ( vTextureGlyphInfo.V2 - vTextureGlyphInfo.V1 ) * scaleV + 2f * border ) * charScale;
							float x = transformation.M41 * VFont.VFONT_CHAR_SIZE_REF;
							float y = transformation.M42 * VFont.VFONT_CHAR_SIZE_REF;
							posX[0] = x - border * charScale;
							posX[1] = x - ( border - extra ) * charScale;
							posX[2] = x - ( border + extra ) * charScale + quadWidth;
							// Outer right column: quadWidth already includes charScale, so the
							// right edge lands at the scaled glyph width plus border past x.
							posX[3] = x - border * charScale + quadWidth;
							posY[0] = y + ( border - vTextureGlyphInfo.YOff * scaleV ) * charScale;
							posY[1] = y + ( border - vTextureGlyphInfo.YOff * scaleV  - extra ) * charScale;
							posY[2] = y + ( border - vTextureGlyphInfo.YOff * scaleV  + extra ) * charScale - quadHeight;
							posY[3] = y + ( border - vTextureGlyphInfo.YOff * scaleV ) * charScale - quadHeight;
							texU[0] = vTextureGlyphInfo.U1 - outerSpacing + halfTexel;
							texU[1] = vTextureGlyphInfo.U1 - innerSpacing + halfTexel;
							texU[2] = vTextureGlyphInfo.U2 + innerSpacing + halfTexel;
							texU[3] = vTextureGlyphInfo.U2 + outerSpacing + halfTexel;
							texV[0] = vTextureGlyphInfo.V1 - outerSpacing + halfTexel;
							texV[1] = vTextureGlyphInfo.V1 - innerSpacing + halfTexel;
							texV[2] = vTextureGlyphInfo.V2 + innerSpacing + halfTexel;
							texV[3] = vTextureGlyphInfo.V2 + outerSpacing + halfTexel;
							for ( int k = 0; k < 4; k++ )
							{
								for ( int l = 0; l < 4; l++ )
								{
									vertices[vertexIndex++] = new CustomVertex.PositionNormalColorTextured ( posX[k], posY[l], 0f, 0f, 0f, -1f, color, texU[k], texV[l] );
								}
							}
						}
					}

					// Index layout is identical to InitializeBufferAdv because each character
					// still has 16 vertices.
					if ( geometryPara.IndexFormat == IndexFormat.Index16Bit)
					{
						ushort* indices16 = ( ushort * ) indices;
						int index = 0;
						for ( int j = 0; j < numChars; j++ )
						{
							int rowOffset = 0;
							for ( int row = 0; row < 3; row++ )
							{
								for ( int column = 0; column < 3; column++ )
								{
									indices16[index++] = ( ushort ) (FaceAdv[0] + (j << 4) + column + rowOffset);
									indices16[index++] = ( ushort ) (FaceAdv[1] + (j << 4) + column + rowOffset);
									indices16[index++] = ( ushort ) (FaceAdv[2] + (j << 4) + column + rowOffset);
									indices16[index++] = ( ushort ) (FaceAdv[3] + (j << 4) + column + rowOffset);
									indices16[index++] = ( ushort ) (FaceAdv[4] + (j << 4) + column + rowOffset);
									indices16[index++] = ( ushort ) (FaceAdv[5] + (j << 4) + column + rowOffset);
								}
								rowOffset += 4;
							}
						}
					}
					else
					{
						uint* indices32 = ( uint * ) indices;
						int index = 0;
						for ( int j = 0; j < numChars; j++ )
						{
							int rowOffset = 0;
							for ( int row = 0; row < 3; row++ )
							{
								for ( int column = 0; column < 3; column++ )
								{
									indices32[index++] = ( uint ) ( FaceAdv[0] + ( j << 4 ) + column + rowOffset );
									indices32[index++] = ( uint ) ( FaceAdv[1] + ( j << 4 ) + column + rowOffset );
									indices32[index++] = ( uint ) ( FaceAdv[2] + ( j << 4 ) + column + rowOffset );
									indices32[index++] = ( uint ) ( FaceAdv[3] + ( j << 4 ) + column + rowOffset );
									indices32[index++] = ( uint ) ( FaceAdv[4] + ( j << 4 ) + column + rowOffset );
									indices32[index++] = ( uint ) ( FaceAdv[5] + ( j << 4 ) + column + rowOffset );
								}
								rowOffset += 4;
							}
						}
					}
					resource.EndLoad ( -1, -1, -1 );
					result = true;
				}
			}
			catch
			{
				result = false;
			}
			return result;
		}
		/// <summary>
		/// Finds each character's texture page and sets ranges and texIndices for the builders.
		/// With one page or none, it keeps the input order and returns the array unchanged. With
		/// several pages, it sorts characters by page and splits them into one range per page.
		/// </summary>
		private VChar[] SortVCharsByTexture ( VChar[] vChars, VTextureFontEx font )
		{
			int count = vChars.Length;
			int[] textures = new int[count];
			int texture = -1;
			int firstTexture = -1;
			bool multipleTextures = false;
			int glyphIndex = 0;
			VStyledTextureFont styledTextureFont = font.StyledTextureFont;
			for ( int i = 0; i < count; i++ )
			{
				// A failed lookup is normalised to -1 so the lookup's out value is not used as a
				// page.
				if ( !styledTextureFont.TryGetTextureIndex ( vChars[i].Character, out texture, out glyphIndex ) )
				{
					texture = -1;
				}
				// Characters without a page are skipped when detecting pages; multipleTextures
				// turns true at the first page that differs from the first one seen.
				if ( texture > -1 )
				{
					textures[i] = texture;
					if ( texture != firstTexture )
					{
						if ( firstTexture != -1)
						{
							multipleTextures = true;
						}
						else
						{
							firstTexture = texture;
						}
					}
				}
			}
			// Single-page case: one range spans all characters. texIndices holds that page, or
			// nothing when no character had a glyph, which gives the builders zero subsets.
			if ( !multipleTextures)
			{
				ranges = new int[]{ 0, count };

				// firstTexture holds the first page seen, or -1 when no character has a glyph.
				if ( firstTexture != -1 )
				{
					texIndices = new int[]{ firstTexture };
				}
				else
				{
					texIndices = new int[0];
				}
				return vChars;
			}
			// Sorts the page keys and vChars together in place, so vChars ends ordered by page.
			// Array.Sort is not stable, so order within one page may change.
			Array.Sort ( textures, vChars, 0, textures.Length );
			// After sorting, equal pages are adjacent and ascending, so textureList collects pages
			// in ascending order while counts tallies each page's characters.
			Dictionary<int,int> counts = new Dictionary<int,int>();
			List<int> textureList = new List<int>();
			int key = 0;
			for ( int i = 0; i < count; i++ )
			{
				key = textures[i];
				if ( !textureList.Contains( key ) )
				{
					textureList.Add ( key );
				}
				if ( counts.ContainsKey ( key ) )
				{
					counts[key] = counts[key] + 1;
				}
				else
				{
					counts.Add ( key, 1 );
				}
			}

			texIndices = textureList.ToArray();
			// Running sums of the counts give the range starts: pages {0, 0, 0, 2, 2} give
			// texIndices {0, 2} and ranges {0, 3, 5}.
			ranges = new int[counts.Count + 1];
			int rangeIndex = 0;
			int start = 0;
			for ( int i = 0; i < texIndices.Length; i++ )
			{
				ranges[rangeIndex++] = start;
				start += counts[texIndices[i]];
			}
			// The closing entry equals the character count, so the last subset ends at the array
			// end.
			ranges[rangeIndex] = count;
			return vChars;
		}
		/// <summary>
		/// Same grouping for a VAdv2DTextureFont, reading each page from GlyphInfos through
		/// GlyphToGlyphInfoMap.
		/// </summary>
		private VChar[] SortVCharsByTexture ( VChar[] vChars, VAdv2DTextureFont font )
		{
			int count = vChars.Length;
			int[] textures = new int[count];
			int texture = -1;
			int firstTexture = -1;
			bool multipleTextures = false;
			int glyphIndex = 0;
			for ( int i = 0; i < count; i++ )
			{
				
				if ( !font.GlyphToGlyphInfoMap.TryGetValue( (int) vChars[i].Character, out glyphIndex ) )
				{
					texture = -1;
				}
				else
				{
					 texture = font.GlyphInfos[glyphIndex].TextureIndex;
				}
				if ( texture > -1 )
				{
					textures[i] = texture;
					if ( texture != firstTexture )
					{
						if ( firstTexture != -1 )
						{
							multipleTextures = true;
						}
						else
						{
							firstTexture = texture;
						}
					}
				}
			}
			if ( !multipleTextures)
			{
				ranges = new int[]{ 0, count };
				// Tests the last character's page rather than firstTexture. Callers filter with
				// RemoveUnmapped first, so every character has a page and, with no second page
				// found, it equals the single page.
				if ( texture != -1)
				{
					texIndices = new int[]{ texture };
				}
				else
				{
					texIndices = new int[0];
				}
				return vChars;
			}
			// Multi-page case proceeds exactly as in the VTextureFontEx overload.
			Array.Sort ( textures, vChars, 0, textures.Length );
			Dictionary<int,int> counts = new Dictionary<int,int>();
			List<int> textureList = new List<int>();
			int key = 0;
			for ( int i = 0; i < count; i++ )
			{
				key = textures[i];
				if ( !textureList.Contains( key ) )
				{
					textureList.Add ( key );
				}
				if ( counts.ContainsKey ( key ) )
				{
					counts[key] = counts[key] + 1;
				}
				else
				{
					counts.Add ( key, 1 );
				}
			}
			texIndices = textureList.ToArray();
			ranges = new int[ counts.Count + 1 ];
			int rangeIndex = 0;
			int start = 0;
			for ( int i = 0; i < texIndices.Length; i++ )
			{
				ranges[rangeIndex++] = start;
				start += counts[texIndices[i]];
			}
			ranges[rangeIndex] = count;
			return vChars;
		}
		/// <summary>
		/// Same grouping for a VTextureFont, reading each character's page from TextureGlyphs.
		/// </summary>
		private VChar[] SortVCharsByTexture ( VChar[] vChars, VTextureFont font )
		{
			int count = vChars.Length;
			int[] textures = new int[count];
			int texture = -1;
			int firstTexture = -1;
			bool multipleTextures = false;
			
			// The length test comes before indexing, so codes beyond TextureGlyphs count as having
			// no page instead of throwing.
			for ( int i = 0; i < count; i++ )
			{
				// Page 65535 marks a non-existant character, which counts as having no page.
				if ( font.TextureGlyphs.Length > vChars[i].Character && font.TextureGlyphs[(int)vChars[i].Character].TexturePage != 65535 )
				{
                    texture = font.TextureGlyphs[(int)vChars[i].Character].TexturePage;
				}
				else
				{
					texture = -1;
				}
				if ( texture > -1)
				{
					textures[i] = texture;
					if ( texture != firstTexture )
					{
						if ( firstTexture != -1)
						{
							multipleTextures = true;
						}
						else
						{
							firstTexture = texture;
						}
					}
				}
			}

			// Single-page case as in the other overloads, keyed on firstTexture.
			if ( !multipleTextures)
			{
				ranges = new int[]{ 0, count };
				if ( firstTexture != -1)
				{
					texIndices = new int[]{ firstTexture };
				}
				else
				{
					texIndices = new int[0];
				}
				return vChars;
			}
			Array.Sort ( textures, vChars, 0, textures.Length );
			Dictionary<int,int> counts = new Dictionary<int,int>();
			List<int> textureList = new List<int>();
			int key = 0;
			for ( int i = 0; i < count; i++ )
			{
				key = textures[i];
				if ( !textureList.Contains ( key ) )
				{
					textureList.Add ( key );
				}
				if ( counts.ContainsKey ( key ) )
				{
					counts[key] = counts[key] + 1;
				}
				else
				{
					counts.Add ( key, 1 );
				}
			}
			texIndices = textureList.ToArray();
			ranges = new int[counts.Count + 1];
			int rangeIndex = 0;
			int start = 0;
			for ( int i = 0; i < texIndices.Length; i++ )
			{
				ranges[rangeIndex++] = start;
				start += counts[texIndices[i]];
			}
			ranges[rangeIndex] = count;
			return vChars;
		}

		/// <summary>
		/// Returns a new array holding only the characters found in GlyphToGlyphInfoMap, in their
		/// original order. Null input gives null, and input with no mapped characters gives an
		/// empty array, which callers treat as nothing to build.
		/// </summary>
		private VChar[] RemoveUnmapped( VChar[] vChars, VAdv2DTextureFont vTexFont )
		{
			if ( vChars == null)
			{
				return null;
			}
			List<VChar> mapped = new List<VChar>();
			
			foreach ( VChar vChar in vChars)
			{
				int glyphIndex;
				if ( vTexFont.GlyphToGlyphInfoMap.TryGetValue ( ( int ) vChar.Character, out glyphIndex ) )
				{
					mapped.Add( vChar);
				}
			}
			return mapped.ToArray();
		}
	}
}
