/*
 * Drawing effect carrying an emoji, vertical offset and scale; DrawInlineObject turns its Emoji
 * and YOffset into an EmojiRunInfo.
 */
using SharpDX;

namespace Zalrafen.Fonts
{
    class EmojiDrawingEffect : ComObject
    {
        internal EmojiID Emoji;
        internal float YOffset = 0;
        internal float Scale = 1;

        internal EmojiDrawingEffect(EmojiID emoji, float yOff = 0, float scale = 1)
        {
            Emoji = emoji;
            YOffset = yOff;
            Scale = scale;
        }
    }
}
