//AssetFilter/DirectWrite/Interop/ResourceFontLoader.cs

using System;
using System.Collections.Generic;
using System.IO;

using SharpDX;
using SharpDX.DirectWrite;

namespace Zalrafen.Fonts
{
    /// <summary>
    /// Serves DirectWrite as both collection loader and file loader for fonts held in memory. A
    /// font's position in `fontStreams` is also its file reference key, and `Key` lists those
    /// positions as 32-bit integers so that the collection enumerates every font added so far.
    /// </summary>
    class ResourceFontLoader : CallbackBase, FontCollectionLoader, FontFileLoader
    {
        /// <summary>
        /// The key buffer is 2048 bytes, which holds exactly 512 four-byte indices, so this cap
        /// keeps every written index inside the buffer.
        /// </summary>
        private const int MAX_FONTS = 512;

        #region Implementation of IDWriteFontCollectionLoader / IDWriteFontFileLoader

        private DataStream keyStream;
        /// <summary>
        /// The number of fonts added. New fonts take index `fontcount - 1`, and the enumerator
        /// walks this many keys.
        /// </summary>
        private int fontcount = 0;

        private readonly List<FontFileStream> fontStreams = new List<FontFileStream>();
        /// <summary>
        /// Enumerators are kept only so that `Dispose` can release them.
        /// </summary>
        private readonly List<ResourceFontFileEnumerator> enumerators = new List<ResourceFontFileEnumerator>();

        // Dictionary to link between Uri's and stream index
        private Dictionary<Uri, int> availableByUri = new Dictionary<Uri, int>();

        // Dictionary to link between FontFace's and stream index
        private Dictionary<FontFace, int> availableByFace = new Dictionary<FontFace, int>();

        internal ResourceFontLoader()
        {
            keyStream = new DataStream(2048, true, true);
        }

        internal int IndexOf(Uri fontUri)
        {
            int key = -1;
            if (!availableByUri.TryGetValue(fontUri, out key))
                return -1;

            return key;
        }

        internal int IndexOf(FontFace fontface)
        {
            int key = -1;
            if (!availableByFace.TryGetValue(fontface, out key))
                return -1;

            return key;
        }

        /// <summary>
        /// Copies the entire file into a new `DataStream`, so the source stream can be closed once
        /// this returns. Adding a Uri twice makes `Dictionary.Add` throw, so callers check
        /// `IndexOf` first, as `DirectWrite.AddFontToCustomFontCollection` does.
        /// </summary>
        internal int AddFont(Stream fontfileStream, Uri fontUri)
        {
            if (fontfileStream == null || fontUri == null)
                throw new NullReferenceException("Font Stream/Uri is null!");

            if (fontcount >= MAX_FONTS)
                throw new InvalidOperationException("Max. number of fonts in FontsCollection reached!");

            try
            {
                // Load the whole Fontfile in memory to prevent locking...

                byte[] bytes = SharpDX.Utilities.ReadStream(fontfileStream);
                var fs = new DataStream(bytes.Length, true, true);
                fs.Write(bytes, 0, bytes.Length);
                fs.Position = 0;

                fontStreams.Add(new ResourceFontFileStream(fs));

                fontcount++;

                // The key stream is rewritten as 0, 1, ..., n-1 followed by zeros. For example,
                // after the third font the first 12 bytes hold 0, 1, 2. The position is reset to 0
                // so `Key` is read from its start.
                ClearKeystream();

                keyStream.Position = 0;
                for (int index = 0; index < fontcount; ++index)
                    keyStream.Write(index);

                keyStream.Position = 0;

                availableByUri.Add(fontUri, fontcount - 1);
            }
            catch (Exception ex)
            {
                Zalrafen.Kernel.VLog.Error(global::SR.DirectWrite_Module, "ResourceFontLoader.AddFont(Stream, Uri) failed: " + ex.Message, Zalrafen.Kernel.VPopup.Never);
                throw;
            }

            return fontcount - 1;
        }

