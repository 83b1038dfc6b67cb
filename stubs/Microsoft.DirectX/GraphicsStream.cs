// Stand-in for managed DirectX's GraphicsStream: a stream over a pinned byte array, so that locked resources
// hand out their own bytes (InternalData points at them).
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.DirectX
{
    public class GraphicsStream : Stream
    {
        readonly byte[] buffer;
        readonly int offset, length;
        GCHandle handle;
        long position;
        readonly bool canRead, canWrite;

        public GraphicsStream(byte[] buffer, int offset, int length, bool canRead, bool canWrite)
        {
            this.buffer = buffer; this.offset = offset; this.length = length; this.canRead = canRead; this.canWrite = canWrite;
            handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        }
        public GraphicsStream(byte[] buffer) : this(buffer, 0, buffer.Length, true, true) { }

        public IntPtr InternalData => handle.IsAllocated ? handle.AddrOfPinnedObject() + offset : IntPtr.Zero;
        public override bool CanRead => canRead;
        public override bool CanSeek => true;
        public override bool CanWrite => canWrite;
        public override long Length => length;
        public override long Position { get => position; set => position = Math.Max(0, Math.Min(length, value)); }
        public override void Flush() { }
        public override long Seek(long off, SeekOrigin origin)
        {
            Position = origin == SeekOrigin.Begin ? off : origin == SeekOrigin.Current ? position + off : length + off;
            return position;
        }
        public override void SetLength(long value) => throw new NotSupportedException();
        public override int Read(byte[] dest, int destOffset, int count)
        {
            int n = (int)Math.Min(count, length - position);
            Buffer.BlockCopy(buffer, offset + (int)position, dest, destOffset, n);
            position += n;
            return n;
        }
        public override void Write(byte[] src, int srcOffset, int count)
        {
            if (position + count > length) throw new EndOfStreamException();
            Buffer.BlockCopy(src, srcOffset, buffer, offset + (int)position, count);
            position += count;
        }

        protected override void Dispose(bool disposing)
        {
            if (handle.IsAllocated) handle.Free();
            base.Dispose(disposing);
        }
    }
}
