/*
 * Reads and writes single typed values. The abstract VBinPrimitive maps one of the listed type
 * tags to the matching closed VBinPrimitive<T> and lets that instance read its payload. The
 * generic class borrows the reader, writer and type tag from VBinArrayPrimitive<T>, so a lone
 * value and an array element of the same T share one encoding.
 */
using System;
using System.Drawing;
using Zalrafen.Kernel.IO;
using static Zalrafen.Kernel.IO.VBinaryFormatter;

namespace Zalrafen.Kernel.CModel.VBINDOM
{
	[Tag(Tags.TypeBool, Tags.TypeByte, Tags.TypeSByte, Tags.TypeChar, Tags.TypeInt16, Tags.TypeInt32, Tags.TypeInt64,
		 Tags.TypeUInt16, Tags.TypeUInt32, Tags.TypeUInt64, Tags.TypeSingle, Tags.TypeDouble, Tags.TypeDecimal,
		 Tags.TypeGuid, Tags.TypeColor, Tags.TypeMatrix)]
	internal abstract class VBinPrimitive : VBinItem
	{
		public VBinPrimitive(VBinItem parent) : base(parent) { }

		static VBinPrimitive Read(VBinItem parent, Tags tag, BinReader bin)
		{
			// The tag picks T, and the payload that follows is whatever that T's reader consumes.
			// For example, TypeGuid takes 16 bytes and TypeMatrix takes 64 bytes (16 four-byte
			// singles).
			switch (tag) { 
				case Tags.TypeBool:    return new VBinPrimitive<bool>(parent).ReadData(bin);
				case Tags.TypeByte:    return new VBinPrimitive<byte>(parent).ReadData(bin);
				case Tags.TypeSByte:   return new VBinPrimitive<sbyte>(parent).ReadData(bin);
				case Tags.TypeChar:    return new VBinPrimitive<char>(parent).ReadData(bin);
				case Tags.TypeInt16:   return new VBinPrimitive<short>(parent).ReadData(bin);
				case Tags.TypeInt32:   return new VBinPrimitive<int>(parent).ReadData(bin);
				case Tags.TypeInt64:   return new VBinPrimitive<long>(parent).ReadData(bin);
				case Tags.TypeUInt16:  return new VBinPrimitive<ushort>(parent).ReadData(bin);
				case Tags.TypeUInt32:  return new VBinPrimitive<uint>(parent).ReadData(bin);
				case Tags.TypeUInt64:  return new VBinPrimitive<ulong>(parent).ReadData(bin);
				case Tags.TypeSingle:  return new VBinPrimitive<float>(parent).ReadData(bin);
				case Tags.TypeDouble:  return new VBinPrimitive<double>(parent).ReadData(bin);
				case Tags.TypeDecimal: return new VBinPrimitive<decimal>(parent).ReadData(bin);
				case Tags.TypeGuid:	   return new VBinPrimitive<Guid>(parent).ReadData(bin);
				case Tags.TypeColor:   return new VBinPrimitive<Color>(parent).ReadData(bin);
				case Tags.TypeMatrix:  return new VBinPrimitive<Matrix>(parent).ReadData(bin);
				default: throw new Exception($"unknown tag {tag}");
			}
		}

		/// <summary>
		/// Reached only when a subclass does not override it; VBinPrimitive&lt;T&gt; does override
		/// it.
		/// </summary>
		protected virtual VBinPrimitive ReadData(BinReader bin)
		{
			throw new InvalidOperationException("can't read data into ArrayPrimitivePre");
		}
	}

	internal class VBinPrimitive<T> : VBinPrimitive
	{
		public T Value { get; set; }

		public VBinPrimitive(VBinItem parent) : base(parent) { }

		public override string ToString()
		{
			return $"Primite {typeof(T).Name}";
		}

		protected override VBinPrimitive ReadData(BinReader bin)
		{
			// Passing this as the parent matters only for element types that are full items, such
			// as VBinString.
			Value = VBinArrayPrimitive<T>.ReadFunction(this, bin);
			return this;
		}

		public override void Write(BinWriter bin)
		{
			// The type tag doubles as the node's own tag, so on reading it is the key Read
			// dispatches on.
			bin.Write(VBinArrayPrimitive<T>._TypeTag);
			VBinArrayPrimitive<T>.WriteAction(Value, bin);
		}
	}
}
