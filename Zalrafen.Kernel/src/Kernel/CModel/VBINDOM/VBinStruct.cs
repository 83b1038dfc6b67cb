/*
 * Represents a struct value. After its tag comes its type description, then its field items
 * between the Struct_Fields begin and end markers. ReadItems consumes those markers on read and
 * WriteChildren emits them on write.
 */
using System;
using Zalrafen.Kernel.IO;
using static Zalrafen.Kernel.IO.VBinaryFormatter;

namespace Zalrafen.Kernel.CModel.VBINDOM
{
	[Tag(Tags.Struct)]
	internal class VBinStruct : VBinItem
	{
		public VBinType Type { get; set; }

		public VBinStruct(VBinItem parent) : base(parent)
		{
		}

		public override string ToString()
		{
			return $"Struct Type {Type}";
		}

		static VBinStruct Read(VBinItem parent, Tags tag, BinReader bin)
		{
			if (tag == Tags.Struct)
			{
				var st = new VBinStruct(parent);
				st.Type = bin.ReadVBinItem<VBinType>(st);
				bin.ReadItems(st, Tags.Struct_Fields__Begin, Tags.Struct_Fields__End);
				return st;
			}
			throw new Exception($"unknown tag {tag}");
		}

		public override void Write(BinWriter bin)
		{
			bin.Write(Tags.Struct);
			Type.Write(bin);
			WriteChildren(bin, Tags.Struct_Fields__Begin, Tags.Struct_Fields__End, 1);
		}
	}
}
