/*
 * Wraps a stream so that reads and position or length changes move a ProgressItem forward, and a
 * cancelled progress tree makes Read, Write, SetLength and Seek throw OperationCanceledException.
 * Closing the wrapper closes the inner stream and finishes the item.
 */
using System.IO;

namespace Zalrafen.Kernel
{
    public class ProgressStream : Stream
    {
        #region Private Data
        readonly Stream s;
        readonly ProgressItem progress;
        readonly long zipLength;
        long lastZip;
        #endregion

        #region Constructors

        public ProgressStream(Stream stream, ProgressItem progress) : this(stream, progress, 0) { }
        public ProgressStream(Stream stream, ProgressItem progress, long zipLength)
        {
            this.s = stream;
            this.progress = progress;
            this.zipLength = zipLength;
        }

        #endregion
        #region Private Methods

        private void DoProgress()
        {
            if (zipLength != 0)
            {
                progress.Max = unchecked((int)zipLength);
                long pos = s.Position;
                // Updates are throttled: one happens after a reset (lastZip 0), at the end mark,
                // or once the position has moved more than a 200th of the given length past the
                // last update; with a length of 20000 that is every 100 bytes.
                if (lastZip == 0 || lastZip == this.zipLength || pos - lastZip > this.zipLength / 200)
                {
                    // A position equal to Max is counted as Max+1, which is still at least Max, so
                    // the item is treated as complete.
                    if (progress.Max == pos) pos++;
                    lastZip = pos;
                    progress.Count = unchecked((int)pos);
                    progress.Message("*");
                }
            }
            else
            {
                // Max is Length plus one, so Count stays below Max at end of stream and the item
                // only completes when Close calls Finish.
                progress.Max = unchecked((int)s.Length + 1);
                progress.Count = unchecked((int)s.Position);
                progress.Message("*");
            }
        }

        #endregion

        #region Overrides

        public override void Close() { s.Close(); progress.Finish(); }

        public override bool CanRead { get { return s.CanRead; } }
        public override bool CanSeek { get { return s.CanSeek; } }
        public override bool CanWrite { get { return s.CanWrite; } }

        public override void Flush() { s.Flush(); }

        public override long Length { get { return s.Length; } }
        /// <summary>
        /// Resetting lastZip forces the next progress report regardless of throttling.
        /// </summary>
        public override long Position { get { return s.Position; } set { s.Position = value; lastZip = 0; DoProgress(); } }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (progress.Cancelled) throw new System.OperationCanceledException();
            int ret = s.Read(buffer, offset, count);
            DoProgress();
            return ret;
        }
        /// <summary>
        /// Writes and seeks check cancellation but report no progress.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (progress.Cancelled) throw new System.OperationCanceledException();
            s.Write(buffer, offset, count);
        }
        public override void SetLength(long value) { if (progress.Cancelled) throw new System.OperationCanceledException(); s.SetLength(value); lastZip = 0; DoProgress(); }
        public override long Seek(long offset, SeekOrigin origin)
        {
            if (progress.Cancelled) throw new System.OperationCanceledException();
            return s.Seek(offset, origin);
        }

        #endregion
    }
}
