using System;

namespace Zalrafen.Video.QuickTime
{
    /// <summary>
    /// QuickTime media types, as the four-character codes QuickTime uses (first character in the
    /// most significant byte, as QT.EncodeFourCC gives them).
    /// </summary>
    public enum QTMediaType : int
    {
        Video = 0x76696465,     // 'vide'
        Sound = 0x736F756E,     // 'soun'
        Text = 0x74657874,      // 'text'
        TimeCode = 0x746D6364,  // 'tmcd'
    }

    /// <summary>
    /// A QuickTime movie, held by its native handle.
    /// </summary>
    public class QTMovie : QTObject
    {
        private IntPtr movie;

        public QTMovie(IntPtr movie)
        {
            this.movie = movie;
        }

        public IntPtr MovieHandle { get { return movie; } }

        protected override IntPtr Handle { get { return movie; } }
    }

    /// <summary>
    /// A track's media, held by its native handle.
    /// </summary>
    public class QTMedia : QTObject
    {
        private IntPtr media;

        public QTMedia(IntPtr media)
        {
            this.media = media;
        }

        protected override IntPtr Handle { get { return media; } }
    }

    /// <summary>
    /// A QuickTime component instance (such as a media handler), held by its native handle.
    /// </summary>
    public class QTComponentInstance : QTObject
    {
        protected IntPtr component;

        public QTComponentInstance(IntPtr component)
        {
            this.component = component;
        }

        protected override IntPtr Handle { get { return component; } }
    }

    /// <summary>
    /// A CoreFoundation dictionary of attributes; Empty stands for no attributes and passes as a
    /// null dictionary.
    /// </summary>
    public class QTDictionary : QTObject
    {
        public static readonly QTDictionary Empty = new QTDictionary(IntPtr.Zero);

        private IntPtr dictionary;

        public QTDictionary(IntPtr dictionary)
        {
            this.dictionary = dictionary;
        }

        protected override IntPtr Handle { get { return dictionary; } }
    }
}
