/*
 * Holds an array-valued property and keeps its own copy of the array. SetValue copies incoming
 * arrays into the stored buffer rather than keeping the caller's reference, and a binding, when
 * present, supplies the value on each read. Large arrays of primitive elements are compared and
 * copied as raw bytes through memcmp and memcpy on pinned memory. All other arrays use an element
 * loop; the byte size of one element is worked out once per closed type. The static
 * ArrayEqualsPrimitive and ArrayClonePrimitive helpers do the same work for untyped arrays of a
 * fixed set of element types.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using static Zalrafen.Kernel.Animation.PropertyChannel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools.Native;
using SlimDX;

namespace Zalrafen.Kernel.CModel
{
    public class VArray<T> : VProperty<T[]>
    {
        /// <summary>
        /// Buffer.ByteLength accepts only arrays of primitive elements and throws otherwise. The
        /// exception is swallowed, so SizeOf_T stays 0 for types such as string or Matrix, which
        /// keeps ArrayEquals and ArrayClone on their element loops (0 times any length never
        /// reaches 256).
        /// </summary>
        static VArray()
        {
            try
            {
                SizeOf_T = Buffer.ByteLength(new T[1]);
            }
            catch (Exception) { }
        }

        public VArray()
        { }
        public VArray(BGroup bGroup, VComponent owner)
            : base(bGroup, owner)
        { }
        public VArray(BGroup bGroup, VComponent owner, T[] initialValue)
            : base(bGroup, owner)
        {
            _value = initialValue;
        }

        /// <summary>
        /// While bound, each read pulls the binding's value into _value, and a failing read keeps
        /// the last cached array. Writes are ignored while bound; otherwise the setter stores the
        /// given reference without copying and without calling Invalidate, unlike SetValue(T[]).
        /// </summary>
        public override T[] Value
        {
            get
            {
                if (this.binding != null)
                {
                    try
                    {
                        _value = ((BINDING)binding).Value;
                    }
                    catch { }
                }
                return _value;
            }
            set
            {
                if (binding == null && _value != value)
                {
                    _value = value;
                    if (((object)vpd as VPropertyChannelPD) != null)
                        ((VPropertyChannelPD)vpd).SetInvalid();
                }
            }
        }

        /// <summary>
        /// On this untyped path any argument that is not a T[], including null, clears the value. A
        /// T[] is copied in and the channel descriptor, if any, is marked invalid.
        /// </summary>
        protected override void SetValue(object value)
        {
            if (value is T[])
            {
                ArrayClone((T[])value);
                if (((object)vpd as VPropertyChannelPD) != null)
                    ((VPropertyChannelPD)vpd).SetInvalid();
            }
            else
            {
                _value = null;
            }
        }

        /// <summary>
        /// Returns true only when the value changed. It returns false while bound or when the new
        /// array has the same length and contents; a change copies the array in and invalidates
        /// both the channel descriptor and the property.
        /// </summary>
        public override bool SetValue(T[] value)
        {
            if (binding != null) { return false; }
            bool ret = false;

            if (!(ArrayEquals(_value, value)))
            {
                ArrayClone(value);

                if (((object)vpd as VPropertyChannelPD) != null)
                    ((VPropertyChannelPD)vpd).SetInvalid();

                Invalidate();

                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Byte size of one T element, or 0 when T is not primitive; set once by the static
        /// constructor.
        /// </summary>
        private static int SizeOf_T = 0;
        /// <summary>
        /// The same instance or two nulls are equal, and exactly one null is unequal. For float[]
        /// of 64 elements, ls = 4 * 64 = 256, so memcmp compares bit patterns; a byte[] of 100
        /// elements gives ls = 100 and uses EqualityComparer&lt;T&gt;.Default in the loop.
        /// </summary>
        internal static bool ArrayEquals(T[] a, T[] b)
        {
            if (object.ReferenceEquals(a, b)) return true;
            if (a == null ^ b == null) return false;

            int l = a.Length;
            if (l != b.Length) return false;

            int ls = SizeOf_T * l;
            if (l >= 64 && ls >= 256)
            {
                // Both arrays are pinned so the GC cannot move them while memcmp reads their
                // addresses; the handles are freed in finally even if the call throws.
                GCHandle ah = GCHandle.Alloc(a, GCHandleType.Pinned);
                GCHandle bh = GCHandle.Alloc(b, GCHandleType.Pinned);
                try
                {
                    return MSVCRT.memcmp(ah.AddrOfPinnedObject(), bh.AddrOfPinnedObject(), new UIntPtr((uint)ls)) == 0;
                }
                finally
                {
                    bh.Free();
                    ah.Free();
                }
            }
            else
            {
                var eqc = EqualityComparer<T>.Default;
                for (int i = 0; i < l; i++)
                    if (!eqc.Equals(a[i], b[i]))
                        return false;
                return true;
            }
        }

        /// <summary>
        /// Dispatches on arr1's runtime type to the matching closed ArrayEquals. It returns false
        /// for a null on one side, a second array of another type, or an element type other than
        /// float, string, double, int, bool, byte or Matrix, even when both arguments are the same
        /// instance.
        /// </summary>
        internal static bool ArrayEqualsPrimitive(object arr1, object arr2)
        {
            if (arr1 == null && arr2 == null)
                return true;
            else if (arr1 != null && arr2 == null)
                return false;
            else if (arr1 == null && arr2 != null)
                return false;

            if (arr1 is float[])
            {
                float[] f = arr1 as float[];
                float[] f2 = arr2 as float[];
                if (f2 == null)
                    return false;
                return VArray<float>.ArrayEquals(f, f2);
            }
            else if (arr1 is string[])
            {
                string[] f = arr1 as string[];
                string[] f2 = arr2 as string[];
                if (f2 == null)
                    return false;
                return VArray<string>.ArrayEquals(f, f2);
            }
            else if (arr1 is double[])
            {
                double[] d = arr1 as double[];
                double[] d2 = arr2 as double[];
                if (d2 == null)
                    return false;
                return VArray<double>.ArrayEquals(d, d2);
            }
            else if (arr1 is int[])
            {
                int[] i = arr1 as int[];
                int[] i2 = arr2 as int[];
                if (i2 == null)
                    return false;
                return VArray<int>.ArrayEquals(i, i2);
            }
            else if (arr1 is bool[])
            {
                bool[] b = arr1 as bool[];
                bool[] b2 = arr2 as bool[];
                if (b2 == null)
                    return false;
                return VArray<bool>.ArrayEquals(b, b2);
            }
            else if (arr1 is byte[])
            {
                byte[] b = arr1 as byte[];
                byte[] b2 = arr2 as byte[];
                if (b2 == null)
                    return false;
                return VArray<byte>.ArrayEquals(b, b2);
            }
            else if (arr1 is Matrix[])
            {
                Matrix[] m = arr1 as Matrix[];
                Matrix[] m2 = arr2 as Matrix[];
                if (m2 == null)
                    return false;
                return VArray<Matrix>.ArrayEquals(m, m2);
            }

            return false;
        }

        /// <summary>
        /// When the stored array has the same length it is overwritten in place, so nothing is
        /// allocated but any holder of the old reference sees the new contents. Otherwise a shallow
        /// Clone replaces it, and null clears the value.
        /// </summary>
        private void ArrayClone(T[] value)
        {
            if (value == null)
            {
                _value = null;
                return;
            }
            int l = value.Length;
            if (_value == null || _value.Length != l)
            {
                _value = (T[])value.Clone();
                return;
            }
            int ls = SizeOf_T * l;
            if (l >= 64 && ls >= 256)
            {
                GCHandle ah = GCHandle.Alloc(_value, GCHandleType.Pinned);
                GCHandle bh = GCHandle.Alloc(value, GCHandleType.Pinned);
                try
                {
                    MSVCRT.memcpy(ah.AddrOfPinnedObject(), bh.AddrOfPinnedObject(), new UIntPtr((uint)ls));
                }
                finally
                {
                    ah.Free();
                    bh.Free();
                }
            }
            else
            {
                for (int i = 0; i < l; i++)
                    _value[i] = value[i];
            }
        }

        /// <summary>
        /// Returns a shallow copy when the element type is one of the seven listed, and null for
        /// null, a non-array or any other element type.
        /// </summary>
        internal static object ArrayClonePrimitive(object arr)
        {
            if (arr == null)
                return null;

            if (!arr.GetType().IsArray)
                return null;

            object ret = null;
            Type typ = arr.GetType().GetElementType();

            if (typ == typeof(float))
                ret = ((float[])arr).Clone();
            else if (typ == typeof(string))
                ret = ((string[])arr).Clone();
            else if (typ == typeof(int))
                ret = ((int[])arr).Clone();
            else if (typ == typeof(double))
                ret = ((double[])arr).Clone();
            else if (typ == typeof(byte))
                ret = ((byte[])arr).Clone();
            else if (typ == typeof(bool))
                ret = ((bool[])arr).Clone();
            else if (typ == typeof(Matrix))
                ret = ((Matrix[])arr).Clone();

            return ret;
        }

        /// <summary>
        /// The getter may have stored the binding's own array; cloning gives the property a copy of
        /// its own once the binding is gone.
        /// </summary>
        protected override void OnLostBindingOrInterfaceDisconnected()
        {
            if (_value != null)
                _value = (T[])_value.Clone();
        }

        protected override void SerializeValue(ISerializer serializer, StreamingContext context)
        {
            serializer.Write(_value);
        }

        protected override void DeserializeValue(IDeserializer deserializer, StreamingContext context, byte version)
        {
            _value = (T[])deserializer.ReadObject();
        }
    }
}
