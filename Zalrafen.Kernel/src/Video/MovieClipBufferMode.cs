/*
 * Buffer modes for movie clips: normal, reverse play, or buffer all.
 */
namespace Zalrafen.Video
{
    public enum MovieClipBufferMode
    {
        Normal = 0,
        ReversePlay = 1,
        BufferAll = 2
    }
}