        /// <summary>
        /// Takes the first file of the face and asks that file's own loader for a stream. It reads
        /// the whole file as one fragment and wraps the returned pointer in a `DataStream` without
        /// copying the bytes.
        /// </summary>
        internal int AddFont(FontFace fontface)
        {
            if (fontface == null)
                throw new NullReferenceException("FontFace is null!");

            if (fontcount >= MAX_FONTS)
                throw new InvalidOperationException("Max. number of fonts in FontsCollection reached!");

            try
            {
                FontFile[] fontFiles = fontface.GetFiles();

                FontFileLoader loader   = fontFiles[0].Loader;
                FontFileStream fstream  = loader.CreateStreamFromKey(fontFiles[0].GetReferenceKey());

                IntPtr pts;
                IntPtr ptr;

                long fileSize = fstream.GetFileSize();

                // Read Fontfile
                fstream.ReadFileFragment(out pts, 0, fileSize, out ptr);

                var fs = new DataStream(pts, fileSize, true, true);

                fontStreams.Add(new ResourceFontFileStream(fs));

                fontcount++;

                ClearKeystream();

                keyStream.Position = 0;
                for (int index = 0; index < fontcount; ++index)
                    keyStream.Write(index);

                keyStream.Position = 0;

                availableByFace.Add(fontface, fontcount - 1);
            }
            catch (Exception ex)
            {
                Zalrafen.Kernel.VLog.Error(global::SR.DirectWrite_Module, "ResourceFontLoader.AddFont(FontFace) failed: " + ex.Message, Zalrafen.Kernel.VPopup.Never);
                throw;
            }

            return fontcount - 1;
        }

        /// <summary>
        /// Overwrites the whole buffer with four-byte zeros. Because 2048 is a multiple of 4, the
        /// loop ends exactly at the end of the buffer.
        /// </summary>
        private void ClearKeystream()
        {
            // Dangerous!! May cause FontFile no longer loadable!!!

            if (keyStream != null)
            {
                keyStream.Position = 0;

                while (keyStream.RemainingLength > 0)
                    keyStream.Write(0);

                keyStream.Position = 0;
            }
        }

        #region IDWriteFontCollectionLoader

        /// <summary>
        /// Passed as the collection key when `DirectWrite` builds a `FontCollection` from this
        /// loader.
        /// </summary>
        public DataStream Key
        {
            get { return keyStream; }
        }

        /// <summary>
        /// DirectWrite calls this while a collection is being built. The enumerator receives the
        /// current `fontcount`, so it covers exactly the fonts added up to that moment.
        /// </summary>
        FontFileEnumerator FontCollectionLoader.CreateEnumeratorFromKey(Factory factory, DataPointer collectionKey)
        {
            try
            {
                var enumerator = new ResourceFontFileEnumerator(factory, this, collectionKey, fontcount);
                enumerators.Add(enumerator);

                return enumerator;
            }
            catch (Exception ex)
            {
                Zalrafen.Kernel.VLog.Error(global::SR.DirectWrite_Module, "ResourceFontLoader.CreateEnumeratorFromKey() failed: " + ex.Message, Zalrafen.Kernel.VPopup.Never);
                throw;
            }
        }

        #endregion

        #region IDWriteFontFileLoader

        FontFileStream FontFileLoader.CreateStreamFromKey(DataPointer fontFileReferenceKey)
        {
            try
            {
                // The reference key holds one 4-byte index into `fontStreams`. An index out of
                // range throws, and the error is logged and rethrown. The same stream object is
                // returned on every call for a given index.
                int keyindex = SharpDX.Utilities.Read<int>(fontFileReferenceKey.Pointer);
                return fontStreams[keyindex];
            }
            catch (Exception ex)
            {
                Zalrafen.Kernel.VLog.Error(global::SR.DirectWrite_Module, "ResourceFontLoader.CreateStreamFromKey() failed: " + ex.Message, Zalrafen.Kernel.VPopup.Never);
                throw;
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Disposes every font stream and every enumerator this loader handed out before running
        /// the base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            foreach (var stream in fontStreams)
                stream.Dispose();

            fontStreams.Clear();

            foreach (var enumerator in enumerators)
                enumerator.Dispose();

            enumerators.Clear();

            base.Dispose(disposing);
        }
    }
}
