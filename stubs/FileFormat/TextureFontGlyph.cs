// Stand-in for the engine's native document library (Zalrafen.FileFormat): the glyph record of a texture
// font, a character's place on one of the font's texture pages in pixels. Only the fields the kernel reads.
namespace Zalrafen.FileFormat
{
    public struct sTextureFontGlyph
    {
        /// <summary>The texture page that holds the glyph.</summary>
        public int TexturePage;
        /// <summary>The glyph's top-left corner on its page, in pixels.</summary>
        public int PosX, PosY;
        /// <summary>The glyph's size on its page, in pixels.</summary>
        public int SizeX, SizeY;
    }
}

namespace Zalrafen.FileFormat
{
    /// <summary>
    /// Stand-in for the native library's texture font (what a document's embedded texture function holds):
    /// its texture pages, its character codes and their glyph records, index for index. Only the members the
    /// kernel reads.
    /// </summary>
    public class TextureFont
    {
        /// <summary>The engine textures of the font's pages.</summary>
        public Zalrafen.Kernel.Engine.TextureHandle[] Textures { get; set; } = new Zalrafen.Kernel.Engine.TextureHandle[0];
        /// <summary>The character codes (for emoji fonts: sequences, each ended by an entry with the top bit set).</summary>
        public uint[] Unicodes { get; set; } = new uint[0];
        /// <summary>The glyph records.</summary>
        public sTextureFontGlyph[] Glyphs { get; set; } = new sTextureFontGlyph[0];
    }
}
