/*
 * Reads the material, mesh and camera chunks of a 3DS file and turns them into SlimDX materials,
 * point, face and UV arrays, and matrices. Each class carries a Chunk attribute with its ID and
 * overrides ReadData. ReadData reads the chunk's own fields from the BinaryReader and then does
 * one of two things: it passes the remaining length to ContinueSubChunks for the chunks nested
 * inside, or it passes the bytes it used to SkipPendingData. Once parsing is done,
 * MatEntryChunk.GetMaterial and the GetObjectData methods of the named and tri-object chunks walk
 * the children from GetSubChunks and match them by ChunkID or by type. Points are negated in Z on
 * read and object matrices are mirrored in the same way, so the two stay in one space. Decompose
 * then splits such a matrix into scale and Euler angles.
 */
using System;
using System.IO;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Import._3DS
{
    /// <summary>
    /// This is a material entry. It holds no data of its own, only the sub-chunks that GetMaterial
    /// reads.
    /// </summary>
    [Chunk(0xAFFF)]
    public class MatEntryChunk : ChunkBase
    {
        #region Constants

        /// <summary>
        /// These IDs must match the Chunk attributes of the classes that GetMaterial casts to. A
        /// mismatch will throw an InvalidCastException.
        /// </summary>
        public const int MatNameID = 0xA000; 
        /// <summary>
        /// GetMaterial reads no name from this chunk itself. It looks inside it for a
        /// MatMapNameChunk child and combines that name with the local texture path.
        /// </summary>
        public const int MatTexID = 0xA200;
        /// <summary>
        /// Ambient, diffuse, emissive and specular chunks read no colour bytes of their own. Their
        /// ReadData only continues into sub-chunks, so the colour always comes from a Color24FChunk
        /// or Color24Chunk child.
        /// </summary>
        public const int MatAmbientID = 0xA010; 
        public const int MatDiffuseID = 0xA020; 
        public const int MatEmissiveID = 0xA080;
        public const int MatSpecularID = 0xA030;
        /// <summary>
        /// The percentage child of this chunk becomes Material.Power, copied as the raw integer
        /// without any scaling.
        /// </summary>
        public const int MatShininessID = 0xA040; 
        public const int MatShin2ID = 0xA041;
        /// <summary>
        /// This chunk sets no colour of its own. Its percentage child changes only the alpha of the
        /// diffuse colour.
        /// </summary>
        public const int MatTransparentID = 0xA050; 

        #endregion

        #region Constructors
        
        public MatEntryChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// The entry reads nothing before its children, so the whole declared length belongs to
        /// sub-chunks such as the name, colours and texture map.
        /// </summary>
        protected override int ReadData(BinaryReader bin, int length)
        {
            return ContinueSubChunks(bin, length);
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// This builds a render material from the sub-chunks of this entry. Every colour starts as
        /// black, and any colour with no sub-chunk stays black. Within each colour chunk, the first
        /// float or byte colour child wins. A colour chunk with no children is skipped through the
        /// continue, which moves on to the next entry.
        /// </summary>
        internal SlimDX.Direct3D9.ExtendedMaterial GetMaterial(out string materialName, string localTexPath)
        {
            // The name stays null when no MatNameChunk child is present, so a caller can receive a
            // material without a name.
            materialName = null;
            string textureName = null;

            // Any material field not assigned below keeps the value of a newly created Material.
            // This is how Power ends up when there is no shininess chunk, or when that chunk has
            // no PercentageChunk child.
            SlimDX.Direct3D9.Material zmat = new SlimDX.Direct3D9.Material();
            zmat.Ambient = (SlimDX.Color4)System.Drawing.Color.Black;
            // Black is fully opaque, so the diffuse alpha starts at full. It stays there unless a
            // transparency chunk lowers it, and the diffuse case carries it over.
            zmat.Diffuse = (SlimDX.Color4)System.Drawing.Color.Black;
            zmat.Emissive = (SlimDX.Color4)System.Drawing.Color.Black;
            zmat.Specular = (SlimDX.Color4)System.Drawing.Color.Black;

            // With a null or empty child list the loop is skipped, and the result is an all-black
            // material with a null name and a null texture file name.
            ChunkBase[] subs = GetSubChunks();
            if (subs != null && subs.Length > 0)
            {
                int count = subs.Length;
                for (int i = 0; i < count; i++)
                {
                    // Children are matched by ChunkID. A child whose ID is not listed here, such
                    // as shading, wire size or the second shininess percentage, is still parsed
                    // but has no effect on the returned material.
                    switch (subs[i].ChunkID)
                    {
                        case MatNameID:
                            // The outer loop does not stop after a match, so if an entry holds two
                            // name chunks, the later name wins.
                            materialName = ((MatNameChunk)subs[i]).Name;
                            break;

                        case MatTransparentID:
                            {
                                ChunkBase[] zsubs = subs[i].GetSubChunks();
                                if (zsubs == null || zsubs.Length <= 0)
                                    continue;

                                int zcount = zsubs.Length;
                                // The test is for PercentageChunk only. PercentageFChunk is a
                                // separate class derived from ChunkBase, so a transparency chunk
                                // holding only a float percentage leaves the diffuse alpha as it
                                // was.
                                for (int x = 0; x < zcount; x++)
                                {
                                    if (zsubs[x] is PercentageChunk)
                                    {
                                        int percentage = ((PercentageChunk)zsubs[x]).Percentage;
                                        if (percentage <= 0)
                                            percentage = 100;
                                        // SlimDX Color4 takes alpha first. A percentage of 30
                                        // becomes an alpha of 0.3, and 0 or below is read as 100,
                                        // giving an alpha of 1.0. Only the alpha changes and the
                                        // RGB of the diffuse is kept, so this works whether it
                                        // comes before or after the diffuse chunk.
                                        SlimDX.Color4 color = zmat.Diffuse;
                                        zmat.Diffuse = new SlimDX.Color4(percentage / 100.0f, color.Red, color.Green, color.Blue);

                                        break;
                                    }
                                }
                            }
                            break;

                        case MatAmbientID:
                            {
                                // Linear colour children (LinColor24Chunk and LinColor24FChunk)
                                // pass neither type test below. An ambient chunk that holds only
                                // those leaves the ambient colour black.
                                ChunkBase[] zsubs = subs[i].GetSubChunks();
                                if (zsubs == null || zsubs.Length <= 0)
                                    continue;

                                int zcount = zsubs.Length;
                                for (int x = 0; x < zcount; x++)
                                {
                                    if (zsubs[x] is Color24FChunk)
                                    {
                                        // The whole Color4 is copied from the child, alpha
                                        // included. In the diffuse case only the RGB is taken and
                                        // the current alpha is kept.
                                        zmat.Ambient = ((Color24FChunk)zsubs[x]).Color;
                                        break;
                                    }
                                    else if (zsubs[x] is Color24Chunk)
                                    {
                                        // The byte colour arrives already scaled to 0..1 by
                                        // Color24Chunk.ReadData, so it lands on the same range as
                                        // the float form.
                                        zmat.Ambient = ((Color24Chunk)zsubs[x]).Color;
                                        break;
                                    }
                                }
                            }
                            break;

                        case MatDiffuseID:
                            {
                                ChunkBase[] zsubs = subs[i].GetSubChunks();
                                if (zsubs == null || zsubs.Length <= 0)
                                    continue;

                                int zcount = zsubs.Length;
                                for (int x = 0; x < zcount; x++)
                                {
                                    if (zsubs[x] is Color24FChunk)
                                    {
                                        SlimDX.Color4 color = ((Color24FChunk)zsubs[x]).Color;
                                        // The alpha already set by a transparency chunk is carried
                                        // over, so the order of these two chunks in the file does
                                        // not matter.
                                        float alpha = zmat.Diffuse.Alpha;
                                        zmat.Diffuse = new SlimDX.Color4(alpha, color.Red, color.Green, color.Blue);
                                        break;
                                    }
                                    else if (zsubs[x] is Color24Chunk)
                                    {
                                        SlimDX.Color4 color = ((Color24Chunk)zsubs[x]).Color;

                                        // This works the same as the float branch above. The
                                        // transparency alpha, or the opaque start value, is kept
                                        // and only red, green and blue come from the byte colour.
                                        float alpha = zmat.Diffuse.Alpha;
                                        zmat.Diffuse = new SlimDX.Color4(alpha, color.Red, color.Green, color.Blue);
                                        break;
                                    }
                                }

                            }
                            break;

                        case MatSpecularID:
                            {
                                // The outer loop keeps going after this case. A second specular
                                // chunk in the same entry therefore replaces the colour taken from
                                // the first.
                                ChunkBase[] csubs = subs[i].GetSubChunks();
                                if (csubs == null || csubs.Length <= 0)
                                    continue;

                                int ccount = csubs.Length;
                                for (int x = 0; x < ccount; x++)
                                {
                                    if (csubs[x] is Color24FChunk)
                                    {
                                        zmat.Specular = ((Color24FChunk)csubs[x]).Color;
                                        break;
                                    }
                                    else if (csubs[x] is Color24Chunk)
                                    {
                                        zmat.Specular = ((Color24Chunk)csubs[x]).Color;
                                        break;
                                    }
                                }

                            }
                            break;

                        case MatEmissiveID:
                            {
                                // Emissive is filled the same way as ambient and specular: the
                                // first float or byte colour child is copied whole, and linear
                                // colour children are ignored.
                                ChunkBase[] csubs = subs[i].GetSubChunks();
                                if (csubs == null || csubs.Length <= 0)
                                    continue;

                                int ccount = csubs.Length;
                                for (int x = 0; x < ccount; x++)
                                {
                                    if (csubs[x] is Color24FChunk)
                                    {
                                        zmat.Emissive = ((Color24FChunk)csubs[x]).Color;
                                        break;
                                    }
                                    else if (csubs[x] is Color24Chunk)
                                    {
                                        zmat.Emissive = ((Color24Chunk)csubs[x]).Color;
                                        break;
                                    }
                                }
                            }
                            break;

                        case MatShininessID:
                            {
                                ChunkBase[] zsubs = subs[i].GetSubChunks();
                                if (zsubs == null || zsubs.Length <= 0)
                                    continue;

                                // A shininess chunk whose only child is a float percentage leaves
                                // Power untouched, because only PercentageChunk passes the test
                                // below.
                                int zcount = zsubs.Length;
                                for (int x = 0; x < zcount; x++)
                                {
                                    if (zsubs[x] is PercentageChunk)
                                    {
                                        int percentage = ((PercentageChunk)zsubs[x]).Percentage;
                                        // The raw percentage becomes the specular power as it
                                        // stands. For example, 40 gives a Power of 40.0.
                                        zmat.Power = percentage;
                                        break;
                                    }
                                }
                            }
                            break;

                        case MatTexID:
                            {
                                ChunkBase[] zsubs = subs[i].GetSubChunks();
                                if (zsubs == null || zsubs.Length <= 0)
                                    continue;

                                int zcount = zsubs.Length;
                                // Only the first map name child is used. Tiling and blur children
                                // under the same texture chunk are parsed but do not reach the
                                // material.
                                for (int x = 0; x < zcount; x++)
                                {
                                    if (zsubs[x] is MatMapNameChunk)
                                    {
                                        // The map name is resolved against localTexPath.
                                        // Path.Combine throws if either argument is null, and it
                                        // returns the map name unchanged when that name is already
                                        // rooted.
                                        textureName = Path.Combine(localTexPath, ((MatMapNameChunk)zsubs[x]).Name);
                                        break;
                                    }
                                }
                            }
                            break;
                    }
                }
            }

            // TextureFileName stays null when no texture map chunk with a map name child was
            // found.
            SlimDX.Direct3D9.ExtendedMaterial zemat = new SlimDX.Direct3D9.ExtendedMaterial();
            zemat.MaterialD3D = zmat;
            zemat.TextureFileName = textureName;

            return zemat;
        }

        #endregion




        public override string ToString()
        {
            return "MatEntry";
        }
    }

    /// <summary>
    /// Holds the material name read from the start of the chunk. GetMaterial casts to this class
    /// whenever a child's ChunkID equals MatNameID.
    /// </summary>
    [Chunk(0xA000)]
    public class MatNameChunk : ChunkBase
    {
        #region Constants

        public const int AttributeID = 0xA000;

        #endregion

        #region Private fields

        /// <summary>
        /// Stays null until ReadData has run. After that it holds the string ReadString returned.
        /// </summary>
        private string name;

        #endregion
        
        #region Public properties

        public string Name
        {
            get
            {
                return name;
            }
        }

        #endregion

        #region Constructors
        
        public MatNameChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            int count;
            // The string bytes are taken off the length, so the remainder covers only the
            // sub-chunks.
            name = ReadString(bin, out count);

            length -= count;
            return ContinueSubChunks(bin, length);
        }

        #endregion




        public override string ToString()
        {
            return string.Format("MatName {0}", name);
        }
    }

    /// <summary>
    /// Parsed as a container. It reads no bytes of its own and passes its full length on, so the
    /// ambient colour lives in a colour child chunk.
    /// </summary>
    [Chunk(0xA010)]
    public class MatAmbientChunk : ChunkBase
    {
        #region Constants

        public const int AttributeID = 0xA010;

        #endregion

        #region Constructors
        
        public MatAmbientChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            return ContinueSubChunks(bin, length);
        }

        #endregion




        public override string ToString()
        {
            return "MatAmbient";
        }
    }

    /// <summary>
    /// Diffuse container, read like the ambient one. GetMaterial merges its colour child with any
    /// alpha set by a transparency chunk.
    /// </summary>
    [Chunk(0xA020)]
    public class MatDiffuseChunk : ChunkBase
    {
        #region Constants

        public const int AttributeID = 0xA020;

        #endregion

        #region Constructors
        
        public MatDiffuseChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            return ContinueSubChunks(bin, length);
        }

        #endregion




        public override string ToString()
        {
            return "MatDiffuse";
        }
    }

    /// <summary>
    /// Specular container. Its first float or byte colour child becomes Material.Specular.
    /// </summary>
    [Chunk(0xA030)]
    public class MatSpecularChunk : ChunkBase
    {
        #region Constants

        public const int AttributeID = 0xA030;

        #endregion

        #region Constructors
        
        public MatSpecularChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            return ContinueSubChunks(bin, length);
        }

        #endregion




        public override string ToString()
        {
            return "MatSpecular";
        }
    }

    /// <summary>
    /// Emissive container. Its first float or byte colour child becomes Material.Emissive.
    /// </summary>
    [Chunk(0xA080)]
    public class MatEmissiveChunk : ChunkBase
    {
        #region Constants

        public const int AttributeID = 0xA080;

        #endregion

        #region Constructors
        
        public MatEmissiveChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            return ContinueSubChunks(bin, length);
        }

        #endregion




        public override string ToString()
        {
            return "MatEmissive";
        }
    }

    /// <summary>
    /// Shininess container. Its PercentageChunk child is copied unchanged into Material.Power.
    /// </summary>
    [Chunk(0xA040)]
    public class MatShininessChunk : ChunkBase
    {
        #region Constants

        public const int AttributeID = 0xA040;

        #endregion

        #region Constructors
        
        public MatShininessChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            return ContinueSubChunks(bin, length);
        }

        #endregion




        public override string ToString()
        {
            return "MatShininess";
        }
    }

    [Chunk(0xA041)]
    public class MatShin2PctChunk : ChunkBase
    {
        #region Constants

        public const int AttributeID = 0xA041;

        #endregion

        #region Constructors
        
        public MatShin2PctChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            return ContinueSubChunks(bin, length);
        }

        #endregion




        public override string ToString()
        {
            return "MatShin2Pct";
        }
    }

    /// <summary>
    /// This class has no AttributeID constant, so it is identified only through its Chunk
    /// attribute.
    /// </summary>
    [Chunk(0xA042)]
    public class MatShin3PctChunk : ChunkBase
    {
        #region Constructors
        
        public MatShin3PctChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            return ContinueSubChunks(bin, length);
        }

        #endregion




        public override string ToString()
        {
            return "MatShin3Pct";
        }
    }

    /// <summary>
    /// Transparency container. Its PercentageChunk child is turned into the diffuse alpha, with 0
    /// or less treated as fully opaque.
    /// </summary>
    [Chunk(0xA050)]
    public class MatTransparencyChunk : ChunkBase
    {
        #region Constants

        public const int AttributeID = 0xA050;

        #endregion

        #region Constructors
        
        public MatTransparencyChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            return ContinueSubChunks(bin, length);
        }

        #endregion




        public override string ToString()
        {
            return "MatTransparency";
        }
    }

    [Chunk(0xA052)]
    public class MatXpFallChunk : ChunkBase
    {
        #region Constructors
        
        public MatXpFallChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            return ContinueSubChunks(bin, length);
        }

        #endregion

        


        public override string ToString()
        {
            return "MatXpFall";
        }
    }

    [Chunk(0xA053)]
    public class MatRefBlurChunk : ChunkBase
    {
        #region Constructors
        
        public MatRefBlurChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            return ContinueSubChunks(bin, length);
        }

        #endregion




        public override string ToString()
        {
            return "MatRefBlur";
        }
    }

    [Chunk(0xA084)]
    public class MatSelfILPctChunk : ChunkBase
    {
        #region Constructors
        
        public MatSelfILPctChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            return ContinueSubChunks(bin, length);
        }

        #endregion




        public override string ToString()
        {
            return "MatSelfILPct";
        }
    }

    /// <summary>
    /// Reads a single float and stores it in a protected field that only ToString reports.
    /// </summary>
    [Chunk(0xA087)]
    public class MatWireSizeChunk : ChunkBase
    {
        #region Protected fields

        protected float size;

        #endregion

        #region Constructors
        
        public MatWireSizeChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            size = bin.ReadSingle();

            // The value read is reported as consumed so the rest of the declared length can be
            // skipped.
            return SkipPendingData(bin, length, 0x04);
        }

        #endregion




        public override string ToString()
        {
            return string.Format("MatWireSize {0}", size);
        }
    }

    /// <summary>
    /// Reads one unsigned 16-bit shading value and widens it to int, so the stored value lies in
    /// 0..65535.
    /// </summary>
    [Chunk(0xA100)]
    public class MatShadingChunk : ChunkBase
    {
        #region Protected fields

        protected int shading;

        #endregion

        #region Constructors
        
        public MatShadingChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            shading = (int)bin.ReadUInt16();

            // Two bytes are reported as used, matching the single UInt16 read above.
            return SkipPendingData(bin, length, 0x02);
        }

        #endregion




        public override string ToString()
        {
            return string.Format("MatShading {0}", shading);
        }
    }

    /// <summary>
    /// Texture map container. GetMaterial resolves its map name child into a file path against the
    /// local texture folder.
    /// </summary>
    [Chunk(0xA200)]
    public class MatTextureMapChunk : ChunkBase
    {
        #region Constants

        public const int AttributeID = 0xA200;

        #endregion

        #region Constructors
        
        public MatTextureMapChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            return ContinueSubChunks(bin, length);
        }

        #endregion




        public override string ToString()
        {
            return "MatTextureMap";
        }
    }

    /// <summary>
    /// Holds the texture file name. Any bytes left after the string are handed on as sub-chunks.
    /// </summary>
    [Chunk(0xA300)]
    public class MatMapNameChunk : ChunkBase
    {
        #region Private fields

        private string name;

        #endregion

        #region Public properties
        
        public string Name
        {
            get
            {
                return name;
            }
        }

        #endregion

        #region Constructors
        
        public MatMapNameChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            int count;
            // The bytes used by the string are subtracted so the sub-chunk reader gets only what
            // follows it.
            name = ReadString(bin, out count);

            length -= count;

            return ContinueSubChunks(bin, length);
        }

        #endregion




        public override string ToString()
        {
            return string.Format("MatMapName {0}", name);
        }
    }

    /// <summary>
    /// Reads a 16-bit word of tiling flags and stores it as an int. The flags are not interpreted
    /// here.
    /// </summary>
    [Chunk(0xA351)]
    public class MatMapTilingChunk : ChunkBase
    {
        #region Protected fields

        protected int flags;

        #endregion

        #region Constructors
        
        public MatMapTilingChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            // Two bytes are read, which matches the 0x02 passed to SkipPendingData.
            flags = (int)bin.ReadUInt16();

            return SkipPendingData(bin, length, 0x02);
        }

        #endregion




        public override string ToString()
        {
            return string.Format("MatMapTiling {0}", flags);
        }
    }

    /// <summary>
    /// Reads one float blur value and keeps it for ToString only.
    /// </summary>
    [Chunk(0xA353)]
    public class MatMapTexBlurChunk : ChunkBase
    {
        #region Protected fields

        protected float blur;

        #endregion

        #region Constructors
        
        public MatMapTexBlurChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            blur = bin.ReadSingle();

            return SkipPendingData(bin, length, 0x04);
        }

        #endregion




        public override string ToString()
        {
            return string.Format("MatMapTexBlur {0}", blur);
        }
    }

    /// <summary>
    /// Float RGB colour stored as three 4-byte singles, 12 bytes in total.
    /// </summary>
    [Chunk(0x0010)]
    public class Color24FChunk : ChunkBase
    {
        #region Protected fields

        protected SlimDX.Color4 color;

        #endregion

        #region Public properties
        
        public SlimDX.Color4 Color
        {
            get
            {
                return color;
            }
        }

        #endregion

        #region Constructors
        
        public Color24FChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            // C# evaluates arguments from left to right, so the three reads fill red, green and
            // blue in file order.
            color = new SlimDX.Color4(bin.ReadSingle(), bin.ReadSingle(), bin.ReadSingle());

            // 0x0C is 12 bytes, three floats of 4 bytes each. That is exactly what the constructor
            // call above consumed.
            return SkipPendingData(bin, length, 0x0C);
        }

        #endregion




        public override string ToString()
        {
            return string.Format("Color24F {0},{1},{2}", color.Red, color.Green, color.Blue);
        }
    }

    /// <summary>
    /// Byte RGB colour, three bytes that ReadData scales into the same Color4 range as the float
    /// colour.
    /// </summary>
    [Chunk(0x0011)]
    public class Color24Chunk : ChunkBase
    {
        #region Protected fields

        protected SlimDX.Color4 color;

        #endregion

        #region Public properties
        
        public SlimDX.Color4 Color
        {
            get
            {
                return color;
            }
        }

        #endregion

        #region Constructors
        
        public Color24Chunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            // Each byte is scaled to 0..1. For example, 255 gives 1.0 and 128 gives about 0.502.
            color = new SlimDX.Color4( ((float)bin.ReadByte()) / 255.0f, ((float)bin.ReadByte()) / 255.0f, ((float)bin.ReadByte()) / 255.0f);

            // Three bytes are reported as used, one per channel.
            return SkipPendingData(bin, length, 0x03);
        }

        #endregion




        public override string ToString()
        {
            return string.Format("Color24 {0},{1},{2}", color.Red, color.Green, color.Blue);
        }
    }

    /// <summary>
    /// Byte colour kept as a System.Drawing.Color with channels in 0..255, unlike Color24Chunk,
    /// which scales to 0..1. There is no public accessor, and GetMaterial does not test for this
    /// class.
    /// </summary>
    [Chunk(0x0012)]
    public class LinColor24Chunk : ChunkBase
    {
        #region Protected fields

        protected System.Drawing.Color color;

        #endregion

        #region Constructors
        
        public LinColor24Chunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            // FromArgb with three arguments gives an alpha of 255. Left-to-right argument
            // evaluation keeps the reads in red, green, blue order.
            color = System.Drawing.Color.FromArgb(bin.ReadByte(), bin.ReadByte(), bin.ReadByte());

            return SkipPendingData(bin, length, 0x03);
        }

        #endregion




        public override string ToString()
        {
            return string.Format("LinColor24 {0},{1},{2}", color.R, color.G, color.B);
        }
    }

    /// <summary>
    /// Float colour read like Color24FChunk. It exposes no Color property, so only ToString shows
    /// the value.
    /// </summary>
    [Chunk(0x0013)]
    public class LinColor24FChunk : ChunkBase
    {
        #region Protected fields

        protected SlimDX.Color4 color;

        #endregion

        #region Constructors
        
        public LinColor24FChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            // Twelve bytes are read here, three singles in red, green, blue order, which matches
            // the 0x0C reported below.
            color = new SlimDX.Color4(bin.ReadSingle(), bin.ReadSingle(), bin.ReadSingle());

            return SkipPendingData(bin, length, 0x0C);
        }

        #endregion




        public override string ToString()
        {
            return string.Format("LinColor24F {0},{1},{2}", color.Red, color.Green, color.Blue);
        }
    }

    /// <summary>
    /// Integer percentage that GetMaterial reads for both transparency and shininess.
    /// </summary>
    [Chunk(0x0030)]
    public class PercentageChunk : ChunkBase
    {
        #region Protected fields

        protected int percentage;

        #endregion
        
        #region Public properties

        public int Percentage
        {
            get
            {
                return percentage;
            }
        }

        #endregion

        #region Constructors
        
        public PercentageChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            // The value is read as an unsigned 16-bit number, so it ranges over 0..65535 and is
            // not clamped to 100.
            percentage = (int)bin.ReadUInt16();

            // Two bytes are reported as used for the one UInt16.
            return SkipPendingData(bin, length, 0x02);
        }

        #endregion




        public override string ToString()
        {
            return string.Format("Percentage {0}", percentage);
        }
    }

    /// <summary>
    /// Float percentage. It is a separate class from PercentageChunk, so the is PercentageChunk
    /// tests in GetMaterial do not match it.
    /// </summary>
    [Chunk(0x0031)]
    public class PercentageFChunk : ChunkBase
    {
        #region Protected fields

        protected float percentage;

        #endregion

        #region Constructors
        
        public PercentageFChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            // One single is read, matching the 4 bytes reported below.
            percentage = bin.ReadSingle();

            return SkipPendingData(bin, length, 0x04);
        }

        #endregion




        public override string ToString()
        {
            return string.Format("PercentageF {0}", percentage);
        }
    }

    /// <summary>
    /// Mesh container. It reads nothing itself and passes its whole length on to the chunks nested
    /// in it.
    /// </summary>
    [Chunk(0x3D3D)]
    public class MeshChunk : ChunkBase
    {
        #region Constructors
        
        public MeshChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            return ContinueSubChunks(bin, length);
        }

        #endregion




        public override string ToString()
        {
            return "Mesh";
        }
    }

    /// <summary>
    /// Reads a signed 32-bit version number and keeps it only for ToString.
    /// </summary>
    [Chunk(0x3D3E)]
    public class MeshVersionChunk : ChunkBase
    {
        #region Private fields

        private int version;
        
        #endregion

        #region Constructors
        
        public MeshVersionChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            version = bin.ReadInt32();
            return SkipPendingData(bin, length, 0x04);
        }

        #endregion




        public override string ToString()
        {
            return string.Format("MeshVersion {0}", version);
        }
    }

    /// <summary>
    /// Reads one float scale, which is stored and printed but not applied to any points here.
    /// </summary>
    [Chunk(0x0100)]
    public class MasterScaleChunk : ChunkBase
    {
        #region Private fields

        private float scale;
        
        #endregion

        #region Constructors
        
        public MasterScaleChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            scale = bin.ReadSingle();
            return SkipPendingData(bin, length, 0x04);
        }

        #endregion




        public override string ToString()
        {
            return string.Format("MasterScale {0}", scale);
        }
    }

    /// <summary>
    /// A named object: a name string followed by child chunks, of which only the first tri-object
    /// is used by the methods below.
    /// </summary>
    [Chunk(0x4000)]
    public class NamedObjectChunk : ChunkBase
    {
        #region Private fields

        private string name;
        
        #endregion

        #region Public properties
        
        public string Name
        {
            get
            {
                return name;
            }
        }

        #endregion

        #region Constructors
        
        public NamedObjectChunk() : base()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Only the first tri-object child is read. With none present, every output stays null and
        /// meshMatrix is all zeros, unlike GetMeshMatrix, which returns identity.
        /// </summary>
        public void GetObjectData(out SlimDX.Vector3[] points, out Face3DS[] faces, out SlimDX.Vector2[] uvs, out SlimDX.Matrix meshMatrix, out string materialName)
        {
            points = null;
            faces = null;
            uvs = null;
            materialName = null;
            meshMatrix = new SlimDX.Matrix();
            ChunkBase[] subs = GetSubChunks();

            if (subs != null && subs.Length > 0)
            {
                int count = subs.Length;
                NamedTriObjectChunk mesh = null;
                for (int i = 0; i < count; i++)
                {
                    if (subs[i] is NamedTriObjectChunk)
                    {
                        mesh = (NamedTriObjectChunk)subs[i];
                        break;
                    }
                }

                if (mesh != null)
                {
                    // The out parameters are passed straight through to the tri-object. Its rules
                    // apply: later point, face, UV and matrix chunks replace earlier ones.
                    mesh.GetObjectData(out points, out faces, out uvs, out meshMatrix, out materialName);
                }
            }
        }

        /// <summary>
        /// This returns the matrix of the first tri-object child, or identity when there is none.
        /// </summary>
        public SlimDX.Matrix GetMeshMatrix()
        {
            // Uses the tri-object's GetMeshMatrix, which takes the first matrix chunk, while
            // GetObjectData keeps the last one. With several matrix chunks the two results can
            // differ.
            ChunkBase[] subs = GetSubChunks();

            if (subs != null && subs.Length > 0)
            {
                int count = subs.Length;
                for (int i = 0; i < count; i++)
                {
                    if (subs[i] is NamedTriObjectChunk)
                    {
                        return ((NamedTriObjectChunk)subs[i]).GetMeshMatrix();
                    }
                }
            }

            // Identity Matrix
            return MatrixEx.Identity;
        }

        /// <summary>
        /// Returns true only when the first tri-object child has a non-empty point array. It is
        /// false when there is no tri-object or no children at all.
        /// </summary>
        public bool HasGeometry()
        {
            ChunkBase[] subs = GetSubChunks();

            if (subs != null && subs.Length > 0)
            {
                int count = subs.Length;
                NamedTriObjectChunk mesh = null;
                for (int i = 0; i < count; i++)
                {
                    if (subs[i] is NamedTriObjectChunk)
                    {
                        mesh = (NamedTriObjectChunk)subs[i];
                        break;
                    }
                }

                if (mesh != null)
                {
                    return mesh.HasGeometry();
                }
            }

            return false;
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            int count;
            // The object name comes first. The bytes it used are removed so the child chunks are
            // read from the rest.
            name = ReadString(bin, out count);

            length -= count;
            return ContinueSubChunks(bin, length);
        }

        #endregion




        public override string ToString()
        {
            return string.Format("NamedObject {0}", name);
        }
    }

    /// <summary>
    /// Triangle mesh object. Its children are matched against the point, face, UV and matrix IDs
    /// below and are cast to the matching classes.
    /// </summary>
    [Chunk(0x4100)]
    public class NamedTriObjectChunk : ChunkBase
    {
        #region Constants

        /// <summary>
        /// These must match the Chunk attributes of the classes cast to in GetObjectData.
        /// </summary>
        public const int ObjPointsID = 0x4110;
        public const int ObjTexUVsID = 0x4140;
        public const int ObjMatrixID = 0x4160;
        public const int ObjFacesID = 0x4120;

        #endregion
        
        #region Constructors
        
        public NamedTriObjectChunk() : base()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// These are gathered from the children in file order, so a later chunk of the same kind
        /// replaces an earlier one. meshMatrix stays all zeros when there is no matrix chunk.
        /// </summary>
        public void GetObjectData(out SlimDX.Vector3[] points, out Face3DS[] faces, out SlimDX.Vector2[] uvs, out SlimDX.Matrix meshMatrix, out string materialName)
        {
            points = null;
            faces = null;
            uvs = null;
            materialName = null;
            meshMatrix = new SlimDX.Matrix();
            ChunkBase[] subs = GetSubChunks();

            if (subs != null && subs.Length > 0)
            {
                int count = subs.Length;
                for (int i = 0; i < count; i++)
                {
                    // The switch runs on ChunkID and then casts. A child whose ID matches must be
                    // of the listed class, or the cast throws.
                    switch (subs[i].ChunkID)
                    {
                        case ObjPointsID:
                            points = ((PointArrayChunk)subs[i]).Points;
                            break;

                        case ObjFacesID:
                            faces = ((FaceArrayChunk)subs[i]).Faces;

                            // The material name comes from the first face material child of the
                            // faces chunk. Any further material groups are not reported here.
                            ChunkBase[] zsubs = subs[i].GetSubChunks();
                            // faces is assigned before this check. A faces chunk with no children
                            // still yields its faces, and continue moves on to the next child with
                            // materialName left as it was.
                            if (zsubs == null || zsubs.Length <= 0)
                                continue;

                            int zcount = zsubs.Length;
                            for (int x = 0; x < zcount; x++)
                            {
                                if (zsubs[x] is FaceMaterialChunk)
                                {
                                    materialName = ((FaceMaterialChunk)zsubs[x]).Name;
                                    break;
                                }
                            }

                            break;

                        case ObjTexUVsID:
                            // The UVs are returned as read. Nothing here checks that their count
                            // matches the number of points.
                            uvs = ((TexVertsChunk)subs[i]).UVs;
                            break;

                        case ObjMatrixID:
                            // This matrix already has the Z mirror applied by
                            // MeshMatrixChunk.ReadData, in step with the negated point Z values.
                            meshMatrix = ((MeshMatrixChunk)subs[i]).MeshMatrix;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// This returns the first matrix chunk, or identity when there is none.
        /// </summary>
        public SlimDX.Matrix GetMeshMatrix()
        {
            ChunkBase[] subs = GetSubChunks();
            
            if (subs != null && subs.Length > 0)
            {
                int count = subs.Length;
                for (int i = 0; i < count; i++)
                {
                    if (subs[i].ChunkID == ObjMatrixID)
                    {
                        return ((MeshMatrixChunk)subs[i]).MeshMatrix;
                    }
                }
            }

            return MatrixEx.Identity;
        }

        /// <summary>
        /// Only point arrays are looked at. Faces and UVs play no part, so a point list with no
        /// faces still counts as geometry.
        /// </summary>
        public bool HasGeometry()
        {
            ChunkBase[] subs = GetSubChunks();
            
            if (subs != null && subs.Length > 0)
            {
                SlimDX.Vector3[] points = null;

                int count = subs.Length;
                for (int i = 0; i < count; i++)
                {
                    // The loop does not stop at the first match, so the last point array decides
                    // the result. An empty array counts as having no geometry.
                    if (subs[i].ChunkID == ObjPointsID)
                    {
                        points = ((PointArrayChunk)subs[i]).Points;
                    }
                }

                if (points != null && points.Length > 0)
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            return ContinueSubChunks(bin, length);
        }

        #endregion




        public override string ToString()
        {
            return "NamedTriObject";
        }
            
    }

    /// <summary>
    /// Vertex positions of a tri-object, each read as three floats.
    /// </summary>
    [Chunk(0x4110)]
    public class PointArrayChunk : ChunkBase
    {
        #region Constants

        public const int AttributeID = 0x4110;

        #endregion
        #region Private fields

        private SlimDX.Vector3[] points;

        #endregion
        
        #region Public properties
        
        public SlimDX.Vector3[] Points
        {
            get
            {
                return points;
            }
        }

        #endregion

        #region Constructors
        
        public PointArrayChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            // The count is read as a UInt16, so one chunk holds at most 65535 points.
            int count = bin.ReadUInt16();
            // A count of 0 gives an empty array, which HasGeometry treats as no geometry.
            points = new SlimDX.Vector3[count];
            for (int i = 0; i < count; i++)
            {
                // X and Y are kept as stored. Only Z is changed, as noted below.
                points[i].X = bin.ReadSingle();
                points[i].Y = bin.ReadSingle();
                // Z is negated on read to flip the handedness. MeshMatrixChunk mirrors its matrix
                // the same way, so both must change together.
                points[i].Z = -bin.ReadSingle();
            }

            // The 2-byte count plus 12 bytes per point is reported as consumed. For example, 100
            // points take 1202 bytes.
            return SkipPendingData(bin, length, count * 0x0C + 0x02);
        }

        #endregion




        public override string ToString()
        {
            return string.Format("PointArray {0} Points", points.Length);
        }
    }

    /// <summary>
    /// Triangle list of a tri-object. Its trailing bytes are child chunks, such as the face
    /// material lists.
    /// </summary>
    [Chunk(0x4120)]
    public class FaceArrayChunk : ChunkBase
    {
        #region Constants

        public const int AttributeID = 0x4120;

        #endregion

        #region Private fields

        private Face3DS[] faces;

        #endregion
        
        #region Public properties
        
        public Face3DS[] Faces
        {
            get
            {
                return faces;
            }
        }

        #endregion

        #region Constructors
        
        public FaceArrayChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            // The face count is a UInt16, so one chunk holds at most 65535 faces.
            int count = bin.ReadUInt16();
            faces = new Face3DS[count];
            for (int i = 0; i < count; i++)
            {
                // Each face is three 16-bit indices V1, V2 and V3, then a 16-bit flags word, read
                // in that order for a total of 8 bytes.
                faces[i].V1 = bin.ReadUInt16();
                faces[i].V2 = bin.ReadUInt16();
                faces[i].V3 = bin.ReadUInt16();
                faces[i].Flags = bin.ReadUInt16();
            }

            // The 2-byte count plus 8 bytes per face is removed before the child chunks are read.
            // For example, 10 faces take 82 bytes, and whatever follows is sub-chunks such as the
            // face material list.
            length -= (count * 0x08 + 0x02);
            return ContinueSubChunks(bin, length);
        }

        #endregion




        public override string ToString()
        {
            return string.Format("Faces {0} faces", faces.Length);
        }
    }

    /// <summary>
    /// One material group: a material name, then the list of face indices it covers.
    /// </summary>
    [Chunk(0x4130)]
    public class FaceMaterialChunk : ChunkBase
    {
        #region Private fields

        private string materialName;
        private ushort entryCount;
        private ushort[] faceReference;

        #endregion

        #region Public properties

        public string Name
        {
            get
            {
                return materialName;
            }
        }

        public ushort EntryCount
        {
            get
            {
                return entryCount;
            }
        }

        public ushort[] FaceReference
        {
            get
            {
                return faceReference;
            }
        }
        #endregion

        #region Constructors
        
        public FaceMaterialChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            int count;
            // The name is read first, and its byte count is subtracted before the face list.
            materialName = ReadString(bin, out count);

            length -= count;
            // The entry count is a UInt16 and sizes the array, so a count of 0 gives an empty
            // reference list.
            entryCount = bin.ReadUInt16();
            faceReference = new ushort[entryCount];
            for (int i = 0; i < entryCount; i++)
            {
                // Face indices are stored in file order as read, without any check against the
                // face count.
                faceReference[i] = bin.ReadUInt16();
            }

            // The string bytes were already removed above. This removes the 2-byte entry count
            // plus 2 bytes per face index, for example 5 entries take 12 bytes.
            length -= (entryCount * 2 + 2);
            return ContinueSubChunks(bin, length);
        }

        #endregion




        public override string ToString()
        {
            return string.Format("Material name: {0}", materialName);
        }
    }

    /// <summary>
    /// Texture coordinates of a tri-object, one pair of floats per entry.
    /// </summary>
    [Chunk(0x4140)]
    public class TexVertsChunk : ChunkBase
    {
        #region Constants

        public const int AttributeID = 0x4140;

        #endregion

        #region Private fields

        private SlimDX.Vector2[] uvs;

        #endregion

        #region Public properties
        
        public SlimDX.Vector2[] UVs
        {
            get
            {
                return uvs;
            }
        }

        #endregion

        #region Constructors
        
        public TexVertsChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            // The coordinate count is a UInt16 and sets the size of the array.
            int count = bin.ReadUInt16();
            uvs = new SlimDX.Vector2[count];
            for (int i = 0; i < count; i++)
            {
                // U and V are stored unchanged. Unlike the point Z, no flip is applied here.
                uvs[i].X = bin.ReadSingle();
                uvs[i].Y = bin.ReadSingle();
            }

            // The 2-byte count plus 8 bytes per coordinate pair is consumed. For example, 50 UVs
            // take 402 bytes.
            return SkipPendingData(bin, length, count * 0x08 + 0x02);
        }

        #endregion




        public override string ToString()
        {
            return string.Format("TexVerts {0} coordinates", uvs.Length);
        }
    }

    /// <summary>
    /// Per-face smoothing group values, counted from the chunk length rather than from a stored
    /// count.
    /// </summary>
    [Chunk(0x4150)]
    public class SmoothGroupChunk : ChunkBase
    {
        #region Private fields

        private int[] groups;

        #endregion

        #region Constructors
        
        public SmoothGroupChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            // The group count is not stored, so it is taken from the chunk length. For example, a
            // length of 14 gives 3 groups, and the 2 spare bytes are skipped.
            int count = length / 0x04;
            groups = new int[count];
            
            for (int i = 0; i < count; i++)
            {
                // Each group is read as a signed 32-bit value in file order.
                groups[i] = bin.ReadInt32();
            }

            // Only the bytes of whole groups are reported as used. For example, a length of 14
            // reports 12.
            return SkipPendingData(bin, length, count * 0x04);
        }

        #endregion




        public override string ToString()
        {
            return string.Format("SmoothGroup {0} items", groups.Length);
        }
    }

    /// <summary>
    /// Object matrix of a tri-object, read from 12 floats and mirrored in Z to match the points.
    /// </summary>
    [Chunk(0x4160)]
    public class MeshMatrixChunk : ChunkBase
    {
        #region Constants

        public const int AttributeID = 0x4160;

        #endregion

        #region Private fields

        private SlimDX.Matrix meshMatrix;

        #endregion

        #region Public properties
        
        public SlimDX.Matrix MeshMatrix
        {
            get
            {
                return meshMatrix;
            }
        }

        #endregion

        #region Constructors
        
        public MeshMatrixChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// The file stores 12 floats, 48 bytes: three rows of rotation and scale, then the
        /// translation row. Starting from identity leaves the fourth column at 0,0,0,1.
        /// </summary>
        protected override int ReadData(BinaryReader bin, int length)
        {
            meshMatrix = MatrixEx.Identity;
            // The rows are filled in file order: M11 to M13, then M21 to M23, M31 to M33, and last
            // the translation M41 to M43.
            meshMatrix.M11 = bin.ReadSingle();
            meshMatrix.M12 = bin.ReadSingle();
            meshMatrix.M13 = bin.ReadSingle();
            meshMatrix.M21 = bin.ReadSingle();
            meshMatrix.M22 = bin.ReadSingle();
            meshMatrix.M23 = bin.ReadSingle();
            meshMatrix.M31 = bin.ReadSingle();
            meshMatrix.M32 = bin.ReadSingle();
            meshMatrix.M33 = bin.ReadSingle();
            meshMatrix.M41 = bin.ReadSingle();
            meshMatrix.M42 = bin.ReadSingle();
            meshMatrix.M43 = bin.ReadSingle();

            // The mirror flips Z to match PointArrayChunk, which negates every Z it reads.
            // Multiplying on the right negates the third column (M13, M23, M33, M43), so the
            // object matrix and its points stay in the same space. Removing one side of this pair
            // without the other will misplace meshes.
            SlimDX.Matrix zMirror = MatrixEx.Identity;
            zMirror.M33 = -1;
            // Example: a stored translation of (1,2,3) comes out as (1,2,-3), and an M33 of 1
            // becomes -1.
            meshMatrix = SlimDX.Matrix.Multiply(meshMatrix, zMirror);

            // 48 bytes is 12 floats of 4 bytes each, so the remaining bytes of the chunk are left
            // to SkipPendingData.
            return SkipPendingData(bin, length, 48);
        }

        #endregion

        #region Public static methods

        /// <summary>
        /// This splits an object matrix into a per-axis scale and three Euler angles for the
        /// import. Each scale is the length of a unit axis after TransformNormal, so translation
        /// plays no part. It always returns true.
        /// </summary>
        public static bool Decompose(SlimDX.Matrix matrix, out SlimDX.Vector3 scale, out SlimDX.Vector3 rot)
        {
            scale = new SlimDX.Vector3(1, 1, 1);
            rot = new SlimDX.Vector3(0, 0, 0);

            SlimDX.Vector3 xAxis = new SlimDX.Vector3(1, 0, 0);
            // TransformNormal uses only the upper 3x3, so each transformed axis equals a row of
            // the matrix. For example, the x axis gives (M11, M12, M13).
            xAxis = SlimDX.Vector3.TransformNormal(xAxis, matrix);
            SlimDX.Vector3 yAxis = new SlimDX.Vector3(0, 1, 0);
            yAxis = SlimDX.Vector3.TransformNormal(yAxis, matrix);
            SlimDX.Vector3 zAxis = new SlimDX.Vector3(0, 0, 1);
            zAxis = SlimDX.Vector3.TransformNormal(zAxis, matrix);

            // Each scale is a row length. For example, a row of (0,3,4) has length 5, so that axis
            // scale is 5.
            scale.X = xAxis.Length();
            scale.Y = yAxis.Length();
            scale.Z = zAxis.Length();

            // Multiplying by the inverse scale on the left divides row n by scale n. For example,
            // Scaling(2,3,4) times a rotation comes back to the bare rotation here.
            SlimDX.Matrix scalingMatrix = SlimDX.Matrix.Scaling(1 / scale.X, 1 / scale.Y, 1 / scale.Z);
            matrix = SlimDX.Matrix.Multiply(scalingMatrix, matrix);

            double theta, phi, psi;

            // Values of M33 near plus or minus one put the rotation close to a pole. There the
            // general formula below loses precision, so theta is taken from M32 and M23 and psi is
            // pinned to zero.
            if (-matrix.M33 > 0.998f)
            {
                // Taken when M33 is below -0.998, for example -0.999. phi is then fixed at +pi/2.
                theta = Math.Atan2(matrix.M32, -matrix.M23);
                phi = Math.PI / 2;
                psi = 0;
            }

            else if (-matrix.M33 < -0.998f)
            {
                // Taken when M33 is above 0.998, for example 0.999. phi is fixed at -pi/2, and
                // theta uses the same M32/M23 formula as the branch above.
                theta = Math.Atan2(matrix.M32, -matrix.M23);
                phi = -Math.PI / 2;
                psi = 0;
            }
            else
            {
                // For the general case: theta comes from M21 and M22, phi = asin(-M23), and psi =
                // pi/2 - atan2(-M33, M13). For example, M23 = -0.5 gives phi = asin(0.5), about
                // 0.524, and M33 = 0 with M13 = 1 gives psi = pi/2.
                theta = Math.Atan2(-matrix.M21, matrix.M22);
                phi = Math.Asin(-matrix.M23);
                psi = -(Math.Atan2(-matrix.M33, matrix.M13) - Math.PI / 2);
            }


            // The angles are narrowed from double to float as they are stored into rot.
            rot.X = (float)phi;
            rot.Y = (float)theta;
            rot.Z = (float)psi;

            return true;
        }

        /// <summary>
        /// This computes only the per-axis scale, as the length of each transformed unit axis. For
        /// example, Scaling(2,3,4) gives (2,3,4). It always returns true.
        /// </summary>
        public static bool DecomposeScaling(SlimDX.Matrix matrix, out SlimDX.Vector3 scale)
        {
            // This repeats the scale half of Decompose, so both methods give the same scale for
            // the same matrix, and translation is ignored here too.
            scale = new SlimDX.Vector3(1, 1, 1);

            SlimDX.Vector3 xAxis = new SlimDX.Vector3(1, 0, 0);
            xAxis = SlimDX.Vector3.TransformNormal(xAxis, matrix);
            scale.X = xAxis.Length();
            SlimDX.Vector3 yAxis = new SlimDX.Vector3(0, 1, 0);
            yAxis = SlimDX.Vector3.TransformNormal(yAxis, matrix);
            scale.Y = yAxis.Length();
            SlimDX.Vector3 zAxis = new SlimDX.Vector3(0, 0, 1);
            zAxis = SlimDX.Vector3.TransformNormal(zAxis, matrix);
            scale.Z = zAxis.Length();

            return true;
        }
        #endregion




        public override string ToString()
        {
            return "MeshMatrix";
        }
    }

    /// <summary>
    /// Camera record of position, target, angle and focus, stored only for ToString.
    /// </summary>
    [Chunk(0x4700)]
    public class CameraChunk : ChunkBase
    {
        #region Private fields

        private SlimDX.Vector3 position;
        private SlimDX.Vector3 target;
        private float angle;
        private float focus;
        
        #endregion

        #region Constructors
        
        public CameraChunk() : base()
        {
        }

        #endregion

        #region Protected Methods

        protected override int ReadData(BinaryReader bin, int length)
        {
            // Position and target are kept as read, with no Z negation, unlike PointArrayChunk.
            position.X = bin.ReadSingle();
            position.Y = bin.ReadSingle();
            position.Z = bin.ReadSingle();
            target.X = bin.ReadSingle();
            target.Y = bin.ReadSingle();
            target.Z = bin.ReadSingle();
            // The angle and focus are raw floats, with no unit conversion here.
            angle = bin.ReadSingle();
            focus = bin.ReadSingle();

            // The chunk reads 8 floats, 32 bytes: position, target, angle and focus.
            return SkipPendingData(bin, length, 32);
        }

        #endregion




        public override string ToString()
        {
            return string.Format("Camera position {0},{1},{2} target {3},{4},{5} angle {6} focus {7}", 
                position.X, position.Y,  position.Z,
                target.X, target.Y, target.Z,
                angle,
                focus);
        }
    }
}
