/*
 * Reads a primitive-array header and turns it into a VBinArrayPrimitive<T> for the element type
 * the header names. Read handles two tags that share one layout: a UInt32 ID, an Int32 length and
 * an element type tag. CreateArrayPrimitive picks the generic instance from that tag. For
 * ArrayPWTPre the element data is then read through the virtual ReadData.
 */
using System;


using SR = System.Reflection;
using IO = System.IO;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel.VBINDOM
{
    [Tag(VBinaryFormatter.Tags.ArrayPWTPre, VBinaryFormatter.Tags.ArrayPWTPre_noData)]
    abstract class VBinArrayPrimitive : VBinArray
    {
        /// <summary>
        /// Element count from the header, read as a signed Int32; no range check is made on it
        /// here.
        /// </summary>
        public int Length { get; set; }

        public VBinArrayPrimitive(VBinItem parent)
            : base(parent)
        {
        }

        static VBinArrayPrimitive Read(VBinItem parent, VBinaryFormatter.Tags tag, BinReader bin)
        {
            switch (tag)
            {
                case VBinaryFormatter.Tags.ArrayPWTPre:
                    // C# evaluates arguments left to right, so the stream is read in header order:
                    // ID, then length, then element type tag. Reordering these calls would misread
                    // the header.
                    var result = CreateArrayPrimitive(bin.ReadUInt32(), bin.ReadInt32(), bin.ReadTag(), parent);
                    // The new array is passed as its own parent, and ReadData's return value is
                    // ignored; the instance built above is the one returned.
                    result.ReadData(result, bin);
                    return result;
                // Same header as ArrayPWTPre, but no element data follows, so nothing after the
                // element type tag is read.
                case VBinaryFormatter.Tags.ArrayPWTPre_noData:
                    return CreateArrayPrimitive(bin.ReadUInt32(), bin.ReadInt32(), bin.ReadTag(), parent);
            }

            throw new Exception(string.Format("unknown tag {0}", tag));
        }
        /// <summary>
        /// The base version throws, so an ArrayPWTPre read succeeds only when the instance built by
        /// CreateArrayPrimitive overrides this method.
        /// </summary>
        protected virtual VBinArrayPrimitive ReadData(VBinItem parent, BinReader bin) 
        {
            throw new InvalidOperationException("can't read data into ArrayPrimitivePre");
        }

        /// <summary>
        /// Maps the element type tag to a generic type argument and sets ID and Length on the new
        /// instance; for example, a VInt tag with id 7 and length 3 gives
        /// VBinArrayPrimitive&lt;int&gt; with ID 7 and Length 3. VString maps to VBinString rather
        /// than string, and any tag outside the listed cases throws.
        /// </summary>
        static VBinArrayPrimitive CreateArrayPrimitive(uint id, int length, VBinaryFormatter.Tags typeTag, VBinItem parent)
        {
            switch (typeTag)
            {
                case VBinaryFormatter.Tags.VBool:
                    return new VBinArrayPrimitive<bool>(parent) { ID = id, Length = length };
                case VBinaryFormatter.Tags.VSByte:
                    return new VBinArrayPrimitive<sbyte>(parent) { ID = id, Length = length };
                case VBinaryFormatter.Tags.VByte:
                    return new VBinArrayPrimitive<byte>(parent) { ID = id, Length = length };
                case VBinaryFormatter.Tags.VChar:
                    return new VBinArrayPrimitive<char>(parent) { ID = id, Length = length };
                case VBinaryFormatter.Tags.VShort:
                    return new VBinArrayPrimitive<short>(parent) { ID = id, Length = length };
                case VBinaryFormatter.Tags.VInt:
                    return new VBinArrayPrimitive<int>(parent) { ID = id, Length = length };
                case VBinaryFormatter.Tags.VLong:
                    return new VBinArrayPrimitive<long>(parent) { ID = id, Length = length };
                case VBinaryFormatter.Tags.VUShort:
                    return new VBinArrayPrimitive<ushort>(parent) { ID = id, Length = length };
                case VBinaryFormatter.Tags.VUInt:
                    return new VBinArrayPrimitive<uint>(parent) { ID = id, Length = length };
                case VBinaryFormatter.Tags.VULong:
                    return new VBinArrayPrimitive<ulong>(parent) { ID = id, Length = length };
                case VBinaryFormatter.Tags.VFloat:
                    return new VBinArrayPrimitive<float>(parent) { ID = id, Length = length };
                case VBinaryFormatter.Tags.VDouble:
                    return new VBinArrayPrimitive<double>(parent) { ID = id, Length = length };
                case VBinaryFormatter.Tags.VDecimal:
                    return new VBinArrayPrimitive<decimal>(parent) { ID = id, Length = length };
                case VBinaryFormatter.Tags.VGuid:
                    return new VBinArrayPrimitive<Guid>(parent) { ID = id, Length = length };
                case VBinaryFormatter.Tags.VColor:
                    return new VBinArrayPrimitive<System.Drawing.Color>(parent) { ID = id, Length = length };
                case VBinaryFormatter.Tags.VMatrix16:
                    return new VBinArrayPrimitive<Matrix>(parent) { ID = id, Length = length };
                case VBinaryFormatter.Tags.VString:
                    return new VBinArrayPrimitive<VBinString>(parent) { ID = id, Length = length };
            }

            throw new Exception(string.Format("unknown primitve type {0}", typeTag));
        }

    }
}
