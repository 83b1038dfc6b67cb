/*
 * Models an array reference: Read accepts only the ArrayR tag and takes a UInt32 ID from the
 * stream, and Write emits that tag followed by the same ID, so the two mirror each other.
 */
using System;


using SR = System.Reflection;
using IO = System.IO;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel.VBINDOM
{
    [Tag(VBinaryFormatter.Tags.ArrayR)]
    class VBinArray : VBinIdItem
    {
        public VBinArray(VBinItem parent)
            : base(parent)
        {
        }

        public override string ToString()
        {
            return string.Format("Array Ref ({0})", ID);
        }
        static VBinArray Read(VBinItem parent, VBinaryFormatter.Tags tag, BinReader bin)
        {
            switch (tag)
            {
                case VBinaryFormatter.Tags.ArrayR:
                    return new VBinArray(parent) { ID = bin.ReadUInt32() };
            }

            throw new Exception(string.Format("unknown tag {0}", tag));
        }

        public override void Write(BinWriter bin)
        {
            bin.Write(VBinaryFormatter.Tags.ArrayR);
            // ID.Value throws InvalidOperationException when ID is unset, so a reference must have
            // an ID before it is written.
            bin.Write(ID.Value);
        }

    }
}
