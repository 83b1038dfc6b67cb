/*
 * Models an object array node in the binary document tree, read and written in one of two forms
 * chosen by tag. Array carries a header (ID, element count, element type) followed by Length
 * items, while ArrayPre carries the header only. Whether Array is null is what tells Write which
 * tag to emit, so an item read as ArrayPre is written back as ArrayPre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrafen.Kernel.IO;
using static Zalrafen.Kernel.IO.VBinaryFormatter;

namespace Zalrafen.Kernel.CModel.VBINDOM
{
	[Tag(Tags.Array, Tags.ArrayPre)]
	internal class VBinArrayObject : VBinArray
	{
		public int Length { get; set; }
		public VBinType Type { get; set; }
		public VBinItem[] Array { get; set; }

		public VBinArrayObject(VBinItem parent) : base(parent)
		{
		}


		public override string ToString()
		{
			if (Array != null)
				return $"Array ({ID}) Type {Type} Length {Length}";
			else
				return $"Array Pre ({ID}) Type {Type} Length {Length}";
		}

		static VBinArrayObject Read(VBinItem parent, Tags tag, BinReader bin)
		{
			switch (tag)
			{
				case Tags.Array:
					var a = new VBinArrayObject(parent);
					a.ID = bin.ReadUInt32();
					a.Length = bin.ReadInt32();
					a.Type = bin.ReadVBinItem<VBinType>(a);

					var l = new List<VBinItem>();
					// Each element is read with this array as its parent. Length comes straight
					// from the stream, so a count of zero or a negative count leaves Array empty.
					for (int i = 0; i < a.Length; i++)
						l.Add(bin.ReadVBinItem<VBinItem>(a));

					a.Array = l.ToArray();
					return a;

				case Tags.ArrayPre:
					var b = new VBinArrayObject(parent);
					b.ID = bin.ReadUInt32();
					b.Length = bin.ReadInt32();
					b.Type = bin.ReadVBinItem<VBinType>(b);
					return b;

				default:
					throw new Exception($"unknown tag {tag}");
			}
		}

		public override void Write(BinWriter bin)
		{
			bin.Write(Array != null ? Tags.Array : Tags.ArrayPre);
			bin.Write(ID.Value);
			bin.Write(Length);
			Type.Write(bin);
			WriteChildren(bin, null, null, 1);
		}
	}
}
