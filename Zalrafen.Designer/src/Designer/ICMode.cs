/*
 * Named mode codes from Compress 1 to Draw 8; the values 6 and 7 have no name.
 */
namespace Zalrafen.Designer
{
  public enum ICMode
  {
    Compress = 1,

    Decompress = 2,

    FastDecompress = 3,

    Query = 4,

    FastCompress = 5,

    Draw = 8,

  }
}
