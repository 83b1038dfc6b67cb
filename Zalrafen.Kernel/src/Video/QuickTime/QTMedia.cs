/*
 * Provides lookup of tracks in a QTMovie by index, plus a thin wrapper over one track handle. Each
 * indexer asks QuickTime for a track using the movie's MovieHandle and wraps a non-zero result in
 * a new QTTrack, or returns null when QuickTime returns zero. QTTrack reaches the track's media
 * and enabled state by calling QuickTime with its stored handle.
 */
using System;

namespace Zalrafen.Video.QuickTime
{
    public class QTTracks : QTObject
    {
        private QTMovie movie;
        /// <summary>
        /// FourCC of the "has video frame rate" characteristic, passed as the type argument
        /// together with movieTrackCharacteristic.
        /// </summary>
        static int kCharacteristicHasVideoFrameRate = QT.EncodeFourCC("vfrr");

        public QTTracks(QTMovie movie)
        {
            this.movie = movie;
        }

        public QTTrack this[int index]
        {
            get
            {
                var track = QT.GetMovieIndTrack(movie.MovieHandle, index);
                return track == IntPtr.Zero ? null : new QTTrack(track);
            }
        }

        public QTTrack this[int index, QTMediaType mediaType, bool enabledOnly]
        {
            get
            {
                // movieTrackMediaType makes QuickTime read the type argument as a media type, and
                // enabledOnly adds a filter that skips disabled tracks.
                var flags = QT.MediaHandlerFlags.movieTrackMediaType;
                if (enabledOnly)
                    flags |= QT.MediaHandlerFlags.movieTrackEnabledOnly;

                var track = QT.GetMovieIndTrackType(movie.MovieHandle, index, (int)mediaType, flags);
                return track == IntPtr.Zero ? null : new QTTrack(track);
            }
        }

        /// <summary>
        /// Passes the flags through unchanged, so a caller can match by characteristic instead of
        /// media type.
        /// </summary>
        QTTrack this[int index, int trackTypeFourCC, QT.MediaHandlerFlags flags]
        {
            get
            {
                var track = QT.GetMovieIndTrackType(movie.MovieHandle, index, trackTypeFourCC, flags);
                return track == IntPtr.Zero ? null : new QTTrack(track);
            }
        }

        public QTTrack GetFirstVideoTrackWithFrameRate()
        {
            // QuickTime numbers tracks from 1, so index 1 returns the first enabled track having
            // the frame-rate characteristic, or null if there is none.
            return this[1, kCharacteristicHasVideoFrameRate, QT.MediaHandlerFlags.movieTrackCharacteristic | QT.MediaHandlerFlags.movieTrackEnabledOnly];
        }

    }

    public class QTTrack : QTObject
    {
        private IntPtr track;

        public QTMedia Media
        {
            get 
            {
                var med = QT.GetTrackMedia(track);
                return med == IntPtr.Zero ? null : new QTMedia(med);
            }
        }

        public bool Enabled
        {
            get
            {
                // Read from QuickTime on each access rather than cached, so it reflects changes
                // made elsewhere.
                return QT.GetTrackEnabled(track);
            }
            set
            {
                QT.SetTrackEnabled(track, value);
            }
        }

        public QTTrack(IntPtr track)
        {
            this.track = track;
        }
    }
}
