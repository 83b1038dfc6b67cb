using System;

using SharpDX;
using SharpDX.DirectWrite;

namespace Zalrafen.Fonts
{
    // Implementation of IDWriteFontFileEnumerator

    /// <summary>
    /// Walks the collection key of a <see cref="ResourceFontLoader"/>: one int index per font, each handed to DirectWrite
    /// as the reference key of a font file that the same loader serves.
    /// </summary>
    class ResourceFontFileEnumerator : CallbackBase, FontFileEnumerator
    {
        private readonly Factory factory;
        private readonly FontFileLoader loader;
        private readonly DataStream keyStream;
        private readonly int count;
        private int index = -1;
        private FontFile currentFontFile;

        internal ResourceFontFileEnumerator(Factory factory, FontFileLoader loader, DataPointer key, int count)
        {
            this.factory = factory;
            this.loader = loader;
            this.keyStream = new DataStream(key.Pointer, key.Size, true, false);
            this.count = count;
        }

        bool FontFileEnumerator.MoveNext()
        {
            if (index + 1 >= count || (index + 2) * sizeof(int) > keyStream.Length)
                return false;

            index++;
            if (currentFontFile != null)
                currentFontFile.Dispose();

            keyStream.Position = index * sizeof(int);
            currentFontFile = new FontFile(factory, keyStream.PositionPointer, sizeof(int), loader);
            return true;
        }

        FontFile FontFileEnumerator.CurrentFontFile
        {
            get
            {
                // DirectWrite releases the file it is handed, so it gets its own reference.
                ((IUnknown)currentFontFile).AddReference();
                return currentFontFile;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (currentFontFile != null)
            {
                currentFontFile.Dispose();
                currentFontFile = null;
            }
            keyStream.Dispose();
            base.Dispose(disposing);
        }
    }
}
