// Part of the DirectWrite stand-in (SharpDX.Direct2D1 without Windows' dwrite.dll): the callback interfaces through
// which the project hands DirectWrite its own font files, inline objects and renderers.
using System;

namespace SharpDX.DirectWrite
{
    /// <summary>Serves the font files of a custom collection: a stream per reference key.</summary>
    public interface FontFileLoader : ICallbackable
    {
        FontFileStream CreateStreamFromKey(DataPointer fontFileReferenceKey);
    }

    /// <summary>Serves the files of a custom collection key, one after the other.</summary>
    public interface FontCollectionLoader : ICallbackable
    {
        FontFileEnumerator CreateEnumeratorFromKey(Factory factory, DataPointer collectionKey);
    }

    public interface FontFileEnumerator : ICallbackable
    {
        bool MoveNext();
        FontFile CurrentFontFile { get; }
    }

    /// <summary>A font file's bytes: fragments are pointers into memory that stays valid until released.</summary>
    public interface FontFileStream : ICallbackable
    {
        void ReadFileFragment(out IntPtr fragmentStart, long fileOffset, long fragmentSize, out IntPtr fragmentContext);
        void ReleaseFileFragment(IntPtr fragmentContext);
        long GetFileSize();
        long GetLastWriteTime();
    }

    /// <summary>An object laid out in place of a text range: its box, and whether lines may break around it.</summary>
    public interface InlineObject : ICallbackable
    {
        InlineObjectMetrics Metrics { get; }
        void GetBreakConditions(out BreakCondition breakConditionBefore, out BreakCondition breakConditionAfter);
    }

    /// <summary>Receives a laid out text's glyph runs and inline objects from TextLayout.Draw.</summary>
    public interface TextRenderer : ICallbackable
    {
        Result DrawGlyphRun(object clientDrawingContext, float baselineOriginX, float baselineOriginY, Direct2D1.MeasuringMode measuringMode,
            GlyphRun glyphRun, GlyphRunDescription glyphRunDescription, ComObject clientDrawingEffect);

        Result DrawInlineObject(object clientDrawingContext, float originX, float originY, InlineObject inlineObject, bool isSideways,
            bool isRightToLeft, ComObject clientDrawingEffect);
    }

    /// <summary>A renderer that ignores what it is not made to draw.</summary>
    public abstract class TextRendererBase : CallbackBase, TextRenderer
    {
        public virtual Result DrawGlyphRun(object clientDrawingContext, float baselineOriginX, float baselineOriginY, Direct2D1.MeasuringMode measuringMode,
            GlyphRun glyphRun, GlyphRunDescription glyphRunDescription, ComObject clientDrawingEffect)
        {
            return Result.Ok;
        }

        public virtual Result DrawInlineObject(object clientDrawingContext, float originX, float originY, InlineObject inlineObject, bool isSideways,
            bool isRightToLeft, ComObject clientDrawingEffect)
        {
            return Result.Ok;
        }
    }
}
