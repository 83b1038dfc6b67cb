/*
 * Models a standard object node in three forms: a bare ID reference, an ID with a Type only, or an
 * ID with a Type followed by pairs of children. Read takes the ID and then the Type, reading Type
 * as a child of the node. Write picks the form from whether Type is set and whether any children
 * follow it.
 */
using System;


using SR = System.Reflection;
using IO = System.IO;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel.VBINDOM
{
    [Tag(VBinaryFormatter.Tags.ObjectStdWPre, VBinaryFormatter.Tags.ObjectStdWTPre, VBinaryFormatter.Tags.ObjectStdWP)]
    class VBinStdObject : VBinIdItem
    {
        public VBinType Type { get; set; }

        public VBinStdObject(VBinItem parent)
            : base(parent)
        {
        }

        public override string ToString()
        {
            if (Type != null)
            {
                if (children.Count == 1)
                    return string.Format("Object Std Pre ({0}) Type {1}", ID, Type);
                else
                    return string.Format("Object Std ({0}) Type {1}", ID, Type);
            }
            else
                    return string.Format("Object Std Ref ({0})", ID);
        }


        static VBinStdObject Read(VBinItem parent, VBinaryFormatter.Tags tag, BinReader bin)
        {
            switch (tag)
            {
                case VBinaryFormatter.Tags.ObjectStdWPre:                    
                    var result = new VBinStdObject(parent) { ID = bin.ReadUInt32() };
                    result.Type = bin.ReadVBinItem<VBinType>(result);
                    // Items are bounded by the ObjectStdC, ObjectStdL and ObjectStdP tags. Write
                    // puts ObjectStdP before each pair and ends the list with ObjectStdC followed
                    // by ObjectStdL.
                    bin.ReadItems(result, VBinaryFormatter.Tags.ObjectStdC, VBinaryFormatter.Tags.ObjectStdL, VBinaryFormatter.Tags.ObjectStdP);
                    return result;
                case VBinaryFormatter.Tags.ObjectStdWTPre:
                    var typed = new VBinStdObject(parent) { ID = bin.ReadUInt32() };
                    typed.Type = bin.ReadVBinItem<VBinType>(typed);
                    return typed;
                case VBinaryFormatter.Tags.ObjectStdWP:
                    return new VBinStdObject(parent) { ID = bin.ReadUInt32() };
            }

            throw new Exception(string.Format("unknown tag {0}", tag));
        }

        public override void Write(BinWriter bin)
        {
            if (Type == null)
            {
                bin.Write(VBinaryFormatter.Tags.ObjectStdWP);
                bin.Write(ID.Value);
            }
            else
            {
                // More than one child means entries follow the Type child; exactly one means the
                // Type alone.
                if (children.Count > 1)
                {
                    bin.Write(VBinaryFormatter.Tags.ObjectStdWPre);
                    bin.Write(ID.Value);
                    Type.Write(bin);
                    
                    // The first MoveNext skips the Type child, and each loop step then writes one
                    // pair. For children [Type, a, b, c, d] the output is P a b P c d, then C and
                    // L. The pairing assumes an even number of children after the Type.
                    var e = children.GetEnumerator(); e.MoveNext();
                    while (e.MoveNext())
                    {
                        bin.Write(VBinaryFormatter.Tags.ObjectStdP);
                        e.Current.Write(bin);
                        e.MoveNext();
                        e.Current.Write(bin);
                    }
                    bin.Write(VBinaryFormatter.Tags.ObjectStdC);
                    bin.Write(VBinaryFormatter.Tags.ObjectStdL);
                }
                else
                {
                    bin.Write(VBinaryFormatter.Tags.ObjectStdWTPre);
                    bin.Write(ID.Value);
                    Type.Write(bin);
                }
            }
        }
    }
}
