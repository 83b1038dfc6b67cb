// Stand-in for SlimDX's core types: DataStream (a stream over a pinned byte array, so that locked resources
// hand out their own bytes), DataRectangle, Result, SlimDXException, CompilationException and ComObject.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SlimDX
{
    public class DataStream : Stream
    {
        readonly byte[] buffer;
        readonly int offset, length;
        GCHandle handle;
        long position;
        readonly bool canRead, canWrite;

        public DataStream(byte[] buffer, bool canRead, bool canWrite) : this(buffer, 0, buffer.Length, canRead, canWrite) { }
        internal DataStream(byte[] buffer, int offset, int length, bool canRead, bool canWrite)
        {
            this.buffer = buffer; this.offset = offset; this.length = length;
            this.canRead = canRead; this.canWrite = canWrite;
            handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        }

        public IntPtr DataPointer => handle.IsAllocated ? handle.AddrOfPinnedObject() + offset : IntPtr.Zero;
        public override bool CanRead => canRead;
        public override bool CanSeek => true;
        public override bool CanWrite => canWrite;
        public override long Length => length;
        public override long Position
        {
            get => position;
            set { if (value < 0 || value > length) throw new ArgumentOutOfRangeException(nameof(value)); position = value; }
        }
        public override void Flush() { }
        public override long Seek(long off, SeekOrigin origin)
        {
            long p = origin == SeekOrigin.Begin ? off : origin == SeekOrigin.Current ? position + off : length + off;
            Position = p;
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

        public unsafe void Write<T>(T value) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            if (position + size > length) throw new EndOfStreamException();
            Marshal.StructureToPtr(value, DataPointer + (int)position, false);
            position += size;
        }
        public void WriteRange<T>(T[] data) where T : struct => WriteRange(data, 0, data.Length);
        public void WriteRange<T>(T[] data, int start, int count) where T : struct
        {
            for (int i = start; i < start + count; i++) Write(data[i]);
        }
        public T Read<T>() where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            if (position + size > length) throw new EndOfStreamException();
            T v = (T)Marshal.PtrToStructure(DataPointer + (int)position, typeof(T));
            position += size;
            return v;
        }

        protected override void Dispose(bool disposing)
        {
            if (handle.IsAllocated) handle.Free();
            base.Dispose(disposing);
        }
    }

    /// <summary>A locked 2D region: its bytes and the distance between rows.</summary>
    public class DataRectangle
    {
        public DataRectangle(int pitch, DataStream data) { Pitch = pitch; Data = data; }
        public int Pitch { get; set; }
        public DataStream Data { get; set; }
    }

    /// <summary>An HRESULT; the stand-in's calls do their job and report Ok.</summary>
    [Serializable]
    public struct Result : IEquatable<Result>
    {
        public Result(int code) { Code = code; }
        public int Code { get; }
        /// <summary>
        /// Any non-negative code is named S_OK and any negative one E_FAIL here, whereas SlimDX
        /// gives the name that belongs to the exact HRESULT.
        /// </summary>
        public string Name => Code >= 0 ? "S_OK" : "E_FAIL";
        public bool IsFailure => Code < 0;
        public static Result Ok => new Result(0);
        public bool Equals(Result other) => Code == other.Code;
        public override bool Equals(object obj) => obj is Result r && r.Code == Code;
        public override int GetHashCode() => Code;
        public override string ToString() => Name;
    }

    [Serializable]
    public class SlimDXException : Exception
    {
        public SlimDXException(string message) : base(message) { }
    }

    /// <summary>Base of the stand-in's device objects: a name, a tag and Dispose.</summary>
    public abstract class ComObject : IDisposable
    {
        public bool Disposed { get; private set; }
        public object Tag { get; set; }
        /// <summary>
        /// ComPointer stays IntPtr.Zero unless a subclass sets it, while in SlimDX it holds the
        /// object's native COM interface pointer.
        /// </summary>
        public IntPtr ComPointer { get; protected internal set; }
        public event EventHandler Disposing;
        public void Dispose()
        {
            if (Disposed) return;
            Disposing?.Invoke(this, EventArgs.Empty);
            Dispose(true);
            Disposed = true;
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing) { }
    }

    /// <summary>Thrown when shader or effect source does not compile.</summary>
    [Serializable]
    public class CompilationException : Exception
    {
        public CompilationException(string message) : base(message) { }
    }
}
