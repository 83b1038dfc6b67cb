// Part of the DirectWrite stand-in (SharpDX.Direct2D1 without Windows' dwrite.dll): the COM identity that SharpDX's
// ComObject expects of DirectWrite's objects.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SharpDX.DirectWrite
{
    /// <summary>
    /// Each object of the stand-in gets a NativePointer to a small block whose first word is an IUnknown table:
    /// QueryInterface knows no interface, AddRef and Release count references, and the last Release frees the block.
    /// So a second wrapper over the same pointer (Font1 over a Font, TextLayout1 over a TextLayout) finds the object
    /// again, and SharpDX's AddReference and Dispose work as they do on DirectWrite's own objects.
    /// </summary>
    static class NativeIdentity
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int QueryInterfaceMethod(IntPtr self, IntPtr iid, IntPtr result);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int CountMethod(IntPtr self);

        const int E_NOINTERFACE = unchecked((int)0x80004002);

        static readonly QueryInterfaceMethod queryInterface = QueryInterface;
        static readonly CountMethod addReference = AddReference;
        static readonly CountMethod release = Release;
        static readonly IntPtr table = CreateTable();
        static readonly Dictionary<IntPtr, object> objects = new Dictionary<IntPtr, object>();
        static readonly Dictionary<IntPtr, int> counts = new Dictionary<IntPtr, int>();

        static IntPtr CreateTable()
        {
            IntPtr t = Marshal.AllocHGlobal(3 * IntPtr.Size);
            Marshal.WriteIntPtr(t, 0, Marshal.GetFunctionPointerForDelegate(queryInterface));
            Marshal.WriteIntPtr(t, IntPtr.Size, Marshal.GetFunctionPointerForDelegate(addReference));
            Marshal.WriteIntPtr(t, 2 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(release));
            return t;
        }

        /// <summary>A new identity for the object, holding one reference.</summary>
        internal static IntPtr Create(object o)
        {
            IntPtr p = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(p, table);
            lock (objects)
            {
                objects[p] = o;
                counts[p] = 1;
            }
            return p;
        }

        /// <summary>The object behind a pointer that the stand-in handed out.</summary>
        internal static T Get<T>(IntPtr p) where T : class
        {
            object o;
            lock (objects)
                objects.TryGetValue(p, out o);
            var t = o as T;
            if (t == null)
                throw new ArgumentException("No DirectWrite " + typeof(T).Name + " at this pointer", "nativePointer");
            return t;
        }

        static int QueryInterface(IntPtr self, IntPtr iid, IntPtr result)
        {
            if (result != IntPtr.Zero)
                Marshal.WriteIntPtr(result, IntPtr.Zero);
            return E_NOINTERFACE;
        }

        static int AddReference(IntPtr self)
        {
            lock (objects)
                return ++counts[self];
        }

        static int Release(IntPtr self)
        {
            lock (objects)
            {
                int c = --counts[self];
                if (c == 0)
                {
                    objects.Remove(self);
                    counts.Remove(self);
                    Marshal.FreeHGlobal(self);
                }
                return c;
            }
        }
    }
}
