/*
 * Defines three leaf nodes with fixed layouts after their tag. An enum is its type description
 * plus a 64-bit value, a color is one 32-bit ARGB integer, and a matrix is 16 singles. Each Read
 * expects its tag already consumed and throws on any other tag. Each Write emits the tag, then the
 * fields in the order Read consumes them.
 */
using System;
using System.Drawing;
using System.Linq;
using Zalrafen.Kernel.IO;
using static Zalrafen.Kernel.IO.VBinaryFormatter;

namespace Zalrafen.Kernel.CModel.VBINDOM
{
	[Tag(Tags.TypeEnum)]
	internal class VBinEnum : VBinItem
	{
		public VBinType Type { get; set; }
		public long Value { get; set; }

		public VBinEnum(VBinItem parent) : base(parent)
		{
		}

		public override string ToString()
		{
			return $"Enum Type {Type} Value {Value}";
		}

		static VBinEnum Read(VBinItem parent, Tags tag, BinReader bin)
		{
			if (tag == Tags.TypeEnum)
			{
				var item = new VBinEnum(parent);
				// Type is read before Value, with this enum as its parent, and Write keeps that
				// same order.
				item.Type = bin.ReadVBinItem<VBinType>(item);
				item.Value = bin.ReadInt64();
				return item;
			}
			throw new Exception($"unknown tag {tag}");
		}

		public override void Write(BinWriter bin)
		{
			bin.Write(Tags.TypeEnum);
			Type.Write(bin);
			bin.Write(Value);
		}
	}

	[Tag(Tags.Color)]
	internal class VBinColor : VBinItem
	{
		public int ARGB { get; set; }

		public VBinColor(VBinItem parent) : base(parent)
		{
		}

		public override string ToString()
		{
			return $"Color";
		}

		static VBinColor Read(VBinItem parent, Tags tag, BinReader bin)
		{
			if (tag == Tags.Color)
				return new VBinColor(parent) {ARGB = bin.ReadInt32()};

			throw new Exception($"unknown tag {tag}");
		}

		public override void Write(BinWriter bin)
		{
			bin.Write(Tags.Color);
			bin.Write(ARGB);
		}
	}

	[Tag(Tags.Matrix)]
	internal class VBinMatrix : VBinItem
	{
		public Matrix Matrix { get; set; }

		public VBinMatrix(VBinItem parent) : base(parent)
		{
		}

		public override string ToString()
		{
			return $"Matrix";
		}

		static VBinMatrix Read(VBinItem parent, Tags tag, BinReader bin)
		{
			// The 16 singles must match the order ToFloatArray yields them in Write, or a round
			// trip would scramble the matrix.
			if (tag == Tags.Matrix)
				return new VBinMatrix(parent)
				{
					Matrix = new Matrix(Enumerable.Range(0, 16).Select(r => bin.ReadSingle()).ToArray())
				};

			throw new Exception($"unknown tag {tag}");
		}

		public override void Write(BinWriter bin)
		{
			bin.Write(Tags.Matrix);
			foreach (var f in Matrix.ToFloatArray())
				bin.Write(f);
		}
	}
}
