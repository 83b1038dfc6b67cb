/*
 * Serializes object graphs through one shared VBinaryFormatter, optionally through GZip, and
 * copies bytes between streams in chunks while reporting percentage progress and checking for
 * cancellation. The Serialize and Deserialize overloads all end in one worker each, and the
 * shortest overloads default to compressed. The Deserialize overloads can also report the assembly
 * version the formatter recorded while reading. A Stream subclass forwards every operation to an
 * inner stream, but its Close does not close that inner stream. An EventArgs type carries a Uri
 * and two answer flags for an overwrite query.
 */
using System;
using System.ComponentModel;
using System.IO;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip;

namespace Zalrafen.Kernel.IO

{
	public sealed class IOUtils
	{
		/// <summary>
		/// One formatter instance is shared by every caller, so LastDeserializedAssemblyVersion
		/// always reflects the most recent Deserialize on this instance.
		/// </summary>
		private static VBinaryFormatter bin;

		/// <summary>
		/// Private so the class is never instantiated; all members are static.
		/// </summary>
		private IOUtils()
		{

		}

        /// <summary>
        /// Runs once before the first static member is used, so bin is never null inside the
        /// helpers.
        /// </summary>
        static IOUtils()
        {
            // Create the Binary Formatter
            bin = new VBinaryFormatter(null);
        }


        #region Serializer/Deserializer Helpers

        /// <summary>
        /// Defaults to compressed, so the result must be read back with compressed set to true,
        /// which the one-argument Deserialize also uses.
        /// </summary>
        public static void Serialize(Stream stream, object graph)
        {
            Serialize(stream, graph, true);
        }

        public static void Serialize(Stream stream, object graph, bool compressed)
        {
            if (compressed)
            {
                // Disposing the GZip stream writes the compressed trailer; with SharpZipLib's
                // default stream ownership it also closes the caller's stream.
                using (GZipOutputStream gz = new GZipOutputStream(stream))
                {
                    bin.Serialize(gz, graph);
                }
            }
            else
            {
                bin.Serialize(stream, graph);
            }
        }

        public static object Deserialize(Stream stream)
        {
            return Deserialize(stream, true);
        }

        public static object Deserialize(Stream stream, out Version assemblyVersion)
        {
            return Deserialize(stream, true, out assemblyVersion);
        }

        public static object Deserialize(Stream stream, bool compressed)
        {
            Version assemblyVersion;
            return Deserialize(stream, compressed, out assemblyVersion); 
        }

        /// <summary>
        /// The version is read in finally, after the return value has been computed, so it is the
        /// one this very call recorded.
        /// </summary>
        public static object Deserialize(Stream stream, bool compressed, out Version assemblyVersion)
        {
            if (compressed)
            {
                using (GZipInputStream gz = new GZipInputStream(stream))
                {
                    try
                    {
                        return bin.Deserialize(gz);
                    }
                    finally
                    {
                        assemblyVersion = bin.LastDeserializedAssemblyVersion;
                    }
                }
            }
            else
            {
                try
                {
                    return bin.Deserialize(stream);
                }
                finally
                {
                    assemblyVersion = bin.LastDeserializedAssemblyVersion;
                }
            }
        }

        #endregion

        #region Stream Helpers: CopyStream

        /// <summary>
        /// Uses src.Length as the byte count, so src must support Length; if src is not at position
        /// 0, the copy ends early when Read returns 0.
        /// </summary>
        public static long CopyStream(Stream src, Stream dst)
        {
            return CopyStream(src, dst, src.Length);
        }

        public static long CopyStream(Stream src, Stream dst, IProgressWorker progress)
        {
            return CopyStream(src, dst, src.Length, progress);
        }

        public static long CopyStream(Stream src, Stream dst, long length)
        {
            return CopyStream(src, dst, length, null);
        }

        /// <summary>
        /// Caps the buffer at 2 MiB, or at the length if smaller: a 500-byte copy allocates 500
        /// bytes, and a length of 0 skips the loop and returns 0.
        /// </summary>
        public static long CopyStream(Stream src, Stream dst, long length, IProgressWorker progress)
        {
            long fw = 0;
            long totalBytes = length;

			byte[] buffer = new byte[(int)Math.Min(2 * 1024 * 1024L, length)];

            while (length > 0)
            {
                int toRead = (int)Math.Min(buffer.Length, length);

                toRead = src.Read(buffer, 0, toRead);
                // A short source ends the copy, so the return value can be less than length.
                if (toRead <= 0)
                    break;
                dst.Write(buffer, 0, toRead);

                fw += toRead;
                length -= toRead;
                if (progress != null)
                {
                    // Percent of this call only: with totalBytes of 10 MiB, the first full 2 MiB
                    // chunk reports 20.
                    progress.ReportProgress((int)(fw * 100 / totalBytes));
                    // Cancellation is checked only after a chunk is written, so dst may already
                    // hold part of the data when the exception is thrown.
                    if (progress.CancellationPending)
                        throw new OperationCanceledException();
                }
            }

            return fw;
        }

