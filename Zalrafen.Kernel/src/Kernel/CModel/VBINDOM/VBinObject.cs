/*
 * Represents an object node that is written under one of seven tags, chosen by whether it has an
 * ID, a UID and children beyond its header. Read builds the node for each tag: it reads the ID,
 * then Type and an optional UID as children of the node, then any further items. Write derives the
 * tag again from that same state, so the child-count checks here must stay consistent with what
 * Read produces. A node without an ID is either the shared null object or a flat object whose
 * children are framed by a byte length.
 */
using System;


using SR = System.Reflection;
using IO = System.IO;
using System.IO;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel.VBINDOM
{
    [Tag(VBinaryFormatter.Tags.ObjectWT, VBinaryFormatter.Tags.ObjectWTPre, VBinaryFormatter.Tags.ObjectWPre, VBinaryFormatter.Tags.ObjectWTI, VBinaryFormatter.Tags.ObjectWTIPre, VBinaryFormatter.Tags.ObjectFlatPre, VBinaryFormatter.Tags.ObjectNull)]
    class VBinObject : VBinIdItem
    {
        public VBinType Type { get; set; }
        public VBinUID UID { get; set; }
        /// <summary>
        /// Set only for flat objects; the flat path of Write reads it with .Value, which throws if
        /// it is unset.
        /// </summary>
        public byte? FlatSkipLevel { get; set; }

        public VBinObject(VBinItem parent)
            : base(parent)
        {
        }

        public override string ToString()
        {
            // A child count equal to the header children (Type, plus UID when present) marks the
            // Pre forms, which carry no further items.
            if (ID.HasValue)
            {
                    if(UID != null)
                    {
                        if (children.Count == 2)
                            return string.Format("Object Pre UID ({0}) Type {1}", ID, Type);
                        else
                            return string.Format("Object UID ({0}) Type {1}", ID, Type);
                    }
                    else
                    {
                        if (children.Count == 1)
                            return string.Format("Object Pre ({0}) Type {1}", ID, Type);
                        else
                            return string.Format("Object ({0}) Type {1}", ID, Type);
                    }
            }
            else
                return string.Format("Object Flat (SkipLevel {1})", ID, FlatSkipLevel);
        }

        /// <summary>
        /// One shared instance stands for every ObjectNull read. Each read adds the caller's parent
        /// to it instead of creating a new node, so it gathers parents across reads.
        /// </summary>
        private static VBinObject NULL = new VBinObject(null);
        static VBinObject Read(VBinItem parent, VBinaryFormatter.Tags tag, BinReader bin)
        {
            switch (tag) {
                case VBinaryFormatter.Tags.ObjectNull:                    
                    NULL.AddParent(parent);
                    return NULL;
                // Only the ID follows and no Type is read, so the node has no children and Write
                // emits it again as ObjectWPre.
                case VBinaryFormatter.Tags.ObjectWPre:  
                    return new VBinObject(parent) { ID = bin.ReadUInt32() };
                case VBinaryFormatter.Tags.ObjectWT:
                    {
                        var result = new VBinObject(parent) { ID = bin.ReadUInt32() };
                        result.Type = bin.ReadVBinItem<VBinType>(result);
                        // Later items are read with ObjectWTP and ObjectWTC given to ReadItems;
                        // Write passes the same tag pair for these forms.
                        bin.ReadItems(result, VBinaryFormatter.Tags.ObjectWTP, VBinaryFormatter.Tags.ObjectWTC);
                        return result;
                    }
                case VBinaryFormatter.Tags.ObjectWTPre:
                    {
                        var result = new VBinObject(parent) { ID = bin.ReadUInt32() };
                        result.Type = bin.ReadVBinItem<VBinType>(result);
                        return result;
                    }
                case VBinaryFormatter.Tags.ObjectWTI:
                    {
                        var result = new VBinObject(parent) { ID = bin.ReadUInt32() };
                        result.Type = bin.ReadVBinItem<VBinType>(result);
                        result.UID = bin.ReadVBinItem<VBinUID>(result);
                        bin.ReadItems(result, VBinaryFormatter.Tags.ObjectWTP, VBinaryFormatter.Tags.ObjectWTC);
                        return result;
                    }
                case VBinaryFormatter.Tags.ObjectWTIPre:
                    {
                        var result = new VBinObject(parent) { ID = bin.ReadUInt32() };
                        result.Type = bin.ReadVBinItem<VBinType>(result);
                        result.UID = bin.ReadVBinItem<VBinUID>(result);
                        return result;
                    }
                // Flat objects have no ID. They carry a skip-level byte, then an Int32, which
                // Write fills with the children's byte length and which is passed here to
                // ReadItems.
                case VBinaryFormatter.Tags.ObjectFlatPre:
                    {
                        var result = new VBinObject(parent)
                        {
                            FlatSkipLevel = bin.ReadByte()
                        };
                        bin.ReadItems(result, bin.ReadInt32());
                        return result;
                    }
            }

            throw new Exception(string.Format("unknown tag {0}", tag));
        }

        public override void Write(BinWriter bin)
        {
            if (!ID.HasValue)
            {
                if (HasChildren)
                {
                    bin.Write(VBinaryFormatter.Tags.ObjectFlatPre);
                    bin.Write(FlatSkipLevel.Value);
                    // Flush so that BaseStream.Position counts every byte written so far. The
                    // length slot's position is recorded before a placeholder Int32 is written.
                    bin.Flush();
                    var toFix = bin.BaseStream.Position;
                    bin.Write(0x55555555);
                    WriteChildren(bin);
                    bin.Flush();
                    var after = bin.BaseStream.Position;
                    bin.BaseStream.Seek(toFix, SeekOrigin.Begin);
                    // Overwrites the placeholder with the children's byte length, excluding the
                    // 4-byte slot itself: with the slot at 100 and the stream at 150 after the
                    // children, 150 - 100 - 4 = 46 is written. The stream must be seekable.
                    bin.Write((int)(after - toFix - 4));
                    // Returns to the end so that later writes come after the children instead of
                    // overwriting them.
                    bin.BaseStream.Seek(after, SeekOrigin.Begin);
                }
                else
                    bin.Write(VBinaryFormatter.Tags.ObjectNull);
            }
            else
            {
                if (!HasChildren)
                {
                    bin.Write(VBinaryFormatter.Tags.ObjectWPre);
                    bin.Write(ID.Value);
                }
                else if (UID != null)
                {
                    // Two children means only Type and UID are present, so the Pre form without
                    // items is written.
                    if (children.Count == 2)
                    {
                        bin.Write(VBinaryFormatter.Tags.ObjectWTIPre);
                        bin.Write(ID.Value);
                        Type.Write(bin);
                        UID.Write(bin);
                    }
                    else
                    {
                        bin.Write(VBinaryFormatter.Tags.ObjectWTI);
                        bin.Write(ID.Value);
                        Type.Write(bin);
                        UID.Write(bin);
                        // The 2 matches the two header children, Type and UID, written just above.
                        WriteChildren(bin, VBinaryFormatter.Tags.ObjectWTP, VBinaryFormatter.Tags.ObjectWTC, 2);
                    }
                }
                else
                {
                    // Without a UID, a single child is the Type alone.
                    if (children.Count == 1)
                    {
                        bin.Write(VBinaryFormatter.Tags.ObjectWTPre);
                        bin.Write(ID.Value);
                        Type.Write(bin);
                    }
                    else
                    {
                        bin.Write(VBinaryFormatter.Tags.ObjectWT);
                        bin.Write(ID.Value);
                        Type.Write(bin);
                        // The 1 matches the single Type child written just above.
                        WriteChildren(bin, VBinaryFormatter.Tags.ObjectWTP, VBinaryFormatter.Tags.ObjectWTC, 1);
                    }
                }
            }
        }
    }
}
