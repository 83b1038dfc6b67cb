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