        // Same as above, but with TotalBytes, and takes an argument to the number of bytes already finished
        public static long CopyStream(Stream src, Stream dst, long length, IProgressWorker progress, long totalBytes, ref long finishedBytes)
        {
            // finishedBytes accumulates across calls, so several copies can report one overall
            // percentage against totalBytes, while fw counts only this call: entering with 40 MiB
            // finished of 100 MiB and copying one 8 MiB chunk reports 48.
            long fw = 0;

			byte[] buffer = new byte[8388608];	// 8MiB

            while (length > 0)
            {
                int toRead = (int)Math.Min(buffer.Length, length);

                toRead = src.Read(buffer, 0, toRead);
                if (toRead <= 0)
                    break;
                dst.Write(buffer, 0, toRead);

                fw += toRead;
                length -= toRead;
                finishedBytes += toRead;
                if (progress != null)
                {
                    progress.ReportProgress((int)(finishedBytes * 100 / totalBytes));
                    try
                    {
                        // Reading dst.Length throws on streams that cannot report a length, and
                        // the catch then shows only the finished byte count.
                        progress.SetFooter(string.Format("{0} -> {1}", new ProjectItemSize(finishedBytes), new ProjectItemSize(dst.Length)));
                    }
                    catch
                    {
                        progress.SetFooter(new ProjectItemSize(finishedBytes).ToString());

                    }


                    if (progress.CancellationPending)
                        throw new OperationCanceledException();
                }
            }

			// halps den Garbage Collector …
			buffer = null;
			// Drops the 8 MiB buffer and forces a full collection so the large-object-heap array
			// can be reclaimed promptly.
			GC.Collect();

            return fw;
        }

        // Same as above, but already over to ProgressChangedEventArgs (for BackgroundWorker instances)
        public static long CopyStreamPCEH(Stream src, Stream dst, long length, ProgressChangedEventHandler progress)
        {
            // Passes length as totalBytes with a counter starting at zero, so percentages run from
            // 0 to 100 for this single copy.
            long finishedBytes = 0;
            return CopyStream(src, dst, length, progress, length, ref finishedBytes);
        }



        // Same as above, but with TotalBytes, and takes an argument to the number of bytes already finished
        public static long CopyStream(Stream src, Stream dst, long length, ProgressChangedEventHandler progress, long totalBytes, ref long finishedBytes)
        {
            // This overload does not check for cancellation; progress is raised only when
            // totalBytes is positive, which avoids dividing by zero.
            long fw = 0;

            byte[] buffer = new byte[8388608];		// 8MiB

            while (length > 0)
            {
                int toRead = (int)Math.Min(buffer.Length, length);

                toRead = src.Read(buffer, 0, toRead);
                dst.Write(buffer, 0, toRead);

                fw += toRead;
                length -= toRead;
                finishedBytes += toRead;

                // Converted over to ProgressChangedEventArgs
                if (progress != null && totalBytes > 0)
                {
                    var args = new ProgressChangedEventArgs((int)(finishedBytes * 100 / totalBytes), null);
                    // The sender passed to handlers is the ProjectManagement Type object, not an
                    // instance.
                    progress(typeof(ProjectManagement), args);
                }
            }

			// halps den Garbage Collector …
			buffer = null;
			GC.Collect();

            return fw;
        }

        #endregion


    }

    /// <summary>
    /// Hands an existing stream to code that closes what it is given while keeping the inner stream
    /// open. Every member except Close forwards directly to the wrapped stream.
    /// </summary>
    public class NonClosingStreamWrapper : System.IO.Stream
    {
        /// <summary>
        /// The wrapped stream, which this wrapper never closes.
        /// </summary>
        System.IO.Stream strm;

        public NonClosingStreamWrapper(System.IO.Stream strm)
        {
            this.strm = strm;
        }

        #region Forwarders

        public override int Read(byte[] buffer, int offset, int count)
        { return strm.Read(buffer, offset, count); }

        public override void Write(byte[] buffer, int offset, int count)
        { strm.Write(buffer, offset, count); }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        { return strm.BeginRead(buffer, offset, count, callback, state); }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        { return strm.BeginWrite(buffer, offset, count, callback, state); }

        public override bool CanRead
        { get { return strm.CanRead; } }

        public override bool CanSeek
        { get { return strm.CanSeek; } }

        public override bool CanWrite
        { get { return strm.CanWrite; } }

        public override int EndRead(IAsyncResult asyncResult)
        { return strm.EndRead(asyncResult); }

        public override void EndWrite(IAsyncResult asyncResult)
        { strm.EndWrite(asyncResult); }

        public override void Flush()
        { strm.Flush(); }

        public override long Length
        { get { return strm.Length; } }

        public override long Position
        { get { return strm.Position; } set { strm.Position = value; } }

        public override int ReadByte()
        { return strm.ReadByte(); }

        public override void WriteByte(byte value)
        { strm.WriteByte(value); }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        { return strm.Seek(offset, origin); }

        public override void SetLength(long value)
        { strm.SetLength(value); }

        #endregion

        public override string ToString()
        { return string.Format("wrapper({0})", strm.ToString()); }

        /// <summary>
        /// Only the base Stream close runs, which does not touch strm, so the wrapped stream stays
        /// open after this wrapper is closed or disposed.
        /// </summary>
        public override void Close()
        {
            base.Close();
        }

    }

    /// <summary>
    /// A handler sets Yes and All in response to the query about Uri.
    /// </summary>
    public class OverwriteUserQueryEventArgs : EventArgs
    {
        public Uri Uri { get; private set; }
        public bool Yes { get; set; }
        public bool All { get; set; }

        public OverwriteUserQueryEventArgs(Uri uri)
        {
            // Both flags start false, so a query that no handler answers reads as not confirmed
            // and not applied to all.
            Uri = uri;
            Yes = false;
            All = false;
        }
    }
}
